/*
 * Serves one-line text requests on a local named pipe and answers each with one line, and provides
 * a matching client. ControlPipeServer.Start runs AcceptLoop on a background thread. That loop
 * creates a pipe instance, waits for a client and hands the connected stream to Serve on the
 * thread pool before it creates the next instance. Serve passes the trimmed line to the handler
 * and writes back its reply plus a newline. ControlPipeClient.TryRequest connects, writes a
 * command and reads one reply line within a single overall timeout.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

// 本机控制管道：命名管道 \\.\pipe\dravalio-agenthub-aimouse-ctl，监听线程逐个接受连接，
// 每条连接读一行请求交给 handler，回写一行 JSON 回复（{"ok":true} / {"ok":false,...}）。
// 2s 内没读到请求就断开连接，客户端自行回退。
internal sealed class ControlPipeServer
{
    public const string PipeName = "dravalio-agenthub-aimouse-ctl";
    /// <summary>
    /// At most four pipe instances exist at once; creating a fifth throws, which AcceptLoop logs
    /// before retrying after 200 ms.
    /// </summary>
    private const int MaxConnections = 4;
    private const int RequestTimeoutMs = 2000;

    private readonly Func<string, string> handler; // 返回一行 JSON 回复（"{"ok":true}" 之类）
    private readonly Action<string> log;

    public ControlPipeServer(Func<string, string> handler, Action<string> log)
    {
        this.handler = handler;
        this.log = log;
    }

    public void Start()
    {
        var t = new Thread(AcceptLoop);
        t.IsBackground = true;
        t.Name = "aimouse-ctl";
        t.Start();
    }

    private void AcceptLoop()
    {
        while (true)
        {
            NamedPipeServerStream server = null;
            try
            {
                server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    MaxConnections,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                server.WaitForConnection();
                // 每条连接交给线程池处理，不阻塞监听。
                var connection = server; server = null; // 转移所有权给处理线程
                ThreadPool.QueueUserWorkItem(_ => Serve(connection));
            }
            catch (Exception e)
            {
                log("控制管道异常（继续监听）：" + e.Message);
                Thread.Sleep(200);
            }
            finally
            {
                if (server != null) { try { server.Dispose(); } catch { } } // 异常路径：连接未交给 Serve
            }
        }
    }

    private void Serve(NamedPipeServerStream server)
    {
        Timer timeoutTimer = null;
        try
        {
            // 超时保护：2s 内没读到完整请求就关闭，worker 立刻释放。
            var finished = 0;
            // finished is a claim flag shared with the timer: whichever side sets it first wins,
            // so the reply is written only when the read finishes before the timer fires.
            timeoutTimer = new Timer(delegate
            {
                if (Interlocked.Exchange(ref finished, 1) != 0) return;
                try { server.Dispose(); } catch { } // 超时：强行掐断读取，客户端自行回退
            }, null, RequestTimeoutMs, Timeout.Infinite);

            string req;
            // leaveOpen true keeps the pipe usable for the reply after the reader is disposed; if
            // the client closes without a line, ReadLine returns null and the handler receives an
            // empty string.
            using (var reader = new StreamReader(server, new UTF8Encoding(false), false, 1024, true))
                req = reader.ReadLine();

            if (Interlocked.Exchange(ref finished, 1) != 0) return; // 已超时关闭
            if (timeoutTimer != null) { timeoutTimer.Dispose(); timeoutTimer = null; }

            string reply;
            // A handler exception is logged and answered with a fixed error reply, so the client
            // still receives one line.
            try { reply = handler(req == null ? "" : req.Trim()); }
            catch (Exception e) { log("控制管道处理异常：" + e.Message); reply = "{\"ok\":false,\"status\":\"error\"}"; }

            var bytes = Encoding.UTF8.GetBytes(reply + "\n");
            server.Write(bytes, 0, bytes.Length);
            server.Flush();
        }
        catch (Exception e)
        {
            log("控制管道异常（继续监听）：" + e.Message);
        }
        finally
        {
            if (timeoutTimer != null) { try { timeoutTimer.Dispose(); } catch { } }
            // The stream is disposed after every request, so each connection carries exactly one
            // request and reply.
            try { server.Dispose(); } catch { }
        }
    }
}

// 本机控制管道客户端。
internal static class ControlPipeClient
{
    // 返回是否成功，成功时 response 被填充（一行 JSON 或 null）。
    public static bool TryRequest(string command, int timeoutMs, out string response)
    {
        // Returns true only when a non-empty line arrives within timeoutMs, measured from the
        // start across both connect and read. Example: with 500 ms and a 120 ms connect, 380 ms
        // remain for the reply.
        response = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using (var client = new NamedPipeClientStream(".", ControlPipeServer.PipeName, PipeDirection.InOut))
            {
                // A failed or timed-out connect throws, and the outer catch turns that into false.
                client.Connect(timeoutMs); // 不可用（管道不存在 / 对端忙）→ false
                var remaining = timeoutMs - (int)sw.ElapsedMilliseconds;
                if (remaining <= 0) return false;

                var bytes = Encoding.UTF8.GetBytes(command + "\n");
                client.Write(bytes, 0, bytes.Length);
                client.Flush();

                // 读取单行回复——加超时，防止对端冻死把调用方无限挂住。
                // StreamReader.ReadLine 无超时能力，外包 Task 配合 Wait 实现超时。
                System.Threading.Tasks.Task<string> readTask;
                using (var reader = new StreamReader(client, new UTF8Encoding(false), false, 4096, true))
                {
                    // ReadLine runs on a separate task because it cannot be timed out, while Wait
                    // can.
                    readTask = System.Threading.Tasks.Task.Factory.StartNew(
                        () => reader.ReadLine());
                    if (!readTask.Wait(remaining))
                    {
                        // 超时：abandon 读任务（仍在后台跑，但不再影响主线程），close 管道让对端感知。
                        // ContinueWith 静默消费可能的异常，避免 UnobservedTaskException。
                        try { readTask.ContinueWith(t => GC.KeepAlive(t.Exception), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted); } catch { }
                        return false;
                    }
                    response = readTask.Result;
                }
                return !string.IsNullOrEmpty(response);
            }
        }
        catch { response = null; return false; }
    }
}
