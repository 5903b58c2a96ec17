using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Tests share the simulated mouse, the pipe names and the stand-in programs, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AiMouse.Tests
{
    /// <summary>The repository, the simulated mouse's settings and the built programs.</summary>
    internal static class Sim
    {
        public static readonly string Root = FindRoot();
        public static readonly string HelloSbc = Path.Combine(Root, "stubs", "hello.sbc");

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "AiMouse.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Writes tests/mouse.ini with the given keys changed, and points AIMOUSE_SIM at it.</summary>
        public static string Use(params string[] changes)
        {
            var keys = File.ReadAllLines(Path.Combine(Root, "tests", "mouse.ini")).ToDictionary(l => l.Split('=')[0], l => l);
            foreach (string change in changes) keys[change.Split('=')[0]] = change;
            string path = Path.Combine(Path.GetTempPath(), "aimouse-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllLines(path, keys.Values);
            Environment.SetEnvironmentVariable("AIMOUSE_SIM", path);
            return path;
        }
    }

    /// <summary>A built program of the solution run as a process, its output lines collected.</summary>
    internal sealed class Run : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public Run(string program, string sim, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (string a in args) start.ArgumentList.Add(a);
            start.Environment["AIMOUSE_SIM"] = sim ?? "";
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        /// <summary>Waits for an output line that contains text, and returns it.</summary>
        public string WaitFor(string text, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                string line = Lines.FirstOrDefault(l => l.Contains(text));
                if (line != null) return line;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no line with " + text + " in:\n" + string.Join("\n", Lines));
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }
}
