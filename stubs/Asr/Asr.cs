// Stand-in for the cloud realtime speech-recognition service that RealtimeAsr
// (src/AiMouseKeyTest/RealtimeAsr.cs) talks to, which this machine cannot reach: the same duplex
// WebSocket protocol on 127.0.0.1, handing the audio on to Debian's pocketsphinx (en-us model).
//   dotnet run --project stubs/Asr -- --port P --apikey K
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class AsrStandIn
{
    private static string apiKey = "";

    private static int Main(string[] args)
    {
        string port = "8765";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = args[i + 1];
            if (args[i] == "--apikey") apiKey = args[i + 1];
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("语音识别服务 ws://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            Task.Run(() => Serve(context));
        }
    }

    private static async Task Serve(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest || context.Request.Headers["Authorization"] != "Bearer " + apiKey)
        {
            Console.WriteLine("拒绝连接：Authorization 不符（401）");
            context.Response.StatusCode = 401;
            context.Response.Close();
            return;
        }
        WebSocket ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        Console.WriteLine("已连接");
        string taskId = "";
        var audio = new MemoryStream();
        var buf = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var message = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    message.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                if (r.MessageType == WebSocketMessageType.Binary)
                {
                    message.WriteTo(audio);
                    continue;
                }
                string json = Encoding.UTF8.GetString(message.ToArray());
                string action = Regex.Match(json, "\"action\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
                Match id = Regex.Match(json, "\"task_id\"\\s*:\\s*\"([^\"]*)\"");
                if (id.Success) taskId = id.Groups[1].Value;
                Console.WriteLine("收到 " + action + " " + taskId);
                if (action == "run-task")
                {
                    await Send(ws, Header(taskId, "task-started", ",\"attributes\":{}") + ",\"payload\":{}}");
                }
                else if (action == "finish-task")
                {
                    await Finish(ws, taskId, audio.ToArray());
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
                    break;
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("连接异常：" + e.Message);
        }
        ws.Dispose();
        Console.WriteLine("连接结束");
    }

    /// <summary>Recognises the task's audio, 16-bit little-endian mono PCM at 16 kHz, with pocketsphinx_continuous.</summary>
    private static async Task Finish(WebSocket ws, string taskId, byte[] pcm)
    {
        if (pcm.Length == 0)
        {
            await Fail(ws, taskId, "NO_AUDIO", "任务没有音频");
            return;
        }
        string wav = Path.Combine(Path.GetTempPath(), "asr-" + Guid.NewGuid().ToString("N") + ".wav");
        string[] lines;
        try
        {
            WriteWav(wav, pcm);
            var start = new ProcessStartInfo("pocketsphinx_continuous")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add("-infile");
            start.ArgumentList.Add(wav);
            using (Process p = Process.Start(start))
            {
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                Task<string> errors = p.StandardError.ReadToEndAsync();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("pocketsphinx_continuous 退出码 " + p.ExitCode);
                lines = (await output).Split('\n');
                await errors;
            }
        }
        catch (Exception e)
        {
            await Fail(ws, taskId, "RECOGNIZER_FAILED", e.Message);
            return;
        }
        finally
        {
            File.Delete(wav);
        }
        long endMs = pcm.Length / 32;
        int sentence = 0;
        foreach (string line in lines)
        {
            string text = line.Trim();
            if (text.Length == 0) continue;
            sentence++;
            Console.WriteLine("识别 " + sentence + "：" + text);
            await Send(ws, Header(taskId, "result-generated", "") + ",\"payload\":{\"output\":{\"sentence\":{\"sentence_id\":" + sentence
                + ",\"begin_time\":0,\"end_time\":" + endMs + ",\"text\":\"" + StandInJson.Escape(text) + "\",\"sentence_end\":true}}}}");
        }
        await Send(ws, Header(taskId, "task-finished", "") + ",\"payload\":{\"output\":{}}}");
    }

    private static Task Fail(WebSocket ws, string taskId, string code, string message)
    {
        Console.WriteLine("任务失败：" + code + " " + message);
        return Send(ws, Header(taskId, "task-failed", ",\"error_code\":\"" + code + "\",\"error_message\":\"" + StandInJson.Escape(message) + "\"") + ",\"payload\":{}}");
    }

    private static string Header(string taskId, string ev, string more)
    {
        return "{\"header\":{\"task_id\":\"" + StandInJson.Escape(taskId) + "\",\"event\":\"" + ev + "\"" + more + "}";
    }

    private static Task Send(WebSocket ws, string json)
    {
        byte[] b = Encoding.UTF8.GetBytes(json);
        return ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private static void WriteWav(string path, byte[] pcm)
    {
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + pcm.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);      // PCM
            w.Write((short)1);      // mono
            w.Write(16000);
            w.Write(32000);         // bytes a second
            w.Write((short)2);      // bytes a sample
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length);
            w.Write(pcm);
        }
    }
}
