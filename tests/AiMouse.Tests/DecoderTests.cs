using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AiMouse.Tests
{
    public class DecoderTests
    {
        [Fact]
        public void DecodesHelloSbcAsSbcdecDoes()
        {
            // hello.sbc: 16 kHz mono, 8 subbands, 16 blocks, bitpool 32, so 72-byte frames.
            byte[] sbc = File.ReadAllBytes(Sim.HelloSbc);
            var pcm = new MemoryStream();
            SbcDecoder.ResetError();
            // The loop needs the file to hold a whole number of 72-byte frames; a short tail makes
            // Array.Copy throw.
            for (int pos = 0; pos < sbc.Length; pos += 72)
            {
                byte[] frame = new byte[72];
                Array.Copy(sbc, pos, frame, 0, 72);
                byte[] samples = SbcDecoder.DecodeNext(frame);
                // 16 blocks × 8 subbands × 1 channel = 128 samples, at 2 bytes each = 256.
                Assert.Equal(256, samples.Length);
                pcm.Write(samples, 0, samples.Length);
            }
            SbcDecoder.DecodeEnd();

            string au = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".au");
            Process.Start("sbcdec", new[] { "-f", au, Sim.HelloSbc }).WaitForExit();
            byte[] expected = File.ReadAllBytes(au);
            // Bytes 4–7 of an .au header hold the big-endian offset of the sample data.
            int offset = expected[4] << 24 | expected[5] << 16 | expected[6] << 8 | expected[7];
            byte[] actual = pcm.ToArray();
            Assert.Equal(expected.Length - offset, actual.Length);
            // .au samples are big-endian and the decoder's are little-endian, so each byte pair is
            // compared swapped.
            for (int i = 0; i < actual.Length; i += 2)
                Assert.True(actual[i] == expected[offset + i + 1] && actual[i + 1] == expected[offset + i], "sample " + i / 2);
        }

        [Fact]
        public void BadFrameGivesNullAndTheDecodersRc()
        {
            var frame = new byte[72];
            new Random(7).NextBytes(frame);
            // 0x9C is the SBC sync byte, so the random frame gets past sync and fails later. Seed
            // 7 keeps the frame the same on every run.
            frame[0] = 0x9C;
            SbcDecoder.ResetError();
            Assert.Null(SbcDecoder.DecodeNext(frame));
            SbcDecoder.DecodeEnd();
            Assert.StartsWith("解码器返回 rc=", SbcDecoder.LastError);
        }
    }
}
