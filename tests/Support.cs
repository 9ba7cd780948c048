using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The wrapper tests share one X display, one PulseAudio server and the machine's file events.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Collects the Trace lines written while it is registered.</summary>
    internal sealed class TraceCapture : TraceListener
    {
        private readonly List<string> _lines = new List<string>();

        public TraceCapture() { Trace.Listeners.Add(this); }

        public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

        public override void Write(string message) => WriteLine(message);

        public override void WriteLine(string message) { lock (_lines) _lines.Add(message); }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }

    internal static class Support
    {
        /// <summary>game/ as build.sh lays it out.</summary>
        public static string GameFolder
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "build.sh"))) dir = dir.Parent;
                Assert.True(dir != null, "repository root not found");
                var game = Path.Combine(dir.FullName, "game");
                Assert.True(File.Exists(Path.Combine(game, "TOMBRAIDER_O.L.D.exe")), "run build.sh first");
                return game;
            }
        }

        public static string TempFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "tombraidero-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Run(string file, string arguments)
        {
            var psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>Starts a managed exe of game/ as run.sh does.</summary>
        public static Process StartMono(string folder, string exe)
        {
            var psi = new ProcessStartInfo("mono", exe) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(psi);
        }

        /// <summary>Whether the window whose xwininfo line holds upper stands above the one holding lower.</summary>
        public static bool StandsAbove(string upper, string lower)
        {
            var windows = Run("xwininfo", "-root -children").Split('\n').ToList(); // topmost first
            int up = windows.FindIndex(l => l.Contains(upper)), low = windows.FindIndex(l => l.Contains(lower));
            Assert.True(up >= 0 && low >= 0, string.Join("\n", windows));
            return up < low;
        }

        /// <summary>Waits until a line holding text appears in the read lines; returns its index.</summary>
        public static int WaitFor(Func<string[]> lines, string text, int timeoutMs = 30000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var all = lines();
                for (int i = 0; i < all.Length; i++)
                    if (all[i].Contains(text)) return i;
                Thread.Sleep(100);
            }
            throw new TimeoutException($"'{text}' not seen in:\n{string.Join("\n", lines())}");
        }

        /// <summary>The lines of the wrapper's log in folder/logs, read while it is being written.</summary>
        public static string[] LogLines(string folder)
        {
            var logs = Path.Combine(folder, "logs");
            var file = Directory.Exists(logs) ? Directory.GetFiles(logs, "wrapper-*.log").FirstOrDefault() : null;
            if (file == null) return new string[0];
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd().Split('\n');
        }
    }
}
