/*
 * Streams 16 kHz PCM audio over a WebSocket to a speech recognition service and turns its JSON
 * events into running and final transcript text. ConnectAsync opens the socket with a bearer
 * header, sends a run-task command under a fresh task id and starts ReceiveLoop on the thread
 * pool. Callers then push audio with SendAudioAsync and end the task with FinishAsync. ReceiveLoop
 * reassembles fragmented frames and passes each message to HandleMessage, which dispatches on the
 * event field. Result messages go to OnResult, which keeps per-sentence state so that partial
 * updates replace the current sentence while finished sentences stay committed. JSON is read with
 * regular expressions rather than a parser, and every event is raised on the receive thread.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AiMouseKeyTest
{
    /// <summary>阿里云百炼「实时语音识别（WebSocket）」简化客户端。</summary>
    public class RealtimeAsr : IDisposable
    {
        public event Action<string> OnPartial;   // 分段刷新文本（按 sentence_id 拼接）
        public event Action<string> OnFinal;     // task-finished 后的最终文本
        /// <summary>
        /// Raised with an exception message from ReceiveLoop, or with the raw JSON of a task-failed
        /// event; exceptions thrown by handlers are swallowed by Raise.
        /// </summary>
        public event Action<string> OnError;

        private readonly string url;
        private readonly string apiKey;
        private readonly string model;

        /// <summary>
        /// Replaced on each ConnectAsync and read by the send methods, ReceiveLoop and Dispose;
        /// Dispose sets it to null, which ends ReceiveLoop at its next loop check.
        /// </summary>
        private ClientWebSocket ws;
        private string taskId;
        /// <summary>
        /// These flags are written on the receive thread and read by callers, which is why they are
        /// volatile.
        /// </summary>
        private volatile bool started;
        private volatile bool finished;
        private volatile bool failed;
        private Task receiveTask;

        // 跨句累积：已确定句之前的拼接 + 当前句的 partial。
        // 以 sentence_id 追踪“当前句”：换句先把旧句定稿写入 _committed。
        private string _lastText = "";                  // 对外最新组合文本（committed + cur）
        private string _committed = "";                 // 已定稿的前面句子
        private string _curText = "";                   // 当前句的最新 partial 文本
        private int    _curSid = 0;                     // 当前句 id（换句则定稿旧句）
        /// <summary>
        /// Any sentence id at or below this value counts as already in _committed. Example: after
        /// ids 1 and 2 commit it is 2, so a late packet for id 2 is ignored.
        /// </summary>
        private int    _committedThrough = 0;           // 已定稿进 _committed 的最大 sentence_id

        public RealtimeAsr(string url, string apiKey, string model)
        {
            this.url = url ?? "";
            this.apiKey = apiKey ?? "";
            // An empty or null model falls back to the default name here, so the run-task JSON
            // always carries a model.
            this.model = string.IsNullOrEmpty(model) ? "fun-asr-realtime" : model;
        }

        public bool Started { get { return started; } }
        public bool Finished { get { return finished; } }
        public bool Failed { get { return failed; } }
        public string LastText { get { return _lastText; } }
        /// <summary>
        /// Set true by the config check or by any exception in ConnectAsync, and reset to false
        /// only after the config check passes.
        /// </summary>
        public volatile bool ConnectFailed = false; // WS 建立阶段失败（区分"协议异常已发音频"和"WS没建立"）

        /// <summary>建立并启动 run-task。</summary>
        public async Task ConnectAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey))
                {
                    ConnectFailed = true;
                    throw new InvalidOperationException("缺少语音识别配置（endpoint/apiKey）");
                }
                taskId = Guid.NewGuid().ToString();
                // Sentence and task state are cleared on every connect, and the earlier socket is
                // closed, so one instance can be reconnected without mixing in earlier tasks.
                _committed = ""; _curText = ""; _curSid = 0; _committedThrough = 0; _lastText = "";
                started = false; finished = false; failed = false; ConnectFailed = false;
                Dispose();
                ws = new ClientWebSocket();
                ws.Options.SetRequestHeader("Authorization", "Bearer " + apiKey);
                await ws.ConnectAsync(new Uri(url), CancellationToken.None);

                // The run-task parameters fix the format to pcm at 16000 Hz, matching the frames
                // SendAudioAsync expects.
                string runTask =
                    "{\"header\":{\"action\":\"run-task\",\"task_id\":\"" + taskId + "\",\"streaming\":\"duplex\"}," +
                    "\"payload\":{\"task_group\":\"audio\",\"task\":\"asr\",\"function\":\"recognition\"," +
                    "\"model\":\"" + model + "\"," +
                    "\"parameters\":{\"format\":\"pcm\",\"sample_rate\":16000},\"input\":{}}}";
                // Started stays false when ConnectAsync returns; it only becomes true once
                // ReceiveLoop reads the task-started event.
                await SendTextAsync(runTask);

                // Errors inside the loop are caught there and reported through OnError, not
                // through this task.
                receiveTask = Task.Run(ReceiveLoop);
            }
            catch (Exception)
            {
                // This covers the socket connect and the run-task send as well, so callers know no
                // audio went out before rethrowing.
                ConnectFailed = true;
                throw;
            }
        }

        private async Task SendTextAsync(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            await ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>发送一帧 PCM(s16le,16k,mono)。</summary>
        public Task SendAudioAsync(byte[] pcm)
        {
            // Without an open socket the frame is dropped and a completed task is returned, so
            // callers need not check state for every frame.
            if (ws == null || ws.State != WebSocketState.Open) return Task.FromResult(0);
            return ws.SendAsync(new ArraySegment<byte>(pcm), WebSocketMessageType.Binary, true, CancellationToken.None);
        }

        /// <summary>发送 finish-task 结束当前任务。</summary>
        public async Task FinishAsync()
        {
            // With no open socket no finish-task is sent, so no task-finished event and no OnFinal
            // will follow.
            if (ws == null || ws.State != WebSocketState.Open) return;
            string fin = "{\"header\":{\"action\":\"finish-task\",\"task_id\":\"" + taskId + "\",\"streaming\":\"duplex\"}," +
                         "\"payload\":{\"input\":{}}}";
            await SendTextAsync(fin);
        }

        private async Task ReceiveLoop()
        {
            try
            {
                // Each message is read in 16 KB chunks into the MemoryStream until EndOfMessage.
                var buf = new byte[16 * 1024];
                while (ws != null && ws.State == WebSocketState.Open)
                {
                    var ms = new MemoryStream();
                    WebSocketReceiveResult res;
                    do
                    {
                        res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                        // A close frame ends the loop without raising OnFinal or OnError.
                        if (res.MessageType == WebSocketMessageType.Close) return;
                        ms.Write(buf, 0, res.Count);
                    } while (!res.EndOfMessage);

                    // Bytes are decoded only after the whole message is buffered, so a multibyte
                    // UTF-8 character split across chunks stays intact.
                    string json = Encoding.UTF8.GetString(ms.ToArray());
                    HandleMessage(json);
                }
            }
            catch (Exception e) { Raise(OnError, e.Message); }
        }

        internal void HandleMessage(string json)
        {
            // Only the first "event" key in the message is used; messages without one are ignored,
            // and unlisted events have no effect.
            var evMatch = Regex.Match(json, "\"event\"\\s*:\\s*\"([^\"]+)\"");
            if (!evMatch.Success) return;
            string ev = evMatch.Groups[1].Value;
            if (ev == "task-started") { started = true; return; }
            if (ev == "result-generated") { OnResult(json); return; }
            if (ev == "task-finished")
            {
                finished = true;
                // 把仍在 _cur 里的最后一句补进 _committed，再回填 final。
                CommitCurrent();
                // CommitCurrent always leaves _curText empty, so this is the committed text alone;
                // OnFinal is raised even when it is empty.
                _lastText = _committed + _curText;
                Raise(OnFinal, _lastText);
                return;
            }
            // finished stays false on failure, and the raw JSON goes to OnError.
            if (ev == "task-failed") { failed = true; Raise(OnError, json); return; }
        }

        /// <summary>
        /// Reads text, sentence_id, sentence_end and sentence_begin by their first match anywhere
        /// in the JSON, advances the sentence state, then raises OnPartial with committed plus
        /// current text. Example: committed "Hello" plus current "world" gives "Hello world".
        /// </summary>
        internal void OnResult(string json)
        {
            // heartbeat 心跳结果不含文本，直接跳过，避免误当“识别为空”/覆盖 partial。
            if (MatchBool(json, "heartbeat")) return;

            string text = MatchStr(json, "text");
            // A missing sentence_id gives 0, which is handled as an unnumbered sentence.
            int sid = MatchInt(json, "sentence_id", 0);
            // sentence_end：本句已定稿。
            bool end = MatchBool(json, "sentence_end");
            bool begin = MatchBool(json, "sentence_begin");

            // 空识别：无文本且无 sentence_id，直接跳过。
            if (string.IsNullOrEmpty(text) && sid <= 0) return;
            // A null text can only reach here when a sentence id is present.
            if (text == null) text = "";

            // 服务端重置 sequence：sentence_begin 且 sentence_id==1 但我们已有更大 sentence_id 定稿 →
            // 把旧 _cur 提交、从头计数；否则后面的句子会被旧 sid 的判定挡掉。
            if (begin && sid == 1 && _committedThrough > 0)
            {
                CommitCurrent();
                _curSid = 0;
                _committedThrough = 0;
            }

            if (sid > 0)
            {
                if (sid <= _committedThrough) return;        // 已提交句的迟到重复包，忽略
                // Example: current id 3 holds "abc" and a packet with id 4 arrives; "abc" is
                // committed, _committedThrough becomes 3, and id 4 becomes current.
                if (sid != _curSid)
                {
                    CommitCurrent();                         // 旧句定稿（curSid 若已变）
                    _curSid = sid;
                }
            }

            // 容错：partial/final 里只带 sid 不带 text（字段变动）→ 沿用已知同句文本。
            if (text.Length == 0 && sid > 0 && sid == _curSid && _curText.Length > 0)
                text = _curText;

            // Each result replaces the current sentence text rather than appending to it.
            _curText = text;

            // sentence_end → 这一句就是定稿，立即并入 _committed
            // （免得 task-finished 这里再 commit 一次或重复叠加）。
            if (end && sid > 0) CommitCurrent();

            // When sentence_end has just committed the sentence, _curText is empty and this equals
            // _committed.
            _lastText = JoinSentence(_committed, _curText);
            // OnPartial is not raised while both parts are empty.
            if (_lastText.Length == 0) return;
            Raise(OnPartial, _lastText);
        }

        // 把 _curText 定稿进 _committed（并以 sentence_id 校验，避免重复/跳号）。
        private void CommitCurrent()
        {
            // Empty current text commits nothing and leaves _curSid unchanged.
            if (_curText.Length == 0) { _curText = ""; return; }
            // A numbered sentence is appended at most once; if its id is at or below
            // _committedThrough, its text is dropped instead.
            if (_curSid > 0 && _curSid > _committedThrough)
            {
                _committed = JoinSentence(_committed, _curText);
                _committedThrough = _curSid;
            }
            else if (_curSid <= 0)
            {
                // 无 sentence_id：不会触发换句检测，直接把整串追加（最简保底）。
                _committed = JoinSentence(_committed, _curText);
            }
            _curText = "";
        }

        // 句间拼接：两段均为 ASCII 且相邻即英文词，补空格；否则直接串接（中文无词距）。
        private static string JoinSentence(string prev, string next)
        {
            // Example: "Hello" + "world" gives "Hello world", but "Hello" + "!" gives "Hello!"
            // because '!' is not a letter or digit.
            if (string.IsNullOrEmpty(prev)) return next ?? "";
            if (string.IsNullOrEmpty(next)) return prev;
            char a = prev[prev.Length - 1];
            char b = next[0];
            bool asciiWord = IsAsciiWord(a) && IsAsciiWord(b);
            return asciiWord ? prev + " " + next : prev + next;
        }

        private static bool IsAsciiWord(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        private static int MatchInt(string json, string key, int def)
        {
            // Takes the first occurrence of the key anywhere in the text, whatever its nesting;
            // missing or non-parsable values return def.
            var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d+)");
            int v;
            if (m.Success && int.TryParse(m.Groups[1].Value, out v)) return v;
            return def;
        }

        private static bool MatchBool(string json, string key)
        {
            // Only a literal unquoted true counts; false, a missing key or a quoted "true" all
            // give false.
            return Regex.IsMatch(json, "\"" + key + "\"\\s*:\\s*true");
        }

        private static string MatchStr(string json, string key)
        {
            // Captures a quoted value that may contain backslash escapes, then turns the escapes
            // back into characters with Regex.Unescape; returns null when no string value follows
            // the key.
            var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return null;
            return Regex.Unescape(m.Groups[1].Value);
        }

        private static void Raise(Action<string> handler, string value)
        {
            if (handler == null) return;
            // Handler exceptions are swallowed so that a failing subscriber cannot stop
            // ReceiveLoop.
            try { handler(value); } catch { }
        }

        /// <summary>
        /// Closes an open socket with at most a one-second wait, then disposes it and clears ws; it
        /// can be called repeatedly, and ConnectAsync relies on that before each new socket.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (ws != null)
                {
                    if (ws.State == WebSocketState.Open)
                    {
                        try
                        {
                            var t = ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                            t.Wait(1000);
                        }
                        catch { }
                    }
                    ws.Dispose();
                    ws = null;
                }
            }
            catch { }
        }
    }
}
