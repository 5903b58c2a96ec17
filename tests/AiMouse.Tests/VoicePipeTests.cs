/*
 * Tests VoicePipeClient, which sends voice events as JSON lines over a named pipe and passes
 * parsed acks to a callback. The tests share one client and the pipe's server end, created lazily.
 * Each test writes to the server end as the other program would and reads the client's lines from
 * it. Acks pass through a blocking queue, so Answer can write an ack and wait for the callback it
 * triggers. The tests cover the exact JSON written, the speed of writing a burst of events, and
 * which acks are passed on or dropped.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace AiMouse.Tests
{
    public class VoicePipeTests
    {
        /// <summary>
        /// Holds one call of the ack callback so the test thread can read it back from the queue.
        /// </summary>
        sealed class Ack
        {
            public string SessionId, Reason, Target;
            public bool Ok;
            public AsrConn Asr;
        }

        // The client reconnects for as long as the process lives, so one client and its server
        // end serve every test here and stay open after them.
        static readonly BlockingCollection<Ack> acks = new BlockingCollection<Ack>();
        static readonly Lazy<Tuple<VoicePipeClient, StreamReader, StreamWriter>> pipe = new Lazy<Tuple<VoicePipeClient, StreamReader, StreamWriter>>(() =>
        {
            // The single-instance server end must exist before the client starts connecting.
            // WaitForConnection then blocks until the client opens its side.
            var server = new NamedPipeServerStream(VoicePipeClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var client = new VoicePipeClient((sid, ok, reason, asr, target) => acks.Add(new Ack { SessionId = sid, Ok = ok, Reason = reason, Asr = asr, Target = target }), s => { });
            client.Start();
            server.WaitForConnection();
            while (!client.Connected) System.Threading.Thread.Sleep(10);
            // UTF-8 without a BOM keeps the first read line free of a byte-order mark. AutoFlush
            // and "\n" send each ack line at once with the line ending the client reads.
            return Tuple.Create(client, new StreamReader(server, new UTF8Encoding(false)), new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" });
        });

        /// <summary>
        /// Writes one ack line and waits up to 5 seconds for its callback. An ack that produces
        /// none fails here.
        /// </summary>
        static Ack Answer(string line)
        {
            pipe.Value.Item3.WriteLine(line);
            Ack ack;
            Assert.True(acks.TryTake(out ack, 5000));
            return ack;
        }

        [Fact]
        public void SendsAnEventAndHandsOnItsAck()
        {
            pipe.Value.Item1.SendEvent("start", "s1", "", needAsr: true);
            Assert.Equal("{\"type\":\"voice\",\"phase\":\"start\",\"sessionId\":\"s1\",\"text\":\"\",\"needAsr\":true}", pipe.Value.Item2.ReadLine());
            Ack ack = Answer("{\"sessionId\":\"s1\",\"ok\":true,\"endpoint\":\"ws://127.0.0.1:1/\",\"model\":\"m1\",\"apiKey\":\"k1\",\"target\":\"word\"}");
            Assert.Equal("s1", ack.SessionId);
            Assert.True(ack.Ok);
            Assert.Equal("ws://127.0.0.1:1/", ack.Asr.Endpoint);
            Assert.Equal("m1", ack.Asr.Model);
            Assert.Equal("k1", ack.Asr.ApiKey);
            Assert.Equal("word", ack.Target);
        }

        [Fact]
        public void WritesEventsSentTogetherWithoutDelay()
        {
            VoicePipeClient client = pipe.Value.Item1;
            // The writer is still busy with a long text when the next events come, so their
            // signals merge.
            client.SendEvent("partial", "b", new string('x', 1 << 20));
            for (int i = 0; i < 8; i++) client.SendEvent("partial", "b" + i, "");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Assert.Contains("\"b\"", pipe.Value.Item2.ReadLine());
            for (int i = 0; i < 8; i++) Assert.Contains("\"b" + i + "\"", pipe.Value.Item2.ReadLine());
            // All nine lines must arrive within a second, so queued events are written without
            // waiting for another signal.
            Assert.True(clock.ElapsedMilliseconds < 1000, clock.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void ParsesAcks()
        {
            // Neither line reaches the callback, one for lacking a sessionId and one for a
            // non-boolean ok. The next ack taken is s3, which proves both were dropped.
            pipe.Value.Item3.WriteLine("{\"ok\":true,\"endpoint\":\"ws://h/\",\"apiKey\":\"k\"}");
            pipe.Value.Item3.WriteLine("{\"sessionId\":\"s2\",\"ok\":\"yes\"}");
            Ack ack = Answer("{\"sessionId\":\"s3\",\"ok\":false,\"reason\":\"\\u672a\\u914d\\u7f6e\",\"endpoint\":\"ws://h/\"}");
            Assert.Equal("s3", ack.SessionId);
            Assert.False(ack.Ok);
            Assert.Equal("未配置", ack.Reason);
            Assert.Null(ack.Asr);
            Assert.Equal("", ack.Target);

            // Escaped slashes and quotes are decoded. A missing model defaults to
            // fun-asr-realtime, and target "Word1" is not passed on, unlike "word" earlier.
            ack = Answer("{\"sessionId\":\"s4\",\"ok\":true,\"endpoint\":\"ws:\\/\\/h\\/\",\"apiKey\":\"k\\\"q\",\"target\":\"Word1\"}");
            Assert.Equal("ws://h/", ack.Asr.Endpoint);
            Assert.Equal("k\"q", ack.Asr.ApiKey);
            Assert.Equal("fun-asr-realtime", ack.Asr.Model);
            Assert.Equal("", ack.Target);
        }

        [Fact]
        public void WritesOptionalFieldsAndEscapes()
        {
            pipe.Value.Item1.SendEvent("final", "s5", "a\"b\\c\nd\u0001", 2.34567, fg: "app", billable: false, reason: "r", idle: true);
            Assert.Equal("{\"type\":\"voice\",\"phase\":\"final\",\"sessionId\":\"s5\",\"text\":\"a\\\"b\\\\c\\nd\\u0001\",\"seconds\":2.346,\"billable\":false,\"reason\":\"r\",\"fg\":\"app\",\"idle\":true}",
                pipe.Value.Item2.ReadLine());
            // Null text is written as "", and a negative seconds value leaves the field out.
            pipe.Value.Item1.SendEvent("partial", "s6", null, -1);
            Assert.Equal("{\"type\":\"voice\",\"phase\":\"partial\",\"sessionId\":\"s6\",\"text\":\"\"}", pipe.Value.Item2.ReadLine());
        }
    }
}
