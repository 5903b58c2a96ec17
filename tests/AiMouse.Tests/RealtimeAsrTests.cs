/*
 * Tests RealtimeAsr, a websocket client for the recognition service. It is tested end to end with
 * speech synthesised by espeak-ng, converted by sox and transcribed by pocketsphinx for the
 * expected text, and also by feeding HandleMessage hand-built service messages. The end-to-end
 * test checks that the final text matches the expected text, that the last partial equals the
 * final, that a reconnect resets Finished, and that a rejected key makes ConnectAsync throw. The
 * message tests check how sentences are joined by id and how task-failed is reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AiMouseKeyTest;
using Xunit;

namespace AiMouse.Tests
{
    public class RealtimeAsrTests
    {
        /// <summary>
        /// Runs a command-line tool and returns its standard output.
        /// </summary>
        static string Output(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in args) start.ArgumentList.Add(a);
            using (Process p = Process.Start(start))
            {
                // Stderr is drained at the same time, so a child that fills the stderr pipe can't
                // block while stdout is read to the end.
                Task<string> errors = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public async Task RecognisesASpokenPhrase()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Output("espeak-ng", "-w", Path.Combine(dir, "speech.wav"), "open the door");
            string wav = Path.Combine(dir, "16k.wav");
            Output("sox", Path.Combine(dir, "speech.wav"), "-r", "16000", "-c", "1", "-b", "16", wav);
            // The pocketsphinx transcript of the same file is the text the service should return.
            string expected = Output("pocketsphinx_continuous", "-infile", wav).Trim();
            byte[] bytes = File.ReadAllBytes(wav);
            // Offset 12 skips the RIFF id, the RIFF size and the WAVE tag. Each chunk is a 4-byte
            // id and a 4-byte little-endian size, followed by its body. For example, a 16-byte fmt
            // chunk at offset 12 moves the scan to 12 + 8 + 16 = 36.
            int data = 12;
            while (bytes[data] != 'd' || bytes[data + 1] != 'a' || bytes[data + 2] != 't' || bytes[data + 3] != 'a') data += 8 + BitConverter.ToInt32(bytes, data + 4);
            byte[] pcm = new byte[BitConverter.ToInt32(bytes, data + 4)];
            Array.Copy(bytes, data + 8, pcm, 0, pcm.Length);

            string port = Sim.FreePort().ToString();
            using (var service = new Run("Asr", null, "--port", port, "--apikey", "sk-test"))
            {
                service.WaitFor("语音识别服务");
                var final = new TaskCompletionSource<string>();
                var partials = new List<string>();
                using (var asr = new RealtimeAsr("ws://127.0.0.1:" + port + "/", "sk-test", null))
                {
                    asr.OnPartial += t => partials.Add(t);
                    asr.OnFinal += t => final.TrySetResult(t);
                    asr.OnError += e => final.TrySetException(new Exception(e));
                    await asr.ConnectAsync();
                    // At 16 kHz, mono and 16 bits, 3200 bytes is 100 ms of audio. The last slice
                    // is cut to the bytes that remain.
                    for (int i = 0; i < pcm.Length; i += 3200) await asr.SendAudioAsync(pcm.AsSpan(i, Math.Min(3200, pcm.Length - i)).ToArray());
                    await asr.FinishAsync();
                    // The wait stops after 20 seconds, and an OnError from the service fails it at
                    // once through TrySetException.
                    Assert.Equal(expected, await final.Task.WaitAsync(TimeSpan.FromSeconds(20)));
                    Assert.NotEmpty(expected);
                    Assert.Equal(expected, partials[partials.Count - 1]);

                    // A reconnected instance starts its new task unfinished.
                    await asr.ConnectAsync();
                    Assert.False(asr.Finished);
                }

                var wrongKey = new RealtimeAsr("ws://127.0.0.1:" + port + "/", "sk-wrong", null);
                await Assert.ThrowsAnyAsync<Exception>(() => wrongKey.ConnectAsync());
                Assert.True(wrongKey.ConnectFailed);
            }
        }

        /// <summary>
        /// Builds a result-generated message. The more argument is spliced into the sentence object
        /// to add flags such as sentence_end.
        /// </summary>
        static string Result(int sid, string text, string more = "")
        {
            return "{\"header\":{\"event\":\"result-generated\"},\"payload\":{\"output\":{\"sentence\":{\"sentence_id\":" + sid + ",\"text\":\"" + text + "\"" + more + "}}}}";
        }

        const string Finished = "{\"header\":{\"event\":\"task-finished\"}}";

        [Fact]
        public void JoinsSentencesById()
        {
            var asr = new RealtimeAsr("ws://unused/", "k", null);
            var partials = new List<string>();
            string final = null;
            asr.OnPartial += t => partials.Add(t);
            asr.OnFinal += t => final = t;
            // Trace: hello gives "hello", and id 2 joins it with a space. The late id 1 and the
            // heartbeat add no partial. After sentence_begin, id 1 starts fresh, and the CJK texts
            // join with no space.
            asr.HandleMessage(Result(1, "hello", ",\"sentence_end\":true"));
            asr.HandleMessage(Result(2, "world"));
            asr.HandleMessage(Result(1, "late duplicate"));
            asr.HandleMessage("{\"header\":{\"event\":\"result-generated\"},\"payload\":{\"output\":{\"sentence\":{\"heartbeat\":true,\"sentence_id\":3,\"text\":\"beat\"}}}}");
            asr.HandleMessage(Result(1, "你好", ",\"sentence_begin\":true"));
            asr.HandleMessage(Result(2, "世界"));
            asr.HandleMessage(Finished);
            Assert.Equal(new[] { "hello", "hello world", "hello world你好", "hello world你好世界" }, partials);
            Assert.Equal("hello world你好世界", final);
        }

        [Fact]
        public void TaskFailedRaisesOnError()
        {
            var asr = new RealtimeAsr("ws://unused/", "k", null);
            string error = null;
            asr.OnError += e => error = e;
            // OnError gets the whole raw message, not just its error code, and Failed is set.
            string failed = "{\"header\":{\"event\":\"task-failed\",\"error_code\":\"X\"}}";
            asr.HandleMessage(failed);
            Assert.Equal(failed, error);
            Assert.True(asr.Failed);
        }
    }
}
