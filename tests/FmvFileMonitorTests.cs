/*
 * Checks FmvFileMonitor against real kernel file events. A child shell, started in a temporary
 * game root, runs cat on chosen files, and the test records what the monitor forwards through its
 * callback. Each test watches one PID, then sleeps briefly so that events reach the monitor's
 * thread before the forwarded list is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using TOMBRAIDER_O.L.D;
using Xunit;

namespace Tests
{
    /// <summary>The game's file reads, seen through the kernel file events (root).</summary>
    public class FmvFileMonitorTests
    {
        private readonly string _root = Support.TempFolder();
        private readonly List<string> _forwarded = new List<string>();

        /// <summary>
        /// Builds a root that holds a movie and a text file under engine/FMVs and a movie outside
        /// it, each 10000 bytes long.
        /// </summary>
        public FmvFileMonitorTests()
        {
            foreach (var file in new[] { "engine/FMVs/a.avi", "engine/FMVs/notes.txt", "other/c.avi" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, file)));
                File.WriteAllBytes(Path.Combine(_root, file), new byte[10000]);
            }
        }

        [Fact]
        public void Forwards_the_movie_the_game_opens_and_reads_once()
        {
            using (var monitor = new FmvFileMonitor())
            {
                // a.avi is read twice, and notes.txt and other/c.avi once each; only one a.avi is
                // expected, as a path relative to the root with a .\ prefix and its forward
                // slashes kept.
                var game = Reader("engine/FMVs/a.avi engine/FMVs/notes.txt other/c.avi engine/FMVs/a.avi");
                // Start runs during the Reader's one-second sleep, so the watch is in place before
                // cat opens anything.
                monitor.Start(game.Id, Forward, _root);
                game.WaitForExit();
                Thread.Sleep(500);
                Assert.Equal(new[] { @".\engine/FMVs/a.avi" }, Forwarded);
            }
        }

        [Fact]
        public void Ignores_other_processes_and_reads_after_stop()
        {
            using (var monitor = new FmvFileMonitor())
            using (var idle = Process.Start("sleep", "3"))
            {
                // The watched PID is an idle sleep, so the reader's reads come from an unwatched
                // process and must be dropped.
                monitor.Start(idle.Id, Forward, _root);
                Reader("engine/FMVs/a.avi").WaitForExit();
                Thread.Sleep(500);
                Assert.Empty(Forwarded);

                var game = Reader("engine/FMVs/a.avi");
                monitor.Start(game.Id, Forward, _root);
                // Stop comes before the reader's delayed reads, so those reads must not be
                // forwarded.
                monitor.Stop();
                game.WaitForExit();
                Thread.Sleep(500);
                Assert.Empty(Forwarded);
            }
        }

        [Fact]
        public void Restart_within_a_second_of_the_last_is_skipped()
        {
            using (var trace = new TraceCapture())
            using (var monitor = new FmvFileMonitor())
            {
                // Two restarts in a row fall within the throttle window: the first completes and
                // the second is logged as skipped.
                monitor.Restart(Process.GetCurrentProcess().Id, Forward, _root, 0);
                monitor.Restart(Process.GetCurrentProcess().Id, Forward, _root, 0);
                Assert.Single(trace.Lines, l => l == "FmvFileMonitor: Restart completed.");
                Assert.Single(trace.Lines, l => l.StartsWith("FmvFileMonitor: Restart skipped (throttled)."));
            }
        }

        private string[] Forwarded { get { lock (_forwarded) return _forwarded.ToArray(); } }

        /// <summary>
        /// Called from the monitor's event thread, hence the lock that Forwarded also takes.
        /// </summary>
        private void Forward(string path) { lock (_forwarded) _forwarded.Add(path); }

        /// <summary>A process that reads the given files of the game root after one second.</summary>
        private Process Reader(string files) =>
            Process.Start(new ProcessStartInfo("sh", $"-c \"sleep 1; exec cat {files} > /dev/null\"") { WorkingDirectory = _root, UseShellExecute = false });
    }
}
