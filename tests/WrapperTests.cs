/*
 * End-to-end tests that run the built wrapper and Setup under Mono on an X display, each from a
 * fresh copy of the game folder. They follow the programs through the wrapper's log file, its
 * standard output and xdotool queries of the windows. The engine is either the copied tomb4.exe,
 * which prints what it receives, or a shell script put in as TOMB4.exe to make the game fail, end
 * or hang. Window stacking is checked with Support.StandsAbove, and error boxes are answered with
 * Escape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using TOMBRAIDER_O.L.D;
using Xunit;

namespace Tests
{
    /// <summary>The wrapper and Setup started as run.sh starts them, from a copy of game/, on the X display.</summary>
    public class WrapperTests
    {
        [Fact]
        public void Wrapper_plays_the_movies_around_the_game_and_closes_with_it()
        {
            var folder = CopyOfGame();
            var output = new List<string>();
            using (var wrapper = Support.StartMono(folder, "TOMBRAIDER_O.L.D.exe"))
            {
                wrapper.OutputDataReceived += (s, e) => { lock (output) if (e.Data != null) output.Add(e.Data); };
                wrapper.BeginOutputReadLine();
                Func<string[]> log = () => Support.LogLines(folder);
                int last = -1;
                // Waits for text only in the log lines after the last match, so successive calls
                // prove the messages came in that order. WaitFor's index within the slice plus
                // last + 1 gives the index in the whole log: for example, last 4 and slice index 2
                // give 7.
                void InOrder(string text, int timeoutMs = 30000)
                {
                    int at = Support.WaitFor(() => log().Skip(last + 1).ToArray(), text, timeoutMs) + last + 1;
                    last = at;
                }

                InOrder("=== Wrapper log started: ");
                InOrder("MainWindow: playing mandatory startup FMV");
                InOrder("FmvLauncher: mpv demarre PID=");
                InOrder("MainWindow: startup FMV finished (pre-game).");
                InOrder("MainWindow: game process started (PID=");
                // The PID is read from the game-start line just matched and is then expected in
                // the game's mute, cursor and unmute lines.
                int gamePid = Pid(log()[last]);
                InOrder("AttendreFenetreDuJeu - chosen:");
                InOrder("game window style set to borderless popup (0x90000000).");
                InOrder("MainWindow: game window centered at (240,60), size 800x600.");
                InOrder("MainWindow: game window title set to 'TOMB RAIDER - O.L.D'.");
                // Waits 1.5 s before checking that the game window stands above the wrapper's
                // backdrop.
                Thread.Sleep(1500);
                Assert.True(Support.StandsAbove(GameTitle, WrapperTitle), "the backdrop covers the game");
                // These two use plain WaitFor rather than InOrder, so their place among the
                // surrounding lines is not checked.
                Support.WaitFor(log, "MainWindow: barre noire affichee.");
                Support.WaitFor(log, $"MainWindow: cursor enforcer started for game PID {gamePid}");

                // The game reads its movie: detected once, game muted, mpv plays it, the game's movie
                // window is closed, the game gets the focus and ESC, is unmuted, and the monitor restarts.
                InOrder(@"[ETW] FMV détecté : .\engine/FMVs/intro.avi");
                InOrder($"MainWindow: muted game PID {gamePid} on FMV detection.");
                InOrder("FmvLauncher: mpv demarre PID=");
                InOrder("FmvLauncher: mpv termine");
                InOrder("title='ActiveMovie Window'");
                InOrder("FmvLauncher: closed secondary game windows after playback.");
                InOrder($"FmvLauncher: forced focus to game hWnd=");
                InOrder("FmvLauncher: sent WM_KEYDOWN+WM_KEYUP ESC");
                InOrder($"FmvLauncher: unmuted game PID {gamePid} after mpv closed.");
                Support.WaitFor(log, "RestoreGameWindowAfterFmv: fullscreen re-enforced");
                InOrder("FmvFileMonitor: Restart completed.");
                Support.WaitFor(() => { lock (output) return output.ToArray(); }, "TOMB4: ESC received");
                // Both lines come from the engine's standard output, which is collected
                // asynchronously into output under its lock.
                Assert.Contains("TOMB4: movie window closed", output);

                // Killing the game must by itself close the wrapper: the exit is logged, the
                // cursor enforcer stops and the main window closes.
                Process.GetProcessById(gamePid).Kill();
                InOrder($"MainWindow: game process exited (PID=");
                InOrder("MainWindow: cursor enforcer stopping.");
                InOrder("MainWindow: closing (reason=");
                Assert.True(wrapper.WaitForExit(20000), "the wrapper did not end with the game");
                // Each of these must occur exactly once in the whole run, so the game is never
                // restarted and the movie is never detected twice.
                Assert.Single(log(), l => l.Contains("MainWindow: game process started"));
                Assert.Single(log(), l => l.Contains("[ETW] FMV détecté"));
                Assert.Contains(log(), l => l.Contains("BlackBarForm: fermee."));
            }
        }

        [Fact]
        public void Wrapper_without_a_startable_game_shows_its_error_box_and_ends()
        {
            // No TOMB4.exe at all: the box titled "Jeu introuvable", before anything starts.
            var folder = CopyOfGame();
            // Without the engine folder there is no TOMB4.exe, so the box appears and the wrapper
            // waits on it.
            Directory.Delete(Path.Combine(folder, "engine"), true);
            using (var wrapper = Support.StartMono(folder, "TOMBRAIDER_O.L.D.exe"))
            {
                string box = "";
                var sw = Stopwatch.StartNew();
                while (box == "" && sw.ElapsedMilliseconds < 30000)
                {
                    Thread.Sleep(200);
                    // Polled every 200 ms for up to 30 s; xdotool prints the window id, or nothing
                    // while no window matches.
                    box = Support.Run("xdotool", "search --name \"^Jeu introuvable$\"").Trim();
                }
                Assert.NotEqual("", box);
                Assert.False(wrapper.HasExited);

                // ESC sent to the focused box (xdotool sends it with XSendEvent).
                Support.Run("xdotool", $"windowfocus {box} key --window {box} Escape");
                Assert.True(wrapper.WaitForExit(15000), "the wrapper did not end after the box");
                // The game must never have been started in this case.
                Assert.DoesNotContain(Support.LogLines(folder), l => l.Contains("game process started"));
            }

            // A TOMB4.exe that cannot be started: the "Impossible de démarrer le jeu" box.
            folder = CopyOfGame();
            // With the startup movie and the lower-case tomb4.exe removed, the text file named
            // TOMB4.exe is what the wrapper tries to start, and that start fails.
            File.Delete(Path.Combine(folder, "FMVs", "startup.avi"));
            File.Delete(Path.Combine(folder, "engine", "tomb4.exe"));
            File.WriteAllText(Path.Combine(folder, "engine", "TOMB4.exe"), "not a program");
            using (var wrapper = Support.StartMono(folder, "TOMBRAIDER_O.L.D.exe"))
            {
                Support.WaitFor(() => Support.LogLines(folder), "Start jeu: System.ComponentModel.Win32Exception");
                Thread.Sleep(1000);
                Assert.False(wrapper.HasExited);
                // Without a window argument, xdotool sends Escape to the focused window, here the
                // error box.
                Support.Run("xdotool", "key Escape");
                Assert.True(wrapper.WaitForExit(15000), "the wrapper did not end after the box");
                Assert.DoesNotContain(Support.LogLines(folder), l => l.Contains("AttendreFenetreDuJeu"));
            }

            // A game that ends at once: the wrapper ends with it, every time. When its box is shown
            // before the game's exit is seen, Mono keeps the box, and the wrapper, until it is answered.
            ScriptGame(folder, "exit 3");
            for (int i = 0; i < 5; i++)
            {
                using (var wrapper = Support.StartMono(folder, "TOMBRAIDER_O.L.D.exe"))
                {
                    var sw = Stopwatch.StartNew();
                    // Every 500 ms until the wrapper exits or 10 s pass, Escape is sent to an
                    // error box if one is shown, so a box cannot keep the wrapper open.
                    while (!wrapper.WaitForExit(500) && sw.ElapsedMilliseconds < 10000)
                        Support.Run("xdotool", "search --name \"^Erreur au lancement du jeu$\" windowfocus %1 key --window %1 Escape");
                    Assert.True(wrapper.HasExited, $"start {i + 1}: the wrapper did not end with the game");
                }
            }
        }

        [Fact]
        public void Loading_screen_stands_over_the_backdrop_and_shows_the_second_attempt_text_in_retry_mode()
        {
            // A game that opens no window: the loading screen is shown over the backdrop meanwhile.
            var folder = CopyOfGame();
            File.Delete(Path.Combine(folder, "FMVs", "startup.avi"));
            File.Delete(Path.Combine(folder, "engine", "tomb4.exe"));
            // exec makes sleep take over the PID the wrapper started, keeping it alive for 40 s
            // without opening a window.
            ScriptGame(folder, "exec sleep 40");
            using (var wrapper = Support.StartMono(folder, "TOMBRAIDER_O.L.D.exe"))
            {
                int started = Support.WaitFor(() => Support.LogLines(folder), "MainWindow: game process started (PID=");
                var game = Process.GetProcessById(Pid(Support.LogLines(folder)[started]));
                Thread.Sleep(3000);
                bool loadingOnTop = Support.StandsAbove(LoadingSize, WrapperTitle);
                // Both processes are killed before the assert, so a failure leaves nothing
                // running.
                wrapper.Kill();
                game.Kill();
                Assert.True(loadingOnTop, "the backdrop covers the loading screen");
            }

            using (var loading = new LoadingForm())
            {
                Assert.Equal(new[] { "Lancement en cours...", "Launching..." }, Labels(loading));
                // SetRetryMode replaces the French and English labels with the second-attempt
                // text, keeping their order.
                loading.SetRetryMode();
                Assert.Equal(new[] { "Deuxième tentative de lancement en cours...", "Second launch attempt in progress..." }, Labels(loading));
            }
        }

        /// <summary>
        /// Quoted window names for xdotool name searches, plus the geometry text that picks out the
        /// loading screen; all three are passed to Support.StandsAbove.
        /// </summary>
        private const string GameTitle = "\"TOMB RAIDER - O.L.D\"", WrapperTitle = "\"Tomb Raider - OLD\"", LoadingSize = " 700x380+";

        private static string[] Labels(Form form) => form.Controls.OfType<Label>().Select(l => l.Text).ToArray();

        [Fact]
        public void Setup_starts_the_engine_with_setup_or_ends_silently_without_it()
        {
            var folder = Support.TempFolder();
            File.Copy(Path.Combine(Support.GameFolder, "Setup.exe"), Path.Combine(folder, "Setup.exe"));
            using (var setup = Support.StartMono(folder, "Setup.exe"))
            {
                // With no engine folder, Setup must exit with code 0 and print nothing.
                Assert.True(setup.WaitForExit(10000));
                Assert.Equal(0, setup.ExitCode);
                Assert.Equal("", setup.StandardOutput.ReadToEnd());
            }

            Directory.CreateDirectory(Path.Combine(folder, "engine"));
            File.Copy(Path.Combine(Support.GameFolder, "engine", "tomb4.exe"), Path.Combine(folder, "engine", "tomb4.exe"));
            using (var setup = Support.StartMono(folder, "Setup.exe"))
            {
                var line = setup.StandardOutput.ReadLine();
                // The first output line comes from the copied engine, which reports its PID, its
                // arguments and its working directory.
                var started = Regex.Match(line ?? "", @"^TOMB4: started PID=(\d+) args='(.*)' dir='(.*)'$");
                Assert.True(started.Success, line);
                // Killed before the asserts, so a failure leaves no engine running.
                Process.GetProcessById(int.Parse(started.Groups[1].Value)).Kill();
                Assert.Equal("-setup", started.Groups[2].Value);
                // TrimEnd lets the reported directory end with a slash.
                Assert.Equal(Path.Combine(folder, "engine"), started.Groups[3].Value.TrimEnd('/'));
            }
        }

        /// <summary>Puts a shell script in place of the game's TOMB4.exe.</summary>
        private static void ScriptGame(string folder, string script)
        {
            // The shebang line, together with the execute bit set below, lets the system run the
            // script as the game.
            File.WriteAllText(Path.Combine(folder, "engine", "TOMB4.exe"), "#!/bin/sh\n" + script + "\n");
            Support.Run("chmod", $"+x {folder}/engine/TOMB4.exe");
        }

        /// <summary>
        /// Takes the digits after the first PID= in the line and throws FormatException when there
        /// are none.
        /// </summary>
        private static int Pid(string logLine) => int.Parse(Regex.Match(logLine, @"PID=(\d+)").Groups[1].Value);

        private static string CopyOfGame()
        {
            var folder = Path.Combine(Support.TempFolder(), "game");
            // cp -a keeps file modes, so the copied executables stay executable.
            Support.Run("cp", $"-a \"{Support.GameFolder}\" \"{folder}\"");
            var logs = Path.Combine(folder, "logs");
            // Removes logs copied from the source folder, so Support.LogLines sees only this run's
            // log.
            if (Directory.Exists(logs)) Directory.Delete(logs, true);
            return folder;
        }
    }
}
