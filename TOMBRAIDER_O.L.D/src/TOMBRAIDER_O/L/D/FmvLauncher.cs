/*
 * Plays a video file in an external mpv process and then hands control back to the game and the
 * owner form. Launch resolves the path against the startup directory and finds mpv.exe in the
 * startup folder or on PATH. It then either blocks the caller (startup playback) or runs the same
 * sequence on a background thread (in-game playback). While a helper thread finds mpv's window and
 * forces it to the front, WaitForMpvExit polls until mpv exits, killing it after five minutes.
 * Afterwards the game process's extra windows are closed, and the owner is told through
 * BeginInvoke on its UI thread. The in-game path also refocuses the game window, posts ESC to it,
 * unmutes the game and asks the owner to restart its monitor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TOMBRAIDER_O.L.D
{
    // ============================================================================
    // FMVLAUNCHER CLASS
    // ============================================================================
    public class FmvLauncher
    {
        /// <summary>
        /// Owner form. Callbacks reach it through BeginInvoke, and only when it is a MainWindow is
        /// it also used for the game window handle, muting, restoring and restarting.
        /// </summary>
        private readonly Form _owner;
        /// <summary>
        /// Game process id. A value of zero or less turns suspend, resume and secondary-window
        /// closing into no-ops, and it is cast to uint for the mute calls.
        /// </summary>
        private readonly int _gamePid;

        private const string MpvExeName = "mpv.exe";
        /// <summary>
        /// The 5000 ms window polled in 50 ms steps gives roughly 100 attempts to find mpv's window
        /// before giving up.
        /// </summary>
        private const int MpvHwndPollTimeoutMs = 5000;
        private const int MpvHwndPollIntervalMs = 50;

        public FmvLauncher(Form owner, int gamePid)
        {
            _owner = owner;
            _gamePid = gamePid;
        }

        /// <summary>
        /// Never throws: a missing file, a missing mpv or any exception is only traced, so the
        /// caller gets no failure signal. With waitForExit true the calling thread is blocked until
        /// mpv exits or is killed (up to five minutes).
        /// </summary>
        public void Launch(string filePath, bool waitForExit = false)
        {
            try
            {
                // A relative path such as "fmv\intro.mp4" is resolved under the startup folder,
                // while a rooted path passes through unchanged.
                var resolved = MakePathRelativeToStartup(filePath, Application.StartupPath);
                if (string.IsNullOrWhiteSpace(resolved) || !File.Exists(resolved))
                {
                    Trace.WriteLine($"FmvLauncher.Launch: fichier introuvable: '{filePath}' -> '{resolved}'");
                    return;
                }

                var mpvPath = ResolveMpvPath();
                if (string.IsNullOrEmpty(mpvPath))
                {
                    Trace.WriteLine("FmvLauncher.Launch: mpv.exe introuvable - lecture annulee.");
                    return;
                }

                if (waitForExit)
                    LaunchAndWait(resolved, mpvPath);
                else
                    LaunchAsync(resolved, mpvPath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvLauncher.Launch error: {ex}");
            }
        }

        /// <summary>
        /// Startup sequence, run on the caller's thread. It does not unmute or restart the monitor,
        /// and it notifies the owner with isStartup true.
        /// </summary>
        private void LaunchAndWait(string resolved, string mpvPath)
        {
            try
            {
                // Disposing the Process only releases its handle after the wait. A null result
                // means the start failed and was already traced.
                using (var mpv = StartMpvProcess(resolved, mpvPath))
                {
                    if (mpv == null) return;

                    Trace.WriteLine($"FmvLauncher: mpv demarre PID={mpv.Id} fichier='{resolved}'");

                    // This runs alongside the exit wait. Because the thread is a background
                    // thread, it cannot keep the application alive.
                    var pollThread = new System.Threading.Thread(() => PollAndForceMpvForeground(mpv)) { IsBackground = true };
                    pollThread.Start();

                    WaitForMpvExit(mpv);
                    Trace.WriteLine($"FmvLauncher: mpv termine (code={mpv.ExitCode}).");
                }

                // IntPtr.Zero exempts no handle, so every window of the game PID except IME/MSCTF
                // classes is targeted.
                CloseGameSecondaryWindows(IntPtr.Zero);
                Trace.WriteLine($"FmvLauncher: closed secondary game windows after startup playback.");

                SetFmvPlaybackState(false);
                NotifyOwner(isStartup: true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvLauncher.LaunchAndWait error: {ex}");
            }
        }

        /// <summary>
        /// Same start-and-wait as LaunchAndWait, but on a background thread so Launch returns at
        /// once. It adds the refocus, ESC, unmute and restart steps after mpv exits.
        /// </summary>
        private void LaunchAsync(string resolved, string mpvPath)
        {
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    using (var mpv = StartMpvProcess(resolved, mpvPath))
                    {
                        if (mpv == null) return;

                        Trace.WriteLine($"FmvLauncher: mpv demarre PID={mpv.Id} fichier='{resolved}'");

                        var pollThread = new System.Threading.Thread(() => PollAndForceMpvForeground(mpv)) { IsBackground = true };
                        pollThread.Start();

                        WaitForMpvExit(mpv);
                        Trace.WriteLine($"FmvLauncher: mpv termine (code={mpv.ExitCode}).");
                    }

                    // A 200 ms pause separates mpv's exit from the window cleanup and refocus
                    // below.
                    Thread.Sleep(200);

                    // Only a MainWindow owner supplies the game handle. Any other owner gives
                    // IntPtr.Zero, which closes every game window and skips the refocus and ESC
                    // block.
                    var knownMainHwnd = (_owner as MainWindow)?.GameWindowHandle ?? IntPtr.Zero;
                    CloseGameSecondaryWindows(knownMainHwnd);
                    Trace.WriteLine($"FmvLauncher: closed secondary game windows after playback.");

                    if (knownMainHwnd != IntPtr.Zero)
                    {
                        // Order matters here: the window is made topmost, then given the
                        // foreground, then 50 ms later sent ESC, so the key arrives at a window
                        // that already has focus.
                        NativeMethods.SetWindowPos(knownMainHwnd, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
                            (uint)(NativeMethods.SetWindowPosFlags.ShowWindow | NativeMethods.SetWindowPosFlags.NoMove | NativeMethods.SetWindowPosFlags.NoSize));
                        ForceWindowForeground(knownMainHwnd);
                        Trace.WriteLine($"FmvLauncher: forced focus to game hWnd={knownMainHwnd} after mpv exit.");
                        Thread.Sleep(50);
                        SendEscapeToWindow(knownMainHwnd);
                    }

                    // Passing false unmutes. The helper tries the owner first, then the local
                    // helper with retries, then a single plain call.
                    if (TryMuteViaOwnerElseLocal(false))
                        Trace.WriteLine($"FmvLauncher: unmuted game PID {_gamePid} after mpv closed.");
                    else
                        Trace.WriteLine($"FmvLauncher: failed to unmute game PID {_gamePid} after mpv closed.");

                    SetFmvPlaybackState(false);
                    // Both owner calls are queued with BeginInvoke, so the UI thread runs the
                    // restore before the monitor restart.
                    NotifyOwner(isStartup: false);
                    RequestOwnerRestart();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"FmvLauncher.LaunchAsync thread error: {ex}");
                }
            });
            // As a background thread it is cut off if the process exits during playback.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Opens the game with suspend/resume access and calls NtSuspendProcess, where status 0
        /// means success. The handle is closed in finally whatever the result, and a PID of zero or
        /// less returns false immediately.
        /// </summary>
        private bool TrySuspendGame()
        {
            if (_gamePid <= 0) return false;
            try
            {
                var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_SUSPEND_RESUME, false, _gamePid);
                if (handle == IntPtr.Zero)
                {
                    Trace.WriteLine($"FmvLauncher.TrySuspendGame: OpenProcess failed for PID {_gamePid}.");
                    return false;
                }
                try
                {
                    int result = NativeMethods.NtSuspendProcess(handle);
                    if (result == 0)
                    {
                        Trace.WriteLine($"FmvLauncher: game PID {_gamePid} suspended.");
                        return true;
                    }
                    Trace.WriteLine($"FmvLauncher.TrySuspendGame: NtSuspendProcess returned {result}.");
                    return false;
                }
                finally
                {
                    NativeMethods.CloseHandle(handle);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvLauncher.TrySuspendGame error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Mirror of TrySuspendGame using NtResumeProcess. The status is only traced, never
        /// returned.
        /// </summary>
        private void TryResumeGame()
        {
            if (_gamePid <= 0) return;
            try
            {
                var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_SUSPEND_RESUME, false, _gamePid);
                if (handle == IntPtr.Zero)
                {
                    Trace.WriteLine($"FmvLauncher.TryResumeGame: OpenProcess failed for PID {_gamePid}.");
                    return;
                }
                try
                {
                    int result = NativeMethods.NtResumeProcess(handle);
                    Trace.WriteLine(result == 0 ? $"FmvLauncher: game PID {_gamePid} resumed."
                                               : $"FmvLauncher.TryResumeGame: NtResumeProcess returned {result}.");
                }
                finally
                {
                    NativeMethods.CloseHandle(handle);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvLauncher.TryResumeGame error: {ex}");
            }
        }

        /// <summary>
        /// Polls HasExited every 200 ms up to 5*60*1000 = 300000 ms. If mpv is still alive it is
        /// killed and given up to 3 s more to exit. A failed Kill (for example, mpv exiting in
        /// between) is only traced.
        /// </summary>
        private static void WaitForMpvExit(Process mpv)
        {
            var sw = Stopwatch.StartNew();
            const int hardTimeoutMs = 5 * 60 * 1000;
            while (!mpv.HasExited && sw.ElapsedMilliseconds < hardTimeoutMs)
                Thread.Sleep(200);

            if (!mpv.HasExited)
            {
                Trace.WriteLine($"FmvLauncher: mpv toujours en vie apres {hardTimeoutMs}ms, kill force.");
                try { mpv.Kill(); }
                catch (Exception ex) { Trace.WriteLine($"FmvLauncher: mpv Kill failed: {ex}"); }
                mpv.WaitForExit(3000);
            }
        }

        /// <summary>
        /// Returns null on any exception, which both callers treat as nothing to play.
        /// </summary>
        private Process StartMpvProcess(string resolved, string mpvPath)
        {
            try
            {
                // Fichier temporaire de config pour bloquer les ctrl seek/volume, mais permettre ESC/q pour sortir.
                var inputConf = WriteMpvInputConf();

                // If the input.conf could not be written, mpv keeps its default key bindings.
                var conf = string.IsNullOrEmpty(inputConf)
                    ? ""
                    : $"--no-input-default-bindings --input-conf=\"{inputConf}\"";

                // Borderless, on-top full screen without an on-screen controller. With --idle=no
                // and --keep-open=no mpv quits at end of file, so process exit marks the end of
                // playback. The file path is quoted so spaces survive.
                var args = $"--idle=no --ontop --fs --no-border --no-osc " +
                           $"--keep-open=no --keep-open-pause=no --no-window-dragging " +
                           $"--cursor-autohide=always --audio-buffer=0.1 --really-quiet " +
                           $"{conf} " +
                           $"\"{resolved}\"";

                return Process.Start(new ProcessStartInfo
                {
                    FileName = mpvPath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = false
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvLauncher.StartMpvProcess failed: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Ecrit un input.conf temporaire dans TEMP : bloque les touches de seek/volume,
        /// laisse ESC/q passer pour sortir normalement de mpv.
        /// </summary>
        private static string WriteMpvInputConf()
        {
            try
            {
                // The same fixed file in TEMP is overwritten on every call. Together with
                // --no-input-default-bindings, only ESC and q do anything, so seek and volume keys
                // are inert.
                var path = Path.Combine(Path.GetTempPath(), "tombraider_mpv_input.conf");
                File.WriteAllText(path,
                    "ESC quit\n" +
                    "q quit\n",
                    Encoding.UTF8);
                return path;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvLauncher.WriteMpvInputConf failed: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Searches for mpv's window for up to MpvHwndPollTimeoutMs and stops early if mpv exits.
        /// It makes the window topmost and foreground, then repeats this once 300 ms later if mpv
        /// is still running. Errors in a single lookup are swallowed so polling continues.
        /// </summary>
        private void PollAndForceMpvForeground(Process mpv)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                IntPtr found = IntPtr.Zero;
                while (sw.ElapsedMilliseconds < MpvHwndPollTimeoutMs)
                {
                    try
                    {
                        if (mpv.HasExited) return;
                        found = FindMainWindowForPid(mpv.Id);
                        if (found != IntPtr.Zero) break;
                    }
                    catch { }
                    Thread.Sleep(MpvHwndPollIntervalMs);
                }

                if (found == IntPtr.Zero)
                {
                    Trace.WriteLine("FmvLauncher: mpv HWND introuvable apres timeout.");
                    return;
                }

                Trace.WriteLine($"FmvLauncher: mpv HWND={found} force topmost.");
                NativeMethods.SetWindowPos(found, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
                    (uint)(NativeMethods.SetWindowPosFlags.ShowWindow | NativeMethods.SetWindowPosFlags.NoMove | NativeMethods.SetWindowPosFlags.NoSize));

                ForceWindowForeground(found);
                Thread.Sleep(300);

                if (!mpv.HasExited)
                {
                    NativeMethods.SetWindowPos(found, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
                        (uint)(NativeMethods.SetWindowPosFlags.ShowWindow | NativeMethods.SetWindowPosFlags.NoMove | NativeMethods.SetWindowPosFlags.NoSize));
                    ForceWindowForeground(found);
                    Trace.WriteLine("FmvLauncher: mpv foreground retry (300ms) applied.");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvLauncher.PollAndForceMpvForeground error: {ex}");
            }
        }

        /// <summary>
        /// Returns the first visible top-level window of pid that is not an IME/MSCTF helper and is
        /// at least 100x60. A full-screen 1920x1080 window qualifies while a 32x32 helper does not.
        /// Returning false from the callback stops EnumWindows, and IntPtr.Zero means none was
        /// found.
        /// </summary>
        private static IntPtr FindMainWindowForPid(int pid)
        {
            IntPtr found = IntPtr.Zero;
            NativeMethods.EnumWindows((hWnd, _) =>
            {
                try
                {
                    if (!NativeMethods.IsWindowVisible(hWnd)) return true;
                    NativeMethods.GetWindowThreadProcessId(hWnd, out uint p);
                    if ((int)p != pid) return true;

                    var sb = new StringBuilder(256);
                    NativeMethods.GetClassName(hWnd, sb, sb.Capacity);
                    var cls = sb.ToString();
                    if (cls.IndexOf("IME", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        cls.IndexOf("MSCTF", StringComparison.OrdinalIgnoreCase) >= 0) return true;

                    if (NativeMethods.GetWindowRect(hWnd, out var r))
                    {
                        int w = r.Right - r.Left, h = r.Bottom - r.Top;
                        if (w >= 100 && h >= 60) { found = hWnd; return false; }
                    }
                }
                catch { }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Only traces the state change.
        /// </summary>
        private static void SetFmvPlaybackState(bool active)
        {
            Trace.WriteLine($"FMV playback state changed: active={active}");
        }

        /// <summary>
        /// A worker thread can call this because BeginInvoke queues onto the UI thread without
        /// blocking. It is skipped when the owner is gone or has no handle, since BeginInvoke needs
        /// one. isStartup selects which MainWindow restore method runs.
        /// </summary>
        private void NotifyOwner(bool isStartup)
        {
            if (_owner == null || _owner.IsDisposed || !_owner.IsHandleCreated) return;
            try
            {
                _owner.BeginInvoke(new MethodInvoker(() =>
                {
                    try
                    {
                        if (_owner is MainWindow main && !main.IsDisposed)
                        {
                            if (isStartup)
                                main.ShowWrapperAfterStartupFmv();
                            else
                                main.RestoreForInGameFmvEnd();
                        }
                    }
                    catch (Exception ex) { Trace.WriteLine($"FmvLauncher.NotifyOwner invoke failed: {ex}"); }
                }));
            }
            catch (Exception ex) { Trace.WriteLine($"FmvLauncher.NotifyOwner scheduling failed: {ex}"); }
        }

        /// <summary>
        /// Queues RestartFmvMonitorSafe on the UI thread under the same owner and handle checks as
        /// NotifyOwner.
        /// </summary>
        private void RequestOwnerRestart()
        {
            if (_owner == null || _owner.IsDisposed || !_owner.IsHandleCreated) return;
            try
            {
                _owner.BeginInvoke(new MethodInvoker(() =>
                {
                    try
                    {
                        if (_owner is MainWindow main && !main.IsDisposed)
                            main.RestartFmvMonitorSafe();
                    }
                    catch (Exception ex) { Trace.WriteLine($"FmvLauncher: owner restart invoke body failed: {ex}"); }
                }));
            }
            catch (Exception ex) { Trace.WriteLine($"FmvLauncher: owner restart scheduling failed: {ex}"); }
        }

        /// <summary>
        /// Three stages, and the first success returns true: the owner's mute hook, then the local
        /// helper with retries, then one plain SetProcessMute. If the owner call throws, it is
        /// traced and the next stage runs.
        /// </summary>
        private bool TryMuteViaOwnerElseLocal(bool mute)
        {
            try
            {
                try
                {
                    if (_owner is MainWindow main && !main.IsDisposed && main.SetPidMuteFromExternal((uint)_gamePid, mute))
                        return true;
                }
                catch (Exception ex) { Trace.WriteLine($"TryMuteViaOwnerElseLocal owner call failed: {ex}"); }

                if (ProcessAudioHelper.TrySetProcessMuteWithRetry((uint)_gamePid, mute))
                    return true;
            }
            catch (Exception ex) { Trace.WriteLine($"TryMuteViaOwnerElseLocal: {ex}"); }

            try { return ProcessAudioHelper.SetProcessMute((uint)_gamePid, mute); }
            catch (Exception ex) { Trace.WriteLine($"TryMuteViaOwnerElseLocal fallback: {ex}"); return false; }
        }

        /// <summary>
        /// Any exception, such as invalid path characters, returns the input unchanged, and
        /// Launch's existence check then rejects it.
        /// </summary>
        public static string MakePathRelativeToStartup(string path, string startupPath)
        {
            try
            {
                if (Path.IsPathRooted(path)) return path;
                return Path.GetFullPath(Path.Combine(startupPath, path));
            }
            catch { return path; }
        }

    

        /// <summary>
        /// Checks the startup folder first, then each ';'-separated PATH entry after trimming. An
        /// empty entry combines to a bare "mpv.exe", which is checked against the current
        /// directory. Entries that throw are skipped, and null means not found.
        /// </summary>
        private static string ResolveMpvPath()
        {
            try
            {
                var local = Path.Combine(Application.StartupPath, MpvExeName);
                if (File.Exists(local)) return local;
                foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                {
                    try { var c = Path.Combine(dir.Trim(), MpvExeName); if (File.Exists(c)) return c; }
                    catch { }
                }
            }
            catch (Exception ex) { Trace.WriteLine($"FmvLauncher.ResolveMpvPath error: {ex}"); }
            return null;
        }

        /// <summary>
        /// Up to three passes, 100 ms apart. Each matching window is posted WM_CLOSE, hidden and
        /// pushed to the bottom. If pass 1 closes two windows and pass 2 finds none, the loop stops
        /// after two passes. Windows that survive WM_CLOSE are still enumerated and counted again,
        /// so in that case all three passes run.
        /// </summary>
        private void CloseGameSecondaryWindows(IntPtr knownMainHwnd)
        {
            if (_gamePid <= 0) return;
            const int MaxPasses = 3;
            for (int pass = 0; pass < MaxPasses; pass++)
            {
                int closedCount = 0;
                try
                {
                    NativeMethods.EnumWindows((hWnd, _) =>
                    {
                        try
                        {
                            NativeMethods.GetWindowThreadProcessId(hWnd, out uint p);
                            if ((int)p != _gamePid) return true;
                            if (knownMainHwnd != IntPtr.Zero && hWnd == knownMainHwnd) return true;

                            var sb = new StringBuilder(256);
                            NativeMethods.GetClassName(hWnd, sb, sb.Capacity);
                            var cls = sb.ToString();
                            if (cls.IndexOf("IME", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                cls.IndexOf("MSCTF", StringComparison.OrdinalIgnoreCase) >= 0) return true;

                            var title = new StringBuilder(256);
                            NativeMethods.GetWindowText(hWnd, title, title.Capacity);
                            Trace.WriteLine($"FmvLauncher: [Pass {pass + 1}] closing secondary window hWnd={hWnd} class='{cls}' title='{title}'");

                            try { NativeMethods.PostMessage(hWnd, NativeMethods.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } catch { }
                            try { NativeMethods.ShowWindow(hWnd, NativeMethods.SW_HIDE); } catch { }
                            try { NativeMethods.SetWindowPos(hWnd, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0,
                                    (uint)(NativeMethods.SetWindowPosFlags.NoMove | NativeMethods.SetWindowPosFlags.NoSize)); } catch { }
                            closedCount++;
                        }
                        catch { }
                        return true;
                    }, IntPtr.Zero);
                }
                catch { }

                // Pass 0 never breaks here, so at least two passes always run.
                if (closedCount == 0 && pass > 0) break;
                if (pass < MaxPasses - 1) Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Attaches this thread's input to the thread owning the current foreground window, which
        /// lets SetForegroundWindow succeed. Attaching is skipped when there is no foreground
        /// thread (id 0) or it is this thread, and detaching happens in finally only if attaching
        /// succeeded.
        /// </summary>
        private static void ForceWindowForeground(IntPtr targetHwnd)
        {
            try
            {
                uint currentThread = NativeMethods.GetCurrentThreadId();
                uint targetThread = NativeMethods.GetWindowThreadProcessId(
                    NativeMethods.GetForegroundWindow(), out _);
                bool attached = false;
                if (targetThread != 0 && targetThread != currentThread)
                    attached = NativeMethods.AttachThreadInput(currentThread, targetThread, true);
                try
                {
                    NativeMethods.BringWindowToTop(targetHwnd);
                    NativeMethods.SetForegroundWindow(targetHwnd);
                }
                finally
                {
                    if (attached)
                        NativeMethods.AttachThreadInput(currentThread, targetThread, false);
                }
            }
            catch (Exception ex) { Trace.WriteLine($"ForceWindowForeground error: {ex}"); }
        }

        /// <summary>
        /// Envoie un appui ESC (WM_KEYDOWN puis WM_KEYUP) a la fenetre du jeu.
        /// </summary>
        private static void SendEscapeToWindow(IntPtr hWnd)
        {
            try
            {
                var vk = new IntPtr(0x1B);
                // PostMessage queues the key asynchronously. The keydown lParam carries a repeat
                // count of 1.
                NativeMethods.PostMessage(hWnd, 0x0100u, vk, new IntPtr(0x00010001));
                Thread.Sleep(16);
                // The keyup lParam also sets the top two bits, which mark previous-key-down and
                // key release. unchecked is needed because 0xC0010001 exceeds int.MaxValue.
                NativeMethods.PostMessage(hWnd, 0x0101u, vk, unchecked(new IntPtr((int)0xC0010001)));
                Trace.WriteLine($"FmvLauncher: sent WM_KEYDOWN+WM_KEYUP ESC to hWnd={hWnd}");
            }
            catch (Exception ex) { Trace.WriteLine($"FmvLauncher.SendEscapeToWindow error: {ex}"); }
        }
    }
}
