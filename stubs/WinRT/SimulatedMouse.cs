// Stand-in for Windows' Bluetooth LE API (WinRT) and the mouse behind it, for machines without
// Windows: the simulated mouse, described by the key=value settings file that AIMOUSE_SIM names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Windows.Devices.Bluetooth
{
    internal sealed class SimulatedMouse
    {
        /// <summary>The local radio's address when the settings name none, or there is no mouse.</summary>
        const ulong DefaultAdapter = 0x001A7DDA7113;
        static readonly object gate = new object();
        static string loadedPath;
        static SimulatedMouse loaded;

        internal string Name = "";
        internal ulong Address;
        internal ulong Adapter = DefaultAdapter;
        internal bool Paired;
        internal bool Listed = true;
        internal int Battery;
        internal int Dpi;
        internal string Manufacturer = "", Model = "", Hardware = "", Firmware = "";
        internal readonly List<string> Audio = new List<string>();
        internal double DisconnectAfter;

        /// <summary>
        /// The mouse that AIMOUSE_SIM describes, or null with no variable or no file. Its state
        /// (DPI, pairing) lasts as long as the variable names the same file.
        /// </summary>
        internal static SimulatedMouse Current
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("AIMOUSE_SIM");
                lock (gate)
                {
                    if (path != loadedPath)
                    {
                        loadedPath = path;
                        loaded = string.IsNullOrEmpty(path) || !File.Exists(path) ? null : Load(path);
                    }
                    return loaded;
                }
            }
        }

        internal static ulong AdapterAddress
        {
            get { SimulatedMouse m = Current; return m == null ? DefaultAdapter : m.Adapter; }
        }

        /// <summary>The system's device id, as BluetoothLE#BluetoothLE&lt;adapter&gt;-&lt;address&gt;.</summary>
        internal string Id
        {
            get { return ("BluetoothLE#BluetoothLE" + Format(Adapter) + "-" + Format(Address)).ToLowerInvariant(); }
        }

        static SimulatedMouse Load(string path)
        {
            var m = new SimulatedMouse();
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0 || line.TrimStart().StartsWith("#")) continue;
                string value = line.Substring(eq + 1).Trim();
                switch (line.Substring(0, eq).Trim())
                {
                    case "name": m.Name = value; break;
                    case "address": m.Address = Convert.ToUInt64(value.Replace(":", ""), 16); break;
                    case "adapter": m.Adapter = Convert.ToUInt64(value.Replace(":", ""), 16); break;
                    case "paired": m.Paired = bool.Parse(value); break;
                    case "listed": m.Listed = bool.Parse(value); break;
                    case "battery": m.Battery = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "dpi": m.Dpi = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "manufacturer": m.Manufacturer = value; break;
                    case "model": m.Model = value; break;
                    case "hardware": m.Hardware = value; break;
                    case "firmware": m.Firmware = value; break;
                    case "disconnect_after": m.DisconnectAfter = double.Parse(value, CultureInfo.InvariantCulture); break;
                    case "audio":
                        foreach (string file in value.Split(';'))
                        {
                            if (file.Trim().Length > 0) m.Audio.Add(Path.Combine(dir, file.Trim()));
                        }
                        break;
                }
            }
            return m;
        }

        static string Format(ulong address)
        {
            var parts = new string[6];
            for (int i = 0; i < 6; i++) parts[i] = ((address >> (8 * (5 - i))) & 0xFF).ToString("x2");
            return string.Join(":", parts);
        }

        /// <summary>
        /// Plays each audio file in turn as one press of the voice key: about 1 s from now, 1.5 s
        /// apart, one SBC frame a notification, paced in real time, for as long as playing() holds.
        /// </summary>
        internal void Play(Func<bool> playing, Action<byte[]> notify)
        {
            var thread = new Thread(delegate()
            {
                Thread.Sleep(1000);
                for (int i = 0; i < Audio.Count && playing(); i++)
                {
                    if (i > 0) Thread.Sleep(1500);
                    byte[] sbc = File.ReadAllBytes(Audio[i]);
                    Stopwatch clock = Stopwatch.StartNew();
                    double due = 0, ms;
                    int len;
                    for (int pos = 0; pos + 4 <= sbc.Length && playing(); pos += len, due += ms)
                    {
                        len = FrameLength(sbc, pos, out ms);
                        if (len == 0 || pos + len > sbc.Length) break;
                        double wait = due - clock.Elapsed.TotalMilliseconds;
                        if (wait > 0) Thread.Sleep((int)Math.Ceiling(wait));
                        var frame = new byte[len];
                        Array.Copy(sbc, pos, frame, 0, len);
                        notify(frame);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>The length in bytes of the SBC frame at pos, read from its header, and its duration; 0 where no frame starts.</summary>
        static int FrameLength(byte[] sbc, int pos, out double ms)
        {
            ms = 0;
            if (sbc[pos] != 0x9C) return 0;
            int b = sbc[pos + 1], bitpool = sbc[pos + 2];
            int rate = new[] { 16000, 32000, 44100, 48000 }[b >> 6];
            int blocks = 4 * (((b >> 4) & 3) + 1), mode = (b >> 2) & 3, subbands = (b & 1) == 1 ? 8 : 4;
            int channels = mode == 0 ? 1 : 2;
            ms = blocks * subbands * 1000.0 / rate;
            int bits = mode < 2 ? blocks * channels * bitpool : (mode == 3 ? subbands : 0) + blocks * bitpool;
            return 4 + 4 * subbands * channels / 8 + (bits + 7) / 8;
        }
    }
}
