/*
 * Sends voice events as one-line JSON over a local named pipe and reads ack lines coming back.
 * Start runs a connect thread that keeps retrying until the pipe opens and then starts a reader
 * for that stream, plus a writer thread that drains the queue SendEvent fills. The pipe field and
 * connected flag are shared by these threads under pipeLock. MarkDisconnected clears them so the
 * connect loop opens a new pipe. Ack fields are picked out with regular expressions, not a JSON
 * parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// HandleAck fills this only when the ack carries a non-empty endpoint and a non-empty apiKey.
/// </summary>
internal sealed class AsrConn
{
    public string Endpoint;
    public string Model;
    public string ApiKey;
}

/// <summary>
/// 语音管道客户端：把语音事件发送给主程序，并接收 ack。
/// 线程安全：发送队列 + 独立写线程；断线自动重连。
/// </summary>
internal sealed class VoicePipeClient
{
    public const string PipeName = "dravalio-agenthub-voice";

    /// <summary>
    /// The arguments are session id, ok flag, reason (empty when absent), ASR settings (null when
    /// absent) and target (empty when absent or not lowercase letters).
    /// </summary>
    private readonly Action<string, bool, string, AsrConn, string> onAck;
    private readonly Action<string> log;
    private readonly object queueLock = new object();
    private readonly Queue<string> queue = new Queue<string>();
    /// <summary>
    /// SendEvent sets this after each enqueue, which wakes WriterLoop before its 500 ms timeout.
    /// </summary>
    private readonly AutoResetEvent queueSignal = new AutoResetEvent(false);
    private NamedPipeClientStream pipe;
    private readonly object pipeLock = new object();
    private volatile bool connected;
    private volatile bool running = true;

    public VoicePipeClient(Action<string, bool, string, AsrConn, string> onAck, Action<string> log)
    {
        this.onAck = onAck;
        this.log = log;
    }

    public bool Connected { get { return connected; } }

    /// <summary>
    /// Each call starts two more background threads. Events sent before the first connection are
    /// dropped, not queued.
    /// </summary>
    public void Start()
    {
        var t = new Thread(ConnectLoop) { IsBackground = true };
        t.Start();
        var writer = new Thread(WriterLoop) { IsBackground = true };
        writer.Start();
    }

    private void ConnectLoop()
    {
        while (running)
        {
            if (!connected)
            {
                NamedPipeClientStream p = null;
                try
                {
                    p = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // With no server listening this throws after one second, and the catch then
                    // sleeps another second, so retries come roughly every two seconds.
                    p.Connect(1000);
                    lock (pipeLock) { pipe = p; connected = true; }
                    log("语音管道已连接");
                    // The reader keeps this exact stream so that, on exit, MarkDisconnected can
                    // tell whether it is still the current pipe.
                    var t = new Thread(() => ReaderLoop(p)) { IsBackground = true };
                    t.Start();
                }
                catch
                {
                    try { if (p != null) p.Dispose(); } catch { }
                    Thread.Sleep(1000);
                }
            }
            else Thread.Sleep(500);
        }
    }

    private void ReaderLoop(NamedPipeClientStream p)
    {
        try
        {
            var buf = new byte[4096];
            var chars = new char[4096];
            var utf8 = Encoding.UTF8.GetDecoder();
            var acc = new StringBuilder();
            while (running && connected && p.IsConnected)
            {
                int n = p.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                // The decoder keeps the bytes of a character split across two reads until the
                // rest arrives.
                acc.Append(chars, 0, utf8.GetChars(buf, 0, n, chars, 0));
                string s = acc.ToString();
                int idx;
                // For a buffer holding "a\nb", "a" is handled and "b" is kept in acc until a later
                // read brings its newline.
                while ((idx = s.IndexOf('\n')) >= 0)
                {
                    var line = s.Substring(0, idx).Trim();
                    s = s.Substring(idx + 1);
                    if (line.Length > 0) HandleAck(line);
                }
                acc.Length = 0;
                // An unterminated remainder longer than 65536 chars is thrown away so a line with
                // no newline cannot grow acc without limit.
                if (s.Length > 65536) s = "";
                acc.Append(s);
            }
        }
        catch { }
        MarkDisconnected(p);
    }

    private void HandleAck(string line)
    {
        try
        {
            // A line missing either sessionId or a literal true/false ok is ignored. Here the
            // session id pattern stops at any quote, while the endpoint, model and apiKey patterns
            // accept backslash escapes.
            var mSid = Regex.Match(line, "\"sessionId\"\\s*:\\s*\"([^\"]*)\"");
            var mOk = Regex.Match(line, "\"ok\"\\s*:\\s*(true|false)");
            if (!mSid.Success || !mOk.Success) return;
            var mReason = Regex.Match(line, "\"reason\"\\s*:\\s*\"([^\"]*)\"");
            AsrConn asr = null;
            var mEp = Regex.Match(line, "\"endpoint\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            var mMd = Regex.Match(line, "\"model\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            var mAk = Regex.Match(line, "\"apiKey\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (mEp.Success && mAk.Success && mEp.Groups[1].Value.Length > 0 && mAk.Groups[1].Value.Length > 0)
            {
                asr = new AsrConn
                {
                    Endpoint = Regex.Unescape(mEp.Groups[1].Value),
                    Model = mMd.Success ? Regex.Unescape(mMd.Groups[1].Value) : "fun-asr-realtime",
                    ApiKey = Regex.Unescape(mAk.Groups[1].Value)
                };
            }
            var mTargetAck = Regex.Match(line, "\"target\"\\s*:\\s*\"([a-z]*)\"");
            string ackTarget = mTargetAck.Success ? mTargetAck.Groups[1].Value : "";
            onAck(mSid.Groups[1].Value,
                  string.Equals(mOk.Groups[1].Value, "true", StringComparison.Ordinal),
                  mReason.Success ? Regex.Unescape(mReason.Groups[1].Value) : "",
                  asr, ackTarget);
        }
        catch (Exception e) { log("处理 ack 失败：" + e.Message); }
    }

    private void WriterLoop()
    {
        while (running)
        {
            // The timeout lets the loop re-check running.
            queueSignal.WaitOne(500);
            string line = null;
            lock (queueLock)
            {
                if (queue.Count > 0) line = queue.Dequeue();
                // Lines whose Set calls merged into one signal are written without waiting again.
                if (queue.Count > 0) queueSignal.Set();
            }
            if (line == null) continue;
            NamedPipeClientStream p;
            lock (pipeLock) { p = pipe; }
            // A line already dequeued while the pipe is down is lost rather than put back.
            if (!connected || p == null) continue;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                p.Write(data, 0, data.Length);
                p.Flush();
            }
            catch
            {
                // After a failed write the connect loop, seeing connected false, opens a new pipe.
                MarkDisconnected(p);
            }
        }
    }

    private void MarkDisconnected(NamedPipeClientStream p)
    {
        try
        {
            if (connected) log("语音管道断开，等待重连");
            // The reference check stops a reader or writer still holding an old stream from
            // clearing a newer connection.
            lock (pipeLock) { if (ReferenceEquals(pipe, p)) { pipe = null; connected = false; } }
            try { p.Dispose(); } catch { }
        }
        catch { }
    }

    public void SendEvent(string phase, string sessionId, string text,
                          double seconds = 0, bool needAsr = false, string fg = null, bool billable = true,
                          string reason = null, bool idle = false)
    {
        // While disconnected, events are dropped here instead of waiting in the queue.
        if (!connected) return;
        var sb = new StringBuilder(160);
        sb.Append("{\"type\":\"voice\",\"phase\":\"").Append(Escape(phase))
          .Append("\",\"sessionId\":\"").Append(Escape(sessionId)).Append("\",\"text\":\"").Append(Escape(text)).Append("\"");
        // Zero or negative durations are left out. For example, 1.23456 is written as 1.235 and 2
        // as 2, always with a dot as the decimal separator.
        if (seconds > 0)
            sb.Append(",\"seconds\":").Append(seconds.ToString("0.###", CultureInfo.InvariantCulture));
        if (!billable)
            sb.Append(",\"billable\":false");
        if (!string.IsNullOrEmpty(reason))
            sb.Append(",\"reason\":\"").Append(Escape(reason)).Append("\"");
        if (needAsr) sb.Append(",\"needAsr\":true");
        if (!string.IsNullOrEmpty(fg))
            sb.Append(",\"fg\":\"").Append(Escape(fg)).Append("\"");
        if (idle)
            sb.Append(",\"idle\":true");
        sb.Append("}");
        string line = sb.ToString();
        // 队列满时丢弃最旧的事件
        lock (queueLock)
        {
            // The check runs before enqueuing, so the queue holds at most 257 lines: at 257 one is
            // dropped, then the new one brings it back to 257.
            if (queue.Count > 256)
            {
                queue.Dequeue();
            }
            queue.Enqueue(line);
        }
        queueSignal.Set();
    }

    internal static string Escape(string s)
    {
        if (s == null) return "";
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\r': sb.Append("\\r"); break;
                case '\n': sb.Append("\\n"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
