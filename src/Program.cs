using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using AiMouseKeyTest;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

// 入口：AiMouse [目标] 连接鼠标；AiMouse --ctl <请求> 问运行中的程序；AiMouse --pair <目标> 配对。
internal static class Program
{
    private static int Main(string[] args)
    {
        Action<string> log = s => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s);
        if (args.Length > 0 && args[0] == "--ctl")
        {
            string reply;
            // The remaining arguments are joined with single spaces into the request, so "--ctl
            // dpi 800" asks for "dpi 800".
            if (ControlPipeClient.TryRequest(string.Join(" ", args, 1, args.Length - 1), 2000, out reply))
            {
                Console.WriteLine(reply);
                return 0;
            }
            Console.Error.WriteLine("控制管道不可用（程序未运行？）");
            return 1;
        }
        BleTransport.StaticLog = log;
        if (args.Length > 1 && args[0] == "--pair") return Pair(args[1], log) ? 0 : 1;

        var mouse = BleTransport.Open(args.Length > 0 ? args[0] : null, 5000);
        if (mouse == null) return 1;
        log("已连接：" + mouse.DeviceName + " " + mouse.AddressText + "，电量 " + mouse.LastBattery);
        var voice = new VoiceKey(log);
        mouse.BatteryChanged += p => log("电量：" + p);
        mouse.DpiReported += d => log("DPI：" + d);
        // Audio notifications go to the voice key. Any other notification is logged as hex, so
        // bytes 0A 03 22 are logged as "0A 03 22".
        mouse.Report += (data, uuid) =>
        {
            if (uuid == BleTransport.AudioNotifyUuid) voice.OnFrame(data);
            else log("上报 " + uuid + "：" + BitConverter.ToString(data).Replace('-', ' '));
        };
        new ControlPipeServer(req => Control(mouse, req), log).Start();

        // Main blocks here until the link drops or Ctrl+C is pressed. Cancelling the Ctrl+C keeps
        // the process alive long enough to dispose the mouse.
        var done = new ManualResetEvent(false);
        mouse.Disconnected += why => { log("断开：" + why); done.Set(); };
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
        done.WaitOne();
        mouse.Dispose();
        return 0;
    }

    /// <summary>控制管道请求 → 一行 JSON 回复。</summary>
    internal static string Control(BleTransport mouse, string req)
    {
        // A request must match exactly; only the argument of "dpi N" is trimmed. A negative read
        // means failure.
        const string failed = "{\"ok\":false,\"status\":\"failed\"}";
        if (req == "status")
        {
            if (!mouse.Connected) return "{\"ok\":false,\"status\":\"disconnected\"}";
            return "{\"ok\":true,\"status\":\"connected\",\"name\":\"" + VoicePipeClient.Escape(mouse.DeviceName)
                + "\",\"address\":\"" + mouse.AddressText + "\",\"battery\":" + mouse.LastBattery + "}";
        }
        if (req == "battery")
        {
            int battery = mouse.ReadBattery();
            return battery < 0 ? failed : "{\"ok\":true,\"battery\":" + battery + "}";
        }
        if (req == "dpi")
        {
            int dpi = mouse.ReadDpi();
            return dpi < 0 ? failed : "{\"ok\":true,\"dpi\":" + dpi + "}";
        }
        if (req.StartsWith("dpi "))
        {
            int raw;
            if (!int.TryParse(req.Substring(4).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out raw))
                return "{\"ok\":false,\"status\":\"bad-request\"}";
            // The reply echoes the requested value rather than a value read back from the mouse.
            return mouse.WriteDpi(raw) ? "{\"ok\":true,\"dpi\":" + raw + "}" : failed;
        }
        return "{\"ok\":false,\"status\":\"unknown\"}";
    }

    private static bool Pair(string target, Action<string> log)
    {
        var all = DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector()).AsTask().Result;
        foreach (var info in all)
        {
            // The first device is paired whose name contains the target in any case, or whose id
            // contains the target in lower case. Later matches are never tried.
            if ((info.Name ?? "").IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0 || info.Id.Contains(target.ToLowerInvariant()))
                return BleTransport.TryPair(info, new List<string>());
        }
        log("设备列表里没有匹配 " + target + " 的设备");
        return false;
    }
}

/// <summary>
/// 语音键：0xFF14 上的 SBC 帧 → SbcDecoder → RealtimeAsr → 语音管道（主程序）。
/// 停顿后的第一帧开一个会话，500ms 无帧结束会话。
/// </summary>
internal sealed class VoiceKey
{
    private sealed class Session
    {
        public string Id;
        public bool Open = true;
        public bool ErrorLogged;
        public int Frames;                                 // 已解码帧数，每帧 8ms
        public List<byte[]> Kept = new List<byte[]>();     // 识别开始前的 PCM；会话放弃后为 null
        public RealtimeAsr Asr;                            // 识别已开始时非空

        /// <summary>
        /// 125 frames of 8 ms make one second.
        /// </summary>
        public double Seconds { get { return Frames * 0.008; } }
    }

    private readonly object gate = new object();
    private readonly Action<string> log;
    private readonly VoicePipeClient hub;
    private readonly Timer idle;
    private Session current;

    public VoiceKey(Action<string> log)
    {
        this.log = log;
        hub = new VoicePipeClient(OnAck, log);
        hub.Start();
        idle = new Timer(_ => Close());
    }

    public void OnFrame(byte[] frame)
    {
        lock (gate)
        {
            var s = current;
            if (s == null || !s.Open)
            {
                s = current = new Session { Id = Guid.NewGuid().ToString("N") };
                SbcDecoder.ResetError();
                if (!hub.Connected) log("语音管道未连接，语音事件无法送达主程序");
                hub.SendEvent("start", s.Id, "", needAsr: true);
                log("语音会话开始 " + s.Id);
            }
            // Each frame pushes the 500 ms idle deadline back, even one that fails to decode.
            idle.Change(500, Timeout.Infinite);
            byte[] pcm = SbcDecoder.DecodeNext(frame);
            if (pcm == null)
            {
                if (!s.ErrorLogged) log("SBC 解码失败：" + SbcDecoder.LastError);
                s.ErrorLogged = true;
                return;
            }
            s.Frames++;
            // Under the lock, a frame either joins Kept before OnAck replays it or goes straight
            // to Asr afterwards, so audio order is kept. Once Kept is null and Asr is still null,
            // frames are dropped.
            if (s.Asr != null) s.Asr.SendAudioAsync(pcm).Wait();
            else if (s.Kept != null) s.Kept.Add(pcm);
        }
    }

    private void Close()
    {
        lock (gate)
        {
            var s = current;
            if (s == null || !s.Open) return;
            s.Open = false;
            SbcDecoder.DecodeEnd();
            log("语音会话结束 " + s.Id + "，" + s.Seconds.ToString("0.###", CultureInfo.InvariantCulture) + " 秒");
            if (s.Asr != null) s.Asr.FinishAsync().Wait();
        }
    }

    private void OnAck(string sessionId, bool ok, string reason, AsrConn conn, string target)
    {
        Session s;
        lock (gate)
        {
            s = current;
            // An ack for a session that is no longer current is ignored.
            if (s == null || s.Id != sessionId) return;
        }
        log("语音 ack：" + (ok ? "ok" : "拒绝") + "，target=" + target);
        if (!ok || conn == null)
        {
            log(ok ? "ack 未带语音识别配置，放弃本次会话" : "主程序拒绝语音会话：" + reason);
            lock (gate) s.Kept = null;
            return;
        }
        var asr = new RealtimeAsr(conn.Endpoint, conn.ApiKey, conn.Model);
        asr.OnPartial += text => hub.SendEvent("partial", s.Id, text);
        asr.OnFinal += text =>
        {
            hub.SendEvent("final", s.Id, text, s.Seconds);
            log("识别结果：" + text);
            asr.Dispose();
        };
        asr.OnError += why => Fail(s, asr, why);
        Task.Run(async () =>
        {
            try
            {
                await asr.ConnectAsync();
                // Waits at most 50 × 100 ms = 5 s for the recogniser to start.
                for (int i = 0; i < 50 && !asr.Started && !asr.Failed; i++) await Task.Delay(100);
                if (asr.Failed) return;
                if (!asr.Started) throw new TimeoutException("语音识别未启动");
            }
            catch (Exception e)
            {
                Fail(s, asr, e.Message);
                return;
            }
            lock (gate)
            {
                foreach (byte[] pcm in s.Kept) asr.SendAudioAsync(pcm).Wait();
                s.Kept = null;
                s.Asr = asr;
                // If the session closed while the recogniser was starting, Close found no Asr to
                // finish, so the finish happens here.
                if (!s.Open) asr.FinishAsync().Wait();
            }
        });
    }

    private void Fail(Session s, RealtimeAsr asr, string why)
    {
        // The failure counts as billable unless the connection itself failed.
        hub.SendEvent("error", s.Id, "", s.Seconds, billable: !asr.ConnectFailed, reason: why);
        log("语音识别失败：" + why);
        asr.Dispose();
    }
}
