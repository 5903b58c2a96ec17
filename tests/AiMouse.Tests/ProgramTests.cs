/*
 * Runs the built AiMouse program against a simulated mouse and checks what it answers on the
 * control pipe, and how it replies to malformed or unknown requests and to a handler that throws.
 * Voice runs three processes: the recognition service, the hub pointed at it, and the program on a
 * mouse that plays hello.sbc. The two voice tests run that flow with an accepted key and with a
 * rejected one, then read the events the hub received. The tests run one at a time because they
 * share the simulated mouse and the pipe names.
 */
using System;
using System.Linq;
using Xunit;

namespace AiMouse.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AnswersTheControlPipeFromTheMouse()
        {
            string reply;
            // Sim.Use writes a temporary ini with battery and dpi overridden, and the path goes to
            // the program through AIMOUSE_SIM.
            using (var program = new Run("AiMouse", Sim.Use("battery=55", "dpi=3")))
            {
                // Requests sent before the program prints its connected line could find no pipe
                // yet, so the test waits for that line.
                program.WaitFor("已连接：");
                Assert.True(ControlPipeClient.TryRequest("status", 2000, out reply));
                Assert.Equal("{\"ok\":true,\"status\":\"connected\",\"name\":\"YUN Mouse\",\"address\":\"C0:DE:00:00:12:34\",\"battery\":55}", reply);
                Assert.True(ControlPipeClient.TryRequest("battery", 2000, out reply));
                Assert.Equal("{\"ok\":true,\"battery\":55}", reply);
                Assert.True(ControlPipeClient.TryRequest("dpi", 2000, out reply));
                Assert.Equal("{\"ok\":true,\"dpi\":3}", reply);
                // The second dpi read shows that the set value 5 is kept and has not fallen back
                // to the ini's 3.
                Assert.True(ControlPipeClient.TryRequest("dpi 5", 2000, out reply));
                Assert.Equal("{\"ok\":true,\"dpi\":5}", reply);
                Assert.True(ControlPipeClient.TryRequest("dpi", 2000, out reply));
                Assert.Equal("{\"ok\":true,\"dpi\":5}", reply);
            }
            // The process is killed when the using block ends, so the pipe is gone; the request
            // fails within 500 ms and sets reply to null.
            Assert.False(ControlPipeClient.TryRequest("status", 500, out reply));
            Assert.Null(reply);
        }

        [Fact]
        public void ControlRejectsBadAndUnknownRequests()
        {
            // The first argument is null because rejected requests are answered before it is
            // needed. A dpi value that isn't a number gives bad-request, while an unrecognised
            // word or an empty string gives unknown.
            Assert.Equal("{\"ok\":false,\"status\":\"bad-request\"}", Program.Control(null, "dpi x"));
            Assert.Equal("{\"ok\":false,\"status\":\"unknown\"}", Program.Control(null, "hello"));
            Assert.Equal("{\"ok\":false,\"status\":\"unknown\"}", Program.Control(null, ""));
        }

        [Fact]
        public void ControlPipeRepliesErrorWhenTheHandlerThrows()
        {
            // The handler throws on every request, and the server still has to send a JSON error
            // line instead of dropping the client.
            new ControlPipeServer(req => { throw new InvalidOperationException(req); }, s => { }).Start();
            string reply;
            Assert.True(ControlPipeClient.TryRequest("status", 2000, out reply));
            Assert.Equal("{\"ok\":false,\"status\":\"error\"}", reply);
        }

        /// <summary>Runs the voice flow: recognition stand-in, main-program stand-in, and the program on a mouse that plays hello.sbc.</summary>
        static string[] Voice(string hubKey, string waitFor)
        {
            // FreePort binds port 0 and releases it, so the service can bind the number the OS
            // handed out.
            string port = Sim.FreePort().ToString();
            using (var asr = new Run("Asr", null, "--port", port, "--apikey", "sk-test"))
            using (var hub = new Run("Hub", null, "--endpoint", "ws://127.0.0.1:" + port + "/", "--apikey", hubKey))
            {
                // Both services must print their ready lines before the program starts, or the
                // first voice event could find no one listening.
                asr.WaitFor("语音识别服务");
                hub.WaitFor("等待连接");
                using (var program = new Run("AiMouse", Sim.Use("audio=" + Sim.HelloSbc)))
                    hub.WaitFor(waitFor, 30);
                // Only lines with this prefix are kept, and each carries one event's JSON, which
                // the tests search.
                return hub.Lines.Where(l => l.StartsWith("收到 ")).ToArray();
            }
        }

        [Fact]
        public void VoiceKeyReachesTheMainProgramAsRecognisedText()
        {
            string[] events = Voice("sk-test", "\"phase\":\"final\"");
            // The session id is cut from the first event so the test can check that later events
            // carry the same id.
            string id = events[0].Split("\"sessionId\":\"")[1].Split('"')[0];
            Assert.StartsWith("收到 {\"type\":\"voice\",\"phase\":\"start\",\"sessionId\":\"" + id + "\",\"text\":\"\",\"needAsr\":true}", events[0]);
            Assert.Contains(events, e => e.Contains("\"phase\":\"partial\",\"sessionId\":\"" + id + "\""));
            string final = events.Single(e => e.Contains("\"phase\":\"final\""));
            Assert.Contains("\"sessionId\":\"" + id + "\"", final);
            Assert.DoesNotContain("\"text\":\"\"", final);
            Assert.Contains("\"seconds\":1.048", final);
        }

        [Fact]
        public void RejectedRecognitionKeyGivesANonBillableError()
        {
            // With a key the service rejects, the flow must end in a non-billable error event and
            // never in a final.
            string[] events = Voice("sk-wrong", "\"phase\":\"error\"");
            Assert.Contains(events, e => e.Contains("\"phase\":\"error\"") && e.Contains("\"billable\":false"));
            Assert.DoesNotContain(events, e => e.Contains("\"phase\":\"final\""));
        }
    }
}
