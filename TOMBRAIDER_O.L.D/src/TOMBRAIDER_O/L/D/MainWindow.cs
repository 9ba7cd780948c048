/*
 * Wraps a game executable in a borderless, black, full-screen form that starts hidden. On Load it
 * finds the executable. A background task then writes registry values, plays an optional startup
 * movie, starts the game and waits for its largest visible window. It then strips that window's
 * frame, centres it, and starts a file monitor whose movie paths reach an FmvLauncher on the UI
 * thread. Threads share the game Process in jeu, the game window handle, the transparent cursor
 * and per-PID style and mute records. Shutdown, through the game's Exited event or OnFormClosed,
 * closes the black bar, cancels loops, restores styles, unmutes audio and shows the cursor and
 * taskbar again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace TOMBRAIDER_O.L.D
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// Called with a class name and a null title, so only the class must match;
        /// MasquerBarreDesTaches and AfficherBarreDesTaches use it to find the taskbar window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        private static extern nint FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// nCmdShow takes the SW_ constants declared below; it is applied to the game window, to
        /// detected movie windows and to the taskbar.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint hWnd);

        /// <summary>
        /// Fills the rectangle with the window's outer bounds in screen coordinates, so width is
        /// Right - Left and height is Bottom - Top wherever it is used here.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

        /// <summary>
        /// When SWP_NOSIZE and SWP_NOMOVE are both passed, the position and size arguments are
        /// ignored, so the zeros in many calls below only change z-order or frame.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Runs the callback synchronously for each top-level window and stops early if the
        /// callback returns false, so lists filled by the callback are complete when this returns.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

        /// <summary>
        /// The return value is the id of the thread that created the window (used for
        /// AttachThreadInput); the out value is the owning process id (used to match the game PID).
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        /// <summary>
        /// The count passed in is the buffer capacity; a title longer than that is truncated to
        /// fit.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowText", SetLastError = true)]
        private static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// Same truncation rule as GetWindowText, applied to the window class name.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetClassName", SetLastError = true)]
        private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// Used to rename the game window once it has been restyled.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowText", SetLastError = true)]
        private static extern bool SetWindowText(nint hWnd, string? lpString);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern nint GetForegroundWindow();

        /// <summary>
        /// Joins or separates the input state of two threads; each join made in this file is undone
        /// with false after the cursor or focus calls that needed it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        /// <summary>
        /// Part of the activation sequence in TryBringWindowToForeground.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
        private static extern bool BringWindowToTop(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "SetActiveWindow")]
        private static extern nint SetActiveWindow(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        private static extern nint SetFocus(nint hWnd);

        /// <summary>
        /// Returns the native thread id, which is what AttachThreadInput and
        /// GetWindowThreadProcessId work with, not the managed thread id.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        // Style helpers (P/Invoke) - expose both 64/32-bit forms for compatibility
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr", SetLastError = true)]
        private static extern nint GetWindowLongPtr64(nint hWnd, int nIndex);

        /// <summary>
        /// Only 64-bit user32 exports this entry point, so callers go through
        /// SetWindowLongPtrCompat, which checks IntPtr.Size before choosing it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);

        // 32-bit 'GetWindowLong' / 'SetWindowLong' fallback for x86 processes
        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        private static extern int GetWindowLong(nint hWnd, int nIndex);

        /// <summary>
        /// Used directly on movie windows and as the 32-bit path of SetWindowLongPtrCompat; window
        /// styles fit in 32 bits, so the int form carries them fully.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Makes screen metrics and window rectangles report physical pixels, which the centring
        /// and placement arithmetic relies on.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Every enumeration here skips windows this returns false for, so hidden helper windows
        /// are never chosen.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(nint hWnd);

        /// <summary>
        /// Each call moves the system cursor display counter up or down by one and returns the new
        /// count; the cursor is drawn only while the count is zero or more.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowCursor")]
        private static extern int ShowCursor(bool bShow);

        /// <summary>
        /// Receives the transparent icon handle so the cursor shape itself is invisible even when
        /// the display counter allows drawing.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetCursor")]
        private static extern nint SetCursor(nint hCursor);

        /// <summary>
        /// With a zero instance this loads a shared system cursor by numeric id; here it is used
        /// only to label the current cursor in diagnostics.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "LoadCursor", SetLastError = true)]
        private static extern nint LoadCursor(nint hInstance, int lpCursorName);

        /// <summary>
        /// The caller must set cbSize in the struct before the call, as LogCursorState and
        /// LogCursorDiagnostics do.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetCursorInfo", SetLastError = true)]
        private static extern bool GetCursorInfo(ref CURSORINFO pci);

        /// <summary>
        /// Frees icon handles created by Bitmap.GetHicon; the transparent icon is released through
        /// this on removal or failure.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        private static extern bool DestroyIcon(nint hIcon);

        /// <summary>
        /// Replaces the system cursor for one id; RestoreSystemCursors puts back the handles saved
        /// in _savedSystemCursors.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetSystemCursor", SetLastError = true)]
        private static extern bool SetSystemCursor(nint hCursor, uint id);

        [DllImport("user32.dll", EntryPoint = "CopyIcon", SetLastError = true)]
        private static extern nint CopyIcon(nint hIcon);

        /// <summary>
        /// With SPI_SETCURSORS this reloads the system cursor set, and SPIF_SENDCHANGE broadcasts
        /// the change.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, nint pvParam, uint fWinIni);

        /// <summary>
        /// Returns an NTSTATUS value, where 0 means success; TrySuspendProcess passes
        /// Process.Handle and treats any other value as failure.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtSuspendProcess", SetLastError = true)]
        private static extern int NtSuspendProcess(nint processHandle);

        /// <summary>
        /// Counterpart of NtSuspendProcess with the same return convention, used by
        /// TryResumeProcess.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtResumeProcess", SetLastError = true)]
        private static extern int NtResumeProcess(nint processHandle);

        // Constants used locally
        private static readonly nint HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Both are special values for the hWndInsertAfter argument of SetWindowPos rather than
        /// real window handles.
        /// </summary>
        private static readonly nint HWND_NOTTOPMOST = new IntPtr(-2);

        // Public accessor used by other code that might look for a public GameWindowHandle property.
        public nint GameWindowHandle => gameWindowHandle;

        // Instance fields
        private readonly CancellationTokenSource _cts = new CancellationTokenSource(); // shutdown / watcher token
        /// <summary>
        /// The game process; null until MainWindow_Load builds it, and read from background tasks
        /// to get the game PID and check HasExited.
        /// </summary>
        private Process? jeu;
        /// <summary>
        /// Zero until the game window is found; read without locking by the cursor enforcer, the
        /// window watcher and RestoreForInGameFmvEnd.
        /// </summary>
        private nint gameWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Created after the game window is set up; RestartFmvMonitorSafe may restart it or replace
        /// it.
        /// </summary>
        private FmvFileMonitor? _fmvMonitor;
        /// <summary>
        /// Holds the launcher bound to the running game's PID; HandleDetectedFmvPath passes each
        /// detected movie to it.
        /// </summary>
        private FmvLauncher? _fmvLauncher;
        /// <summary>
        /// At most one black bar form exists at a time; ShowBlackBar creates it and CloseBlackBar
        /// closes it and clears this field.
        /// </summary>
        private BlackBarForm? _blackBar;

        // Stocke le style original de la fenêtre du jeu (key = PID du process du jeu)
        private readonly ConcurrentDictionary<uint, IntPtr> _originalStyleByPid = new ConcurrentDictionary<uint, IntPtr>();
        /// <summary>
        /// Decorated style kept per PID for restoring, written only when the saved original style
        /// has WS_POPUP set or lacks any WS_OVERLAPPEDWINDOW bit.
        /// </summary>
        private readonly ConcurrentDictionary<uint, IntPtr> _fallbackStyleByPid = new ConcurrentDictionary<uint, IntPtr>();
        /// <summary>
        /// Native icon handle behind _transparentCursor; zero means no transparent cursor exists,
        /// and several loops wait or recreate it on that signal.
        /// </summary>
        private nint _transparentIconHandle = IntPtr.Zero;

        /// <summary>
        /// Per-thread title buffer so enumeration callbacks on different threads never share one
        /// StringBuilder.
        /// </summary>
        [ThreadStatic] private static StringBuilder? _titleBuffer;
        /// <summary>
        /// Per-thread class-name buffer, kept apart from the title buffer so a title and a class
        /// can be read one after the other in one callback.
        /// </summary>
        [ThreadStatic] private static StringBuilder? _classBuffer;

        /// <summary>
        /// Managed cursor built from _transparentIconHandle; both are set together and cleared
        /// together by RemoveTransparentCursor.
        /// </summary>
        private Cursor? _transparentCursor;
        /// <summary>
        /// Non-null only while the cursor enforcer loop runs; StartCursorEnforcer refuses to start
        /// a second loop while it is set.
        /// </summary>
        private CancellationTokenSource? _cursorEnforcerCts;
        /// <summary>
        /// Sleep between enforcer passes, about eight passes per second.
        /// </summary>
        private readonly TimeSpan _cursorEnforcerInterval = TimeSpan.FromMilliseconds(120.0);

        /// <summary>
        /// Maps a system cursor id to the handle to put back; consumed and cleared by
        /// RestoreSystemCursors.
        /// </summary>
        private readonly Dictionary<uint, nint> _savedSystemCursors = new Dictionary<uint, nint>();
        /// <summary>
        /// RestoreSystemCursors does nothing while this is false, and resets it to false after
        /// restoring.
        /// </summary>
        private bool _systemCursorsOverridden = false;

        private const bool DEFAULT_ENABLE_NATIVE_FMV_HANDLING = false;
        /// <summary>
        /// Gates SurveillerToutesLesFenetres; when false the game start never launches the native
        /// window watcher.
        /// </summary>
        private readonly bool _enableNativeFmvHandling = DEFAULT_ENABLE_NATIVE_FMV_HANDLING;

        /// <summary>
        /// 0 when no monitor restart is running, 1 while one is; changed only through Interlocked.
        /// </summary>
        private int _restartGuard;
        /// <summary>
        /// UTC tick count of the last accepted restart, read and written through Interlocked so the
        /// 64-bit value is never torn.
        /// </summary>
        private long _lastRestartTicks;
        /// <summary>
        /// Restart requests closer together than this are dropped; one second equals 10,000,000
        /// ticks.
        /// </summary>
        private readonly TimeSpan _restartThrottle = TimeSpan.FromSeconds(1.0);

        /// <summary>
        /// Index for GetWindowLong and SetWindowLong that selects the window style word.
        /// </summary>
        private const int GWL_STYLE = -16;
        /// <summary>
        /// The bit is the sign bit of a 32-bit int, so unchecked is needed to store it as a
        /// negative int constant.
        /// </summary>
        private const int WS_POPUP = unchecked((int)0x80000000);
        /// <summary>
        /// Set of PIDs this form has muted; the byte value is unused, only the key matters.
        /// </summary>
        private readonly ConcurrentDictionary<uint, byte> _mutedPids = new ConcurrentDictionary<uint, byte>();
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOZORDER = 0x0004;

        /// <summary>
        /// Combination of decoration bits; the code clears it to remove a frame and tests it to
        /// decide whether a saved style counts as decorated.
        /// </summary>
        private const int WS_OVERLAPPEDWINDOW = 0x00CF0000;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        private const uint SWP_FRAMECHANGED = 0x0020;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        /// <summary>
        /// System cursor id passed to LoadCursor in diagnostics.
        /// </summary>
        private const int IDC_ARROW = 32512;
        /// <summary>
        /// Bit in CURSORINFO.flags that is set when the cursor is currently shown.
        /// </summary>
        private const uint CURSOR_SHOWING = 0x00000001;

        private const uint SPI_SETCURSORS = 0x0057; // user32
        private const uint SPIF_SENDCHANGE = 0x0002;

        /// <summary>
        /// Sets up a form that starts invisible and off the taskbar; the game itself is started
        /// from MainWindow_Load, not here.
        /// </summary>
        public MainWindow()
        {
            try
            {
                // Runs before this form's handle exists, so every window the process creates
                // afterwards already uses physical pixels.
                SetProcessDPIAware();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"SetProcessDPIAware failed: {ex}");
            }

            InitializeComponent();

            // Zero opacity keeps the maximized black form invisible until
            // ShowWrapperAfterStartupFmv sets it to 1.
            Opacity = 0.0;
            ShowInTaskbar = false;
            TopMost = false;
            Trace.WriteLine("MainWindow: initialized (black background, opacity=0, hidden from taskbar).");

            // The same unmute runs from four exit or crash hooks, so muted processes get their
            // sound back however this process ends; each hook logs and swallows its own failure.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try
                {
                    ProcessAudioHelper.UnmuteAll();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"ProcessExit Unmute failed: {ex}");
                }
            };

            // Raised when the WinForms message loop exits, which can come before process exit.
            Application.ApplicationExit += (s, e) =>
            {
                try
                {
                    ProcessAudioHelper.UnmuteAll();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"ApplicationExit Unmute failed: {ex}");
                }
            };

            // Runs on crash paths outside the UI thread, before the process is torn down.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try
                {
                    ProcessAudioHelper.UnmuteAll();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"UnhandledException Unmute failed: {ex}");
                }
            };

            // Covers exceptions thrown on the UI thread that WinForms routes to this event.
            Application.ThreadException += (s, e) =>
            {
                try
                {
                    ProcessAudioHelper.UnmuteAll();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"ThreadException Unmute failed: {ex}");
                }
            };

            // Borderless plus maximized makes the form cover the whole screen once it becomes
            // opaque.
            Text = "Tomb Raider - OLD";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = System.Drawing.Color.Black;

            // MainWindow_Load starts the game; it is raised from base.OnLoad inside the OnLoad
            // override below.
            Load += MainWindow_Load;

            Shown += MainWindow_Shown;
        }

        /// <summary>
        /// Called from the background start task, both when the startup movie ends and when it is
        /// missing. SafeInvoke blocks that task until the form is opaque, shown and painted, and
        /// only then does the game start.
        /// </summary>
        public void ShowWrapperAfterStartupFmv()
        {
            try
            {
                Trace.WriteLine("MainWindow: showing black background overlay (opacity=1).");

                SafeInvoke(() =>
                {
                    try
                    {
                        // The form may have closed while the background task was still running; in
                        // that case nothing is shown.
                        if (IsDisposed || !IsHandleCreated) return;

                        // The taskbar is hidden before the form turns opaque, so the black cover
                        // never shows with the taskbar over it.
                        try { MasquerBarreDesTaches(); } catch (Exception ex) { Trace.WriteLine($"MasquerBarreDesTaches failed at restore: {ex}"); }

                        // Each property is set in its own try so that one failure does not stop
                        // the rest of the sequence.
                        try { ShowInTaskbar = true; } catch { }
                        try { Opacity = 1.0; } catch { }

                        // Makes the transparent cursor now if none exists; it does nothing if one
                        // is already there.
                        try { CreateAndApplyTransparentCursor(); } catch { }

                        try { Show(); } catch { }

                        // Refresh and Update paint the black background at once, before the
                        // blocking Invoke returns to the caller.
                        try { Refresh(); Update(); } catch { }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"ShowWrapperAfterStartupFmv (SafeInvoke) failed: {ex}");
                    }
                });

                // Show and Refresh have already run in the Invoke above, and SetWrapperTopMost
                // posts to the UI thread, so the order is kept without a delay.
                SetWrapperTopMost(true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"ShowWrapperAfterStartupFmv outer failed: {ex}");
            }
        }

        /// <summary>
        /// Posts the delegate to the UI thread without waiting. Nothing is posted when the handle
        /// does not exist yet or the form is disposed, and the posted wrapper checks IsDisposed
        /// again because the form can be disposed between posting and running.
        /// </summary>
        private void SafeBeginInvoke(MethodInvoker d)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                try { BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) d(); })); } catch (Exception ex) { Trace.WriteLine($"SafeBeginInvoke: {ex}"); }
            }
        }

        /// <summary>
        /// Runs the delegate on the UI thread and blocks the caller until it returns; called on the
        /// UI thread itself, it runs directly. Exceptions thrown by the delegate come back through
        /// Invoke and are only logged.
        /// </summary>
        private void SafeInvoke(MethodInvoker d)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                try { Invoke(d); } catch (Exception ex) { Trace.WriteLine($"SafeInvoke: {ex}"); }
            }
        }

        private void MainWindow_Shown(object? sender, EventArgs e)
        {
            // Intentionally no-op.
        }

        /// <summary>
        /// base.OnLoad raises Load, so MainWindow_Load has already queued the game start before the
        /// mouse is centred and the cursor replaced.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            CenterMouseOnPrimaryScreen();
            CreateAndApplyTransparentCursor();
        }

        /// <summary>
        /// Moves the mouse to the centre of the primary screen, then posts a Cursor.Show so the
        /// pointer is visible again after any hide.
        /// </summary>
        private void CenterMouseOnPrimaryScreen()
        {
            try
            {
                var primary = Screen.PrimaryScreen;
                // PrimaryScreen can be null on a system with no display attached, in which case
                // nothing is moved.
                if (primary == null) return;
                var bounds = primary.Bounds;
                // Integer halves of the bounds; for a 1920x1080 primary screen at the origin this
                // gives (960, 540).
                int centerX = bounds.Left + bounds.Width / 2;
                int centerY = bounds.Top + bounds.Height / 2;
                try
                {
                    Cursor.Position = new System.Drawing.Point(centerX, centerY);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"CenterMouseOnPrimaryScreen set position failed: {ex}");
                }
                Trace.WriteLine($"MainWindow: cursor centered to ({centerX},{centerY}).");

                // Posted rather than run inline so it happens after the current Load handling has
                // finished.
                SafeBeginInvoke(() =>
                {
                    try
                    {
                        Cursor.Show();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"Cursor.Show failed: {ex}");
                    }
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"CenterMouseOnPrimaryScreen failed: {ex}");
            }
        }

        /// <summary>
        /// Runs the full teardown in a fixed order. The black bar and transparent cursor are
        /// removed first, then background loops are cancelled, then game window styles and audio
        /// are restored. Last come the cursor display counter and the taskbar, followed by the base
        /// class handler.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Trace.WriteLine($"MainWindow: closing (reason={e.CloseReason}).");
            // Closed before anything else so the bar no longer covers the screen while the rest of
            // the teardown runs.
            try { CloseBlackBar(); } catch (Exception ex) { Trace.WriteLine($"OnFormClosed.CloseBlackBar: {ex}"); }
            try
            {
                // Puts every open form back on the default cursor and frees the transparent icon
                // handle.
                RemoveTransparentCursor();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"RemoveTransparentCursor: {ex}");
            }

            // Cancelling the shared token stops the startup task, and the window watcher if it is
            // running.
            try { _cts.Cancel(); } catch (Exception ex) { Trace.WriteLine($"OnFormClosed.Cancel: {ex}"); }
            try { _cts.Dispose(); } catch (Exception ex) { Trace.WriteLine($"OnFormClosed.DisposeCTS: {ex}"); }

            try
            {
                // Must run while the game may still be alive: it looks up the game's current
                // window by PID before writing back its style.
                RestoreAllSavedStyles();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"OnFormClosed: RestoreAllSavedStyles failed: {ex}");
            }

            // RestoreAllSavedStyles already clears both dictionaries on success; these calls also
            // clear them when it failed partway.
            try { _originalStyleByPid.Clear(); } catch (Exception ex) { Trace.WriteLine($"OnFormClosed: _originalStyleByPid.Clear failed: {ex}"); }
            try { _fallbackStyleByPid.Clear(); } catch (Exception ex) { Trace.WriteLine($"OnFormClosed: _fallbackStyleByPid.Clear failed: {ex}"); }
            // Not wrapped in try, unlike the neighbouring steps, so an exception here skips the
            // remaining steps.
            ProcessAudioHelper.UnmuteAll();

            // Stopping the enforcer also calls ShowCursor(true) six times so the system cursor
            // becomes visible again.
            try { StopCursorEnforcer(); } catch (Exception ex) { Trace.WriteLine($"OnFormClosed.StopCursorEnforcer: {ex}"); }
            // Shows the taskbar that MasquerBarreDesTaches hid.
            AfficherBarreDesTaches();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Finds the game executable, builds the Process with an exit handler, and hands the rest
        /// of the start to a background task so Load returns at once.
        /// </summary>
        private void MainWindow_Load(object? sender, EventArgs e)
        {
            // Mono raises Load again when ShowInTaskbar recreates the handle: the game starts once.
            if (jeu != null) return;
            // Look for TOMB4.exe in the application StartupPath
            string exePath;
            try
            {
                // GetFullPath normalises the combined path; if that throws, the raw combined path
                // is used instead.
                exePath = Path.GetFullPath(Path.Combine(Application.StartupPath, "TOMB4.exe"));
            }
            catch
            {
                exePath = Path.Combine(Application.StartupPath, "TOMB4.exe");
            }

            if (!File.Exists(exePath))
            {
                // As a fallback, search the subdirectories of the application folder for TOMB4.exe.
                try
                {
                    // Searches all subfolders and takes the first match; which file comes first
                    // depends on enumeration order, and FirstOrDefault gives null when nothing
                    // matches.
                    var found = Directory.EnumerateFiles(Application.StartupPath, "TOMB4.exe", SearchOption.AllDirectories).FirstOrDefault();
                    if (!string.IsNullOrEmpty(found)) exePath = found;
                }
                catch
                {
                    // ignore errors in search
                }
            }

            if (!File.Exists(exePath))
            {
                // The error box and Close are posted, so they run after Load has returned.
                SafeBeginInvoke(() =>
                {
                    MessageBox.Show("Exécutable du jeu introuvable : 'TOMB4.exe'\nVérifiez que le fichier existe dans le dossier de l'application (Engine) ou que OneDrive a synchronisé les fichiers.",
                                    "Jeu introuvable",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    Close();
                });
                return;
            }
            Trace.WriteLine($"MainWindow_Load: game executable found at '{exePath}'.");
            // Determine working directory robustly: use the folder that actually contains the executable.
            var workingDir = Path.GetDirectoryName(exePath) ?? Application.StartupPath;
            // EnableRaisingEvents is required for Exited to be raised; without it the wrapper
            // would not close when the game ends.
            jeu = new Process
            {
                EnableRaisingEvents = true,
                StartInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = workingDir,
                    UseShellExecute = false // required for hide & WaitForInputIdle typical usage
                }
            };

            // Exited is raised on a thread-pool thread, so the whole cleanup is posted to the UI
            // thread.
            jeu.Exited += (s, args) =>
            {
                SafeBeginInvoke(() =>
                {
                    try
                    {
                        // Reading Id after the process has gone can throw, so the catch logs the
                        // same message without a PID.
                        Trace.WriteLine($"MainWindow: game process exited (PID={jeu?.Id}).");
                    }
                    catch
                    {
                        Trace.WriteLine("MainWindow: game process exited.");
                    }

                    try { CloseBlackBar(); } catch (Exception ex) { Trace.WriteLine($"Exited.CloseBlackBar: {ex}"); }

                    // Cancels the shared token, which ends the startup task and the window
                    // watcher.
                    try { _cts.Cancel(); } catch (Exception ex) { Trace.WriteLine($"Exited.Cancel: {ex}"); }

                    try { StopCursorEnforcer(); } catch (Exception ex) { Trace.WriteLine($"Exited StopCursorEnforcer: {ex}"); }

                    // Restores system cursors only if they were overridden; otherwise it returns
                    // at once.
                    try { RestoreSystemCursors(); } catch (Exception ex) { Trace.WriteLine($"Exited RestoreSystemCursors: {ex}"); }

                    // Balances the earlier Cursor.Hide-style state so the pointer is visible while
                    // the form closes.
                    Cursor.Show();

                    // Closing the form leads to OnFormClosed, which repeats the cleanup steps;
                    // each of them tolerates being called a second time.
                    Close();
                });
            };

            // Runs the whole game start on the thread pool. The token is also passed to Task.Run,
            // so if shutdown has already cancelled it, the task never starts.
            _ = Task.Run(() => StartGameAndMonitorAsync(jeu, _cts.Token), _cts.Token);
        }

        /// <summary>
        /// Drives the whole start sequence off the UI thread. It writes the registry values, plays
        /// the startup movie, starts the game and waits up to 35 s for its window, then restyles
        /// and places that window. It finishes by creating the launcher and starting the file
        /// monitor. Each stage logs and carries on, except a failed start or a window that never
        /// appears, which show a message and close the form.
        /// </summary>
        private async Task StartGameAndMonitorAsync(Process jeuProc, CancellationToken token)
        {
            try
            {
                // Small delay to let UI settle
                await Task.Delay(100, token).ConfigureAwait(false);

                // Set registry keys required by the game
                try
                {
                    // CreateSubKey opens the key if it exists or creates it, writable either way;
                    // the values are written before the game is started so the game reads them on
                    // launch.
                    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Core Design\Tomb Raider Level Editor\System"))
                    {
                        key?.SetValue("Filter", 0, RegistryValueKind.DWord);
                        key?.SetValue("Window", 1, RegistryValueKind.DWord);
                    }

                    using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Core Design\Tomb Raider Level Editor\Game"))
                    {
                        // Written as DWORD 0x2E, which is 46, as the trace line records.
                        key?.SetValue("Key4", 0x2E, RegistryValueKind.DWord);
                    }

                    Trace.WriteLine("MainWindow: registry keys updated (Filter=0, Window=1, Key4=46).");
                }
                catch (Exception regEx)
                {
                    // show to UI thread since user interaction required
                    SafeBeginInvoke(() =>
                    {
                        // Registry failure is reported to the user but does not stop the start.
                        MessageBox.Show("Erreur registre : " + regEx.Message);
                    });
                    Trace.WriteLine($"Registry update failed: {regEx}");
                }

                // The startup FMV is played completely BEFORE launching the game, only when the file exists.
                try
                {
                    // The resolved path is checked with File.Exists; if resolving throws, the
                    // catch below skips both ShowWrapperAfterStartupFmv calls and the start goes
                    // on.
                    string startupFmv = FmvLauncher.MakePathRelativeToStartup(@".\FMVs\startup.avi", Application.StartupPath);
                    if (!string.IsNullOrEmpty(startupFmv) && File.Exists(startupFmv))
                    {
                        Trace.WriteLine($"MainWindow: playing mandatory startup FMV '.\\FMVs\\startup.avi' -> '{startupFmv}'");

                        // Ensure wrapper remains hidden / topmost false before blocking playback
                        SafeInvoke(() =>
                        {
                            try
                            {
                                SetWrapperTopMost(false);
                                if (!IsDisposed && IsHandleCreated) { Hide(); }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine($"MainWindow: pre-playback hide failed: {ex}");
                            }
                        });

                        // Launcher without a game PID (the game is not running yet)
                        var startupLauncher = new FmvLauncher(this, 0);

                        try
                        {
                            // The true argument is used only for this startup playback; in-game
                            // detections in HandleDetectedFmvPath pass false.
                            startupLauncher.Launch(@".\FMVs\startup.avi", true);
                            Trace.WriteLine("MainWindow: startup FMV finished (pre-game).");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"MainWindow: startup FMV launch failed: {ex}");
                        }
                        finally
                        {
                            // Ensure wrapper is displayed again (background) after the startup FMV ends
                            ShowWrapperAfterStartupFmv();
                        }
                    }
                    else
                    {
                        Trace.WriteLine($"MainWindow: startup FMV not found at '{startupFmv}' - skipping mandatory playback.");
                        // If file missing, also ensure wrapper visible
                        ShowWrapperAfterStartupFmv();
                    }
                }
                catch (Exception fmvEx)
                {
                    Trace.WriteLine($"MainWindow: startup FMV handling error: {fmvEx}");
                    // continue with game start even if FMV handling failed
                }

                // Start the game process
                try
                {
                    // Posted without waiting, so the game may start before the cursor is swapped;
                    // the call is a no-op when a transparent cursor already exists.
                    SafeBeginInvoke(() =>
                    {
                        try
                        {
                            CreateAndApplyTransparentCursor();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"CreateAndApplyTransparentCursor failed: {ex}");
                        }
                    });

                    // Start throws if the file cannot be launched, which leads to the catch that
                    // reports the error and closes the form.
                    jeuProc.Start();
                    Trace.WriteLine($"MainWindow: game process started (PID={jeuProc.Id}).");

                    // Wait for the game to finish its input initialization
                    try
                    {
                        // Without a timeout this waits until the game's message loop is idle. It
                        // throws for a process without a graphical interface, which is only
                        // logged, and window detection still follows.
                        jeuProc.WaitForInputIdle();
                    }
                    catch (Exception waitEx)
                    {
                        Trace.WriteLine($"WaitForInputIdle failed: {waitEx}");
                    }
                }
                catch (Exception startEx)
                {
                    Trace.WriteLine($"Start jeu: {startEx}");
                    // The message and Close are posted because this method runs off the UI thread.
                    SafeBeginInvoke(() =>
                    {
                        MessageBox.Show("Impossible de démarrer le jeu : " + startEx.Message);
                        Close();
                    });
                    return;
                }

                // Try to find the main window of the game with retry and liveness checks.
                IntPtr handle = IntPtr.Zero;
                // Declared outside the try so the finally block can close it on every path,
                // including the early return for an exited game.
                LoadingForm? loadingForm = null;
                
                try
                {
                    // Show loading screen while detecting game window
                    SafeInvoke(() =>
                    {
                        // Created inside a blocking SafeInvoke so it belongs to the UI thread and
                        // is shown before the wait starts; it stays null if the form's handle is
                        // already gone.
                        loadingForm = new LoadingForm();
                        loadingForm.Show();
                    });

                    // First attempt: wait up to 20s for the game window to appear
                    handle = AttendreFenetreDuJeu(jeuProc, timeoutMs: 20000);

                    // A zero handle means either the game exited or 20 s passed without a
                    // qualifying window; the branch below tells these apart.
                    if (handle == IntPtr.Zero)
                    {
                        // Check if process has exited before attempting second retry
                        bool stillRunning = false;
                        // If HasExited throws, stillRunning stays false and the game is treated as
                        // exited.
                        try { stillRunning = !jeuProc.HasExited; } catch { }

                        if (!stillRunning)
                        {
                            Trace.WriteLine("MainWindow: première tentative échouée - le processus du jeu s'est terminé.");
                            SafeBeginInvoke(() =>
                            {
                                int exitCode = -1;
                                // ExitCode throws when it cannot be read, so -1 is shown in that
                                // case.
                                try { exitCode = jeuProc.ExitCode; } catch { }

                                MessageBox.Show(
                                    $"Le jeu s'est terminé immédiatement après le lancement (code de sortie: {exitCode}).\n\nVérifiez les logs du jeu pour plus d'informations.",
                                    "Erreur au lancement du jeu",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                                Close();
                            });
                            return;
                        }

                        Trace.WriteLine("MainWindow: première tentative échouée, lancement deuxième tentative.");
                        if (loadingForm != null && !loadingForm.IsDisposed)
                        {
                            // Switches the loading form's display for the second wait.
                            loadingForm.SetRetryMode();
                        }

                        // Second attempt: wait additional 15s (total 35s max)
                        handle = AttendreFenetreDuJeu(jeuProc, timeoutMs: 15000);
                    }
                }
                finally
                {
                    // Close loading screen
                    if (loadingForm != null && !loadingForm.IsDisposed)
                    {
                        // Blocking close, so the loading form is gone before the game window is
                        // moved and raised.
                        SafeInvoke(() =>
                        {
                            try
                            {
                                loadingForm.Close();
                                loadingForm.Dispose();
                            }
                            catch
                            {
                                // ignore
                            }
                        });
                    }
                }

                // Still zero after both waits; the message built below tells an exited game apart
                // from a running one with no window.
                if (handle == IntPtr.Zero)
                {
                    SafeBeginInvoke(() =>
                    {
                        // Provide diagnostic information
                        bool stillRunning = false;
                        int exitCode = -1;
                        try
                        {
                            // ExitCode is read only when the process has exited; otherwise it
                            // stays -1.
                            stillRunning = !jeuProc.HasExited;
                            if (!stillRunning) exitCode = jeuProc.ExitCode;
                        }
                        catch { }

                        // Picks the exited-process message when the game ended or its state could
                        // not be read, and the no-window message when it is still running.
                        string diagnostics = !stillRunning
                            ? $"Le processus du jeu s'est terminé prématurément (code de sortie: {exitCode}).\n\nConsultez les logs du jeu pour identifier la cause."
                            : "La fenêtre du jeu n'a pas été détectée après deux tentatives.\n\nLe jeu semble toujours actif mais aucune fenêtre n'a été trouvée.";

                        MessageBox.Show(diagnostics,
                                        "Erreur de détection",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                        Close();
                    });
                    return;
                }

                // Save game window handle for potential later restoration
                gameWindowHandle = handle;

                // Afficher la barre noire
                ShowBlackBar(jeuProc.Id, handle);

                // Start enforcing transparent cursor while game runs
                try
                {
                    // The enforcer loop needs the game PID to check that gameWindowHandle still
                    // belongs to the game before hiding the cursor over it.
                    StartCursorEnforcer(jeuProc.Id);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"StartCursorEnforcer failed: {ex}");
                }

                // Make changes to window style: force borderless popup and remove title/menu
                try
                {
                    // Save original style for restoration (keyed by PID)
                    SaveOriginalStyleForPid((uint)jeuProc.Id, handle);

                    // Read current style via platform-safe compat helper
                    IntPtr oldPtr = GetWindowLongPtrCompat(handle, GWL_STYLE);

                    // Convert IntPtr to a platform-appropriate uint representation for bitwise ops
                    uint oldStyleUInt = IntPtr.Size == 8 ? (uint)oldPtr.ToInt64() : (uint)oldPtr.ToInt32();

                    // Remove common decorations and ensure popup borderless
                    uint newStyleUInt = (oldStyleUInt & ~(uint)(WS_OVERLAPPEDWINDOW | 0x00C00000 | 0x00080000 | 0x00040000)) | unchecked((uint)WS_POPUP);

                    // Convert back to IntPtr (handle both 32/64-bit environments)
                    IntPtr newPtr = MakePlatformIntPtrFromUInt(newStyleUInt);

                    // Apply new style through platform-safe compat helper
                    SetWindowLongPtrCompat(handle, GWL_STYLE, newPtr);
                    // The mask removes all WS_OVERLAPPEDWINDOW bits; the three extra constants lie
                    // inside it, so 0x00CF0000 is what gets cleared. For example 0x16CF0000
                    // becomes 0x16000000, and adding WS_POPUP gives 0x96000000.
                    Trace.WriteLine($"MainWindow: game window style set to borderless popup (0x{newStyleUInt:X8}).");

                    // Force the frame to apply new style, keep size/pos
                    SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED | SWP_NOZORDER);

                    // SW_SHOWNORMAL restores a minimized or maximized window to normal size so its
                    // rectangle can be measured for centring.
                    ShowWindow(handle, SW_SHOWNORMAL);
                    // This thread is a pool thread, so the short pause gives the game time to
                    // apply the restore without stalling the UI.
                    Thread.Sleep(80);

                    // Center the window
                    CentrerFenetre(handle);
                    // Shows the window again at its centred position.
                    ShowWindow(handle, SW_SHOW);

                    // The cursor is reapplied now that the game window is shown; the call does
                    // nothing when a transparent cursor already exists.
                    SafeBeginInvoke(() =>
                    {
                        try
                        {
                            CreateAndApplyTransparentCursor();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"Post-ShowWindow cursor handling failed: {ex}");
                        }
                    });

                    // Ensure game window is visible and foreground
                    SafeBeginInvoke(() =>
                    {
                        try
                        {
                            // The wrapper is lowered first, and the game is then raised to topmost
                            // and activated, so the game ends up above the black cover.
                            SetWrapperTopMost(false);
                            // The game stays topmost for about 120 ms and is then returned to
                            // normal z-order by the delayed task below.
                            SetWindowPos(handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
                            TryBringWindowToForeground(handle);

                            CreateAndApplyTransparentCursor();

                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    // Delay on the pool, then the NOTTOPMOST change is posted back
                                    // to the UI thread.
                                    await Task.Delay(120).ConfigureAwait(false);
                                    SafeBeginInvoke(() =>
                                    {
                                        try
                                        {
                                            // Leaving the game topmost would keep it above every
                                            // other window, so it goes back to normal z-order
                                            // after the short hold.
                                            SetWindowPos(handle, HWND_NOTTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
                                            CreateAndApplyTransparentCursor();
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine($"Restore game NOTTOPMOST failed: {ex}");
                                        }
                                    });
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine($"Inner delay failed: {ex}");
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"Immediate bring failed: {ex}");
                        }
                    });

                    // Optionally set a friendly title
                    SetWindowText(handle, "TOMB RAIDER - O.L.D");
                    // Window text is set on the game's own window from this process; a failure
                    // here is not checked.
                    Trace.WriteLine("MainWindow: game window title set to 'TOMB RAIDER - O.L.D'.");

                    // Native window surveillance for FMV / Video windows is opt-in
                    if (_enableNativeFmvHandling)
                    {
                        // Starts the native polling watcher only when _enableNativeFmvHandling is
                        // set.
                        SurveillerToutesLesFenetres();
                    }
                }
                catch (Exception exWin)
                {
                    Trace.WriteLine($"Config fenêtre jeu: {exWin}");
                }

                // HandleDetectedFmvPath needs this launcher; until it is set, detected movies are
                // ignored by that method.
                _fmvLauncher = new FmvLauncher(this, jeuProc.Id);
                Trace.WriteLine($"MainWindow: FmvLauncher created for game PID {jeuProc.Id}.");

                // Start file monitoring for FMVs (ETW via FmvFileMonitor)
                _fmvMonitor = new FmvFileMonitor();

                try
                {
                    // The callback arrives off the UI thread, so each path is posted to the UI
                    // thread and dropped once the form is gone.
                    _fmvMonitor.Start(jeuProc.Id, (path) =>
                    {
                        // ETW callback -> launch on UI thread
                        Trace.WriteLine($"[ETW] FMV détecté : {path}");

                        SafeBeginInvoke(() =>
                        {
                            try
                            {
                                if (!IsDisposed && IsHandleCreated)
                                    HandleDetectedFmvPath(path);
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine($"FMV launch safe invoke failed: {ex}");
                            }
                        });
                    }, Application.StartupPath);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"Impossible de démarrer FmvFileMonitor: {ex}");
                }
            }
            catch (OperationCanceledException)
            {
                // Raised by the first Task.Delay when shutdown cancels the token before the game
                // has started.
                Trace.WriteLine("StartGameAndMonitorAsync cancelled");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"StartGameAndMonitorAsync exception: {ex}");
            }
        }

        /// <summary>
        /// Posts creation of the black bar for the game window and PID; a bar that is still open is
        /// kept instead of creating a second one.
        /// </summary>
        private void ShowBlackBar(int gamePid, IntPtr gameHwnd)
        {
            SafeBeginInvoke(() =>
            {
                try
                {
                    if (_blackBar != null && !_blackBar.IsDisposed) return;
                    // The game window and PID tell the bar which window and process it belongs to;
                    // 30 is passed as is.
                    _blackBar = new BlackBarForm(30, gameHwnd, gamePid);
                    _blackBar.Show();
                    Trace.WriteLine("MainWindow: barre noire affichee.");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"ShowBlackBar failed: {ex}");
                }
            });
        }

        /// <summary>
        /// Can be called from any thread. If the bar's own thread differs, the same method is
        /// posted to the bar and runs again there; the field is cleared only on that thread.
        /// </summary>
        private void CloseBlackBar()
        {
            try
            {
                if (_blackBar == null || _blackBar.IsDisposed) return;
                if (_blackBar.InvokeRequired)
                {
                    _blackBar.BeginInvoke(new MethodInvoker(() => CloseBlackBar()));
                }
                else
                {
                    _blackBar.CloseBar();
                    _blackBar = null;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"CloseBlackBar failed: {ex}");
            }
        }

        /// <summary>
        /// Enable or disable wrapper TopMost.
        /// </summary>
        private void SetWrapperTopMost(bool enable)
        {
            // Posted so the property and the native z-order change both run on the UI thread, in
            // the order requested by callers.
            SafeBeginInvoke(() =>
            {
                try
                {
                    // C# property setter and SetWindowPos both on UI thread
                    TopMost = enable;
                    // Setting TopMost alone may not reorder a window that is already shown, so
                    // SetWindowPos applies the z-order at once. SWP_SHOWWINDOW also makes the form
                    // visible when it is raised; lowering leaves a hidden form hidden.
                    SetWindowPos(Handle, enable ? HWND_TOPMOST : HWND_NOTTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | (enable ? SWP_SHOWWINDOW : 0));
                    Trace.WriteLine($"MainWindow: wrapper TopMost={enable}.");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"SetWrapperTopMost failed: {ex}");
                }
            });
        }

        /// <summary>
        /// Dump debug information about a window handle (title, class, style, geometry, process modules).
        /// This call is intentionally tolerant: wrapped in try/catch and uses Trace.WriteLine only.
        /// </summary>
        private void DumpWindowInfo(IntPtr hWnd, string context)
        {
            // A zero handle is logged and nothing else is read.
            try
            {
                if (hWnd == IntPtr.Zero)
                {
                    Trace.WriteLine($"{context}: hWnd=0");
                    return;
                }

                string title = GetWindowTitle(hWnd);
                string cls = GetWindowClass(hWnd);

                long style = 0L;
                try
                {
                    // On 64-bit the full pointer-sized value is kept; on 32-bit the value comes
                    // from GetWindowLong and fits in an int.
                    style = GetWindowLongPtrCompat(hWnd, GWL_STYLE).ToInt64();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"DumpWindowInfo GetWindowLongPtrCompat failed: {ex}");
                }

                RECT r = default;
                try
                {
                    GetWindowRect(hWnd, out r);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"DumpWindowInfo GetWindowRect failed: {ex}");
                }

                // If GetWindowRect threw, r stays default and the size prints as 0x0.
                int w = r.Right - r.Left;
                int h = r.Bottom - r.Top;

                Trace.WriteLine($"{context}: hWnd={hWnd}, title=\"{title}\", class=\"{cls}\", style=0x{style:X}, rect=[{r.Left},{r.Top},{r.Right},{r.Bottom}] ({w}x{h})");

                // Also dump process module list for the window's process (helps identify DLLs)
                try
                {
                    GetWindowThreadProcessId(hWnd, out var pid);
                    if (pid != 0)
                    {
                        try
                        {
                            using var p = Process.GetProcessById((int)pid);
                            // Lists at most the first 12 module file names; reading another
                            // process's modules can throw, which is logged as unreadable.
                            var names = p.Modules.Cast<ProcessModule>().Select(m => Path.GetFileName(m.FileName)).Take(12);
                            Trace.WriteLine($"  PID={pid} modules: {string.Join(", ", names)}");
                        }
                        catch (Exception exP)
                        {
                            Trace.WriteLine($"  PID={pid} modules unreadable: {exP.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"DumpWindowInfo process module read failed: {ex}");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"DumpWindowInfo error: {ex}");
            }
        }

        /// <summary>
        /// Candidate structure for window selection.
        /// </summary>
        private struct Candidate
        {
            /// <summary>
            /// Window handle and the rectangle it had when enumerated; the rectangle is kept so the
            /// sort compares sizes without further native calls.
            /// </summary>
            public IntPtr Hwnd;
            public RECT Rect;
            public Candidate(IntPtr h, RECT r) { Hwnd = h; Rect = r; }
        }

        /// <summary>
        /// Field order and types follow the native CURSORINFO layout so GetCursorInfo can fill it
        /// through ref.
        /// </summary>
        private struct CURSORINFO
        {
            /// <summary>
            /// Must hold the struct size before the call; LogCursorState sets it with
            /// Marshal.SizeOf.
            /// </summary>
            public int cbSize;
            public uint flags;
            public nint hCursor;
            public POINTAPI ptScreenPos;
        }

        /// <summary>
        /// Signature of the EnumWindows callback: return true to continue enumerating, false to
        /// stop.
        /// </summary>
        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

        /// <summary>
        /// Screen position inside CURSORINFO, in the same layout as the native POINT.
        /// </summary>
        private struct POINTAPI
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Window detection: enumerate all visible top-level windows belonging to the process
        /// and pick the "best" candidate instead of returning the first large window.
        /// Heuristics:
        /// - Ignore small windows (IME and tiny helper windows are ignored via a small size threshold).
        /// - Prefer the largest area window (likely game's main window).
        /// - Also respects process liveness: if process exits, returns IntPtr.Zero.
        /// </summary>
        private IntPtr AttendreFenetreDuJeu(Process jeu, int timeoutMs)
        {
            // Polls every 250 ms until the game exits, a window qualifies, or timeoutMs is used
            // up.
            IntPtr result = IntPtr.Zero;
            // Counts only the sleeps, not the time spent enumerating, so a real wait can run past
            // timeoutMs.
            var elapsedMs = 0;
            // Reused and cleared each pass, so only windows seen in the current pass are compared.
            List<Candidate> candidates = new List<Candidate>(4);

            while (elapsedMs < timeoutMs)
            {
                // Ensure process still alive
                try
                {
                    // An exited game ends the wait at once with zero, and the exit code is logged.
                    if (jeu.HasExited)
                    {
                        Trace.WriteLine($"AttendreFenetreDuJeu: game process has exited prematurely (ExitCode={jeu.ExitCode})");
                        return IntPtr.Zero;
                    }
                }
                catch (Exception exCheck)
                {
                    // If checking HasExited throws, log but continue a little while (e.g. permission changes)
                    Trace.WriteLine("AttendreFenetreDuJeu: unable to check process status: " + exCheck.Message);
                }

                candidates.Clear();

                // Enum windows and evaluate candidates
                try
                {
                    // Runs synchronously on this thread; every visible window of the game PID that
                    // passes the class and size checks is added to candidates.
                    EnumWindows((hWnd, lParam) =>
                    {
                        if (hWnd == IntPtr.Zero) return true;
                        if (!IsWindowVisible(hWnd)) return true;

                        GetWindowThreadProcessId(hWnd, out uint pidFound);
                        // Compares owner PID with jeu.Id; windows of other processes never become
                        // candidates.
                        if ((int)pidFound != jeu.Id) return true;

                        // Skip known IME windows by class (small/hidden proxy windows)
                        string cls = GetWindowClass(hWnd);
                        if (!string.IsNullOrEmpty(cls))
                        {
                            // The second test matches any class name containing IME in any case,
                            // which already covers MSCTFIME.
                            if (cls.IndexOf("MSCTFIME", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                cls.IndexOf("IME", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }

                        // A window whose rectangle cannot be read is skipped.
                        if (GetWindowRect(hWnd, out var r))
                        {
                            int w = r.Right - r.Left;
                            int h = r.Bottom - r.Top;

                            // Only consider reasonably-sized windows; ignore tiny helper/hidden windows
                            if (w >= 200 && h >= 120)
                            {
                                // A 640x480 window is kept, while a 150x100 window is dropped
                                // because both sides must reach 200 by 120.
                                candidates.Add(new Candidate(hWnd, r));
                            }
                        }

                        return true;
                    }, IntPtr.Zero);
                }
                catch (Exception exEnum)
                {
                    Trace.WriteLine($"AttendreFenetreDuJeu - EnumWindows failed: {exEnum}");
                }

                // If we have candidates, choose the largest area as the main game window
                if (candidates.Count > 0)
                {
                    // Sorts by area, largest first; for example 1024x768 (786,432) comes before
                    // 640x480 (307,200).
                    candidates.Sort((a, b) =>
                    {
                        // Areas are computed in int; even 3840x2160 is 8,294,400, far inside the
                        // range.
                        int areaA = (a.Rect.Right - a.Rect.Left) * (a.Rect.Bottom - a.Rect.Top);
                        int areaB = (b.Rect.Right - b.Rect.Left) * (b.Rect.Bottom - b.Rect.Top);
                        return areaB.CompareTo(areaA);
                    });

                    // When two windows have equal area their order is unspecified, because
                    // List.Sort is not stable.
                    result = candidates[0].Hwnd;

                    // Dump chosen window for diagnostics
                    DumpWindowInfo(result, "AttendreFenetreDuJeu - chosen");
                    // Returns on the first pass that finds any candidate; later passes are not
                    // waited for.
                    return result;
                }

                // With a 20000 ms timeout this gives at most 80 passes; with 15000 ms, 60.
                Thread.Sleep(250);
                elapsedMs = elapsedMs + 250;
            }

            Trace.WriteLine("AttendreFenetreDuJeu: timeout, no suitable window found");
            return IntPtr.Zero;
        }

        /// <summary>
        /// Find the first visible top-level window owned by the given process.
        /// </summary>
        private IntPtr TrouverFenetreParProcess(int pid)
        {
            // Returns zero when the PID has no visible top-level window.
            // RestoreOriginalStyleForPid calls it at restore time, so the window restyled then can
            // differ from the one whose style was saved.
            IntPtr fenetreTrouvee = IntPtr.Zero;

            // The first visible window of the PID wins, in enumeration order, so a hidden helper
            // window is passed over. The callback returns false once a window is found, which
            // stops EnumWindows.
            EnumWindows((hWnd, lParam) =>
            {
                GetWindowThreadProcessId(hWnd, out uint procId);
                if ((int)procId == pid && IsWindowVisible(hWnd))
                {
                    fenetreTrouvee = hWnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);

            return fenetreTrouvee;
        }

        /// <summary>
        /// Centres the window on the primary screen using its current size, which is kept.
        /// </summary>
        private void CentrerFenetre(IntPtr hWnd)
        {
            // Center the window on primary screen. If the window does not fill the screen, centering still attempts.
            if (hWnd == IntPtr.Zero) return;

            try
            {
                // If the rectangle cannot be read, the window is left where it is.
                if (!GetWindowRect(hWnd, out var taille)) return;

                int largeur = taille.Right - taille.Left;
                int hauteur = taille.Bottom - taille.Top;

                // System metrics 0 and 1 give the primary screen's width and height, in physical
                // pixels here because the process is DPI aware.
                int physicalScreenWidth = NativeMethods.GetSystemMetrics(0);
                int physicalScreenHeight = NativeMethods.GetSystemMetrics(1);

                // A 1024x768 window on a 1920x1080 screen lands at (448, 156); a window larger
                // than the screen gets a negative position.
                int nouvelleX = (physicalScreenWidth - largeur) / 2;
                int nouvelleY = (physicalScreenHeight - hauteur) / 2;

                // SWP_NOSIZE keeps the current size and SWP_NOZORDER keeps the stacking order, so
                // only the position changes.
                SetWindowPos(hWnd, IntPtr.Zero, nouvelleX, nouvelleY, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_SHOWWINDOW);
                Trace.WriteLine($"MainWindow: game window centered at ({nouvelleX},{nouvelleY}), size {largeur}x{hauteur}.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"CentrerFenetre failed: {ex}");
            }
        }

        /// <summary>
        /// Start background monitoring to detect fullscreen videos (FMV) in any window.
        /// </summary>
        private void SurveillerToutesLesFenetres()
        {
            // Handles of movie windows already processed; only the single polling task below reads
            // or writes it, so no locking is used.
            var fmvsActives = new HashSet<IntPtr>();

            // Case-insensitive exclusions for IME windows
            var imeExclusions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "MSCTFIME UI",
                "IME",
                "TsfUiWndClass"
            };

            // Counts open movie windows per owning PID, so a process is muted on its first movie
            // window and released only after its last one ends.
            var muteRefCount = new Dictionary<uint, int>();

            // Runs one long polling loop on the pool, tied to the shared token, so OnFormClosed or
            // game exit stops it.
            _ = Task.Run(async () =>
            {
                var token = _cts.Token;

                // Defined once and reused for every pass, so the state it captures persists
                // between passes.
                EnumWindowsProc enumCallback = (hWnd, lParam) =>
                {
                    if (hWnd == IntPtr.Zero) return true;
                    if (!IsWindowVisible(hWnd)) return true;

                    string title = GetWindowTitle(hWnd);
                    string cls = GetWindowClass(hWnd);

                    // Exclude IME/helper windows by class first
                    if (!string.IsNullOrEmpty(cls) && imeExclusions.Contains(cls))
                        return true;

                    // Titles containing IME or MSCTF mark helper windows and are skipped before
                    // any movie test.
                    if (!string.IsNullOrEmpty(title))
                    {
                        if (title.IndexOf("IME", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            title.IndexOf("MSCTF", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }

                    // Only the PID is kept here; the thread id returned is ignored.
                    GetWindowThreadProcessId(hWnd, out uint pid);

                    // Exclude the game's own window explicitly
                    if (jeu != null && (int)pid == jeu.Id && gameWindowHandle != IntPtr.Zero && hWnd == gameWindowHandle)
                        return true;

                    // A window counts as a movie window when its title contains ActiveMovie or its
                    // class contains MCIWndClass or ActiveMovie.
                    bool isActiveMovieTitle = !string.IsNullOrEmpty(title) && title.IndexOf("ActiveMovie", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isMovieClass = !string.IsNullOrEmpty(cls) && (cls.IndexOf("MCIWndClass", StringComparison.OrdinalIgnoreCase) >= 0 || cls.IndexOf("ActiveMovie", StringComparison.OrdinalIgnoreCase) >= 0);

                    if (isActiveMovieTitle || isMovieClass)
                    {
                        // The restyle, cursor and mute steps run only the first time a handle is
                        // seen; later passes skip it.
                        if (!fmvsActives.Contains(hWnd))
                        {
                            fmvsActives.Add(hWnd);

                            Trace.WriteLine($"FMV détecté : hWnd={hWnd}, title=\"{title}\", class=\"{cls}\", pid={pid}");
                            try
                            {
                                // Force borderless
                                try
                                {
                                    // The 32-bit call is enough because a window style fits in 32
                                    // bits.
                                    int oldStyle = GetWindowLong(hWnd, GWL_STYLE);
                                    SetWindowLong(hWnd, GWL_STYLE, (oldStyle & ~(WS_OVERLAPPEDWINDOW)) | WS_POPUP);
                                }
                                catch (Exception exLong) { Trace.WriteLine($"SetWindowLong for FMV failed: {exLong}"); }

                                // The window is shown with its new frameless style before
                                // centring.
                                ShowWindow(hWnd, SW_SHOW);

                                CentrerFenetre(hWnd);

                                try
                                {
                                    // Starts the repeated hide attempts in the background; the
                                    // immediate attempt follows further down.
                                    ForceHideCursorOnWindowAsync(hWnd);
                                }
                                catch (Exception exAsync)
                                {
                                    Trace.WriteLine($"Prepare ForceHideCursorOnWindowAsync failed: {exAsync}");
                                }

                                // Determine the screen that contains the movie window and place the cursor on that screen's bottom-right corner
                                try
                                {
                                    // The rectangle is read here on the polling thread, and the
                                    // cursor is moved on the UI thread.
                                    if (GetWindowRect(hWnd, out var wr))
                                    {
                                        SafeBeginInvoke(() =>
                                        {
                                            try
                                            {
                                                var rect = new Rectangle(wr.Left, wr.Top, wr.Right - wr.Left, wr.Bottom - wr.Top);
                                                // Picks the screen that contains most of the movie
                                                // window, falling back to the primary screen.
                                                var screen = Screen.FromRectangle(rect) ?? Screen.PrimaryScreen;
                                                var b = screen?.Bounds ?? Screen.PrimaryScreen.Bounds;

                                                const int inset = 2;
                                                // With an inset of 2, a screen spanning
                                                // (0,0)-(1920,1080) puts the cursor at (1918, 1078),
                                                // just inside the corner.
                                                int targetX = Math.Max(b.Left, b.Right - inset);
                                                int targetY = Math.Max(b.Top, b.Bottom - inset);

                                                Cursor.Position = new System.Drawing.Point(targetX, targetY);
                                            }
                                            catch (Exception exPos)
                                            {
                                                Trace.WriteLine($"Set cursor position for FMV failed: {exPos}");
                                            }
                                        });
                                    }
                                }
                                catch (Exception exRectPos)
                                {
                                    Trace.WriteLine($"Preparing to set cursor for FMV failed: {exRectPos}");
                                }

                                // Direct immediate best-effort hide (no sync overlay checks)
                                try
                                {
                                    Trace.WriteLine($"Force hide cursor on FMV HWND={hWnd}");
                                    // If the transparent icon does not exist yet, a zero handle is
                                    // passed, which removes the cursor shape.
                                    SetCursor(_transparentIconHandle);
                                    // Four decrements push the display counter further below zero
                                    // so one later ShowCursor(true) elsewhere does not bring the
                                    // cursor back.
                                    for (int i = 0; i < 4; i++)
                                    {
                                        ShowCursor(false);
                                    }
                                }
                                catch (Exception exHide)
                                {
                                    Trace.WriteLine($"ForceHideCursor direct attempt failed: {exHide}");
                                }

                                // Mute handling with reference counting
                                if (pid != 0)
                                {
                                    // Refcount example: two movie windows of one PID give 1 then
                                    // 2, and the process is muted only when the count first
                                    // reaches 1.
                                    if (!muteRefCount.TryGetValue(pid, out int existing)) existing = 0;
                                    existing++;
                                    muteRefCount[pid] = existing;
                                    if (existing == 1)
                                    {
                                        try
                                        {
                                            // Only a successful mute is recorded in _mutedPids.
                                            if (ProcessAudioHelper.TrySetProcessMuteWithFallback(pid, true))
                                            {
                                                MarkPidMuted(pid);
                                                Trace.WriteLine($"Muted audio for PID {pid}");
                                            }
                                            else
                                            {
                                                Trace.WriteLine($"TrySetProcessMuteWithFallback returned false for PID {pid}");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine($"Mute PID {pid} failed: {ex}");
                                        }
                                    }
                                }
                            }
                            catch (Exception exFmv)
                            {
                                Trace.WriteLine($"FMV handling failed: {exFmv}");
                            }
                        }
                    }
                    else
                    {
                        // Reached for a tracked handle that is still visible but no longer matches
                        // the movie tests, because invisible windows return earlier in the
                        // callback.
                        if (fmvsActives.Contains(hWnd))
                        {
                            // FMV window finished: remove from tracking quickly (do NOT restore game window style here)
                            fmvsActives.Remove(hWnd);
                            Trace.WriteLine($"FMV ended for hWnd={hWnd}");

                            try
                            {
                                // Keep game borderless (do not restore decorated style here)
                                if (jeu != null && gameWindowHandle != IntPtr.Zero)
                                {
                                    try
                                    {
                                        // The game window is raised and activated again; it keeps
                                        // the borderless style set at startup.
                                        SetWindowPos(gameWindowHandle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW | SWP_NOZORDER);
                                        TryBringWindowToForeground(gameWindowHandle);
                                    }
                                    catch (Exception exBring) { Trace.WriteLine($"Bring game top after FMV failed: {exBring}"); }
                                }

                                // Unmute target PID with reference counting
                                try
                                {
                                    // The PID is read again from the handle; if the window no
                                    // longer reports a PID, the refcount is left as it is.
                                    GetWindowThreadProcessId(hWnd, out uint pidToFinish);
                                    if (pidToFinish != 0 && muteRefCount.TryGetValue(pidToFinish, out int cnt))
                                    {
                                        // Clamped at zero; the count of 2 from the earlier example
                                        // goes to 1 and is stored back, and a later end takes it
                                        // to 0.
                                        cnt = Math.Max(0, cnt - 1);
                                        if (cnt == 0)
                                        {
                                            // Remove RefCount entry, create child task to resume game after media exit
                                            muteRefCount.Remove(pidToFinish);
                                            try
                                            {
                                                // At zero the entry is removed and a task suspends
                                                // the game until the media process exits, then
                                                // unmutes that process and resumes the game.
                                                StartSuspendGameUntilProcessExit(pidToFinish);
                                            }
                                            catch (Exception exRes)
                                            {
                                                Trace.WriteLine($"Failed to start suspend-wait task for PID {pidToFinish}: {exRes}");
                                            }
                                        }
                                        else
                                        {
                                            muteRefCount[pidToFinish] = cnt;
                                        }
                                    }
                                }
                                catch (Exception exMute) { Trace.WriteLine($"Unmute after FMV failed: {exMute}"); }
                            }
                            catch (Exception ex) { Trace.WriteLine($"Restoring game after FMV failed: {ex}"); }
                        }
                    }

                    return true;
                };

                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            // Each pass runs the shared callback over every top-level window; an
                            // enumeration error is logged and the loop goes on.
                            EnumWindows(enumCallback, IntPtr.Zero);
                        }
                        catch (Exception exEnum)
                        {
                            Trace.WriteLine($"SurveillerToutesLesFenetres loop: {exEnum}");
                        }

                        try
                        {
                            // Cancellation during the 300 ms wait breaks the loop, so the cleanup
                            // in finally still runs.
                            await Task.Delay(300, token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch { }
                    }
                }
                catch (TaskCanceledException) { }
                catch (Exception exOuter)
                {
                    Trace.WriteLine($"SurveillerToutesLesFenetres outer exception: {exOuter}");
                }
                finally
                {
                    // Unmute every process still tracked when the surveillance stops
                    try
                    {
                        // Unmutes every PID still counted in muteRefCount, so a process is not
                        // left silent when watching stops.
                        foreach (var kv in muteRefCount)
                        {
                            try
                            {
                                ProcessAudioHelper.TrySetProcessMuteWithFallback(kv.Key, false);
                            }
                            catch (Exception exUnmute)
                            {
                                Trace.WriteLine($"SurveillerToutesLesFenetres cleanup unmute failed for PID {kv.Key}: {exUnmute}");
                            }
                        }
                    }
                    catch (Exception exCleanup)
                    {
                        Trace.WriteLine($"SurveillerToutesLesFenetres cleanup error: {exCleanup}");
                    }
                }
            }, _cts.Token);
        }

        /// <summary>
        /// Runs in the background: suspends the game, waits for the media process to exit, unmutes
        /// it, then resumes the game.
        /// </summary>
        private void StartSuspendGameUntilProcessExit(uint mediaPid)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Read once so the suspend and resume below act on the same PID, even if jeu
                    // changes in between.
                    int gamePid = jeu?.Id ?? 0;
                    // Try to suspend game if it's running
                    if (gamePid != 0)
                    {
                        try
                        {
                            if (jeu != null && !jeu.HasExited)
                            {
                                Trace.WriteLine($"Suspending game PID {gamePid} while waiting for media PID {mediaPid} to exit.");
                                // Suspension is skipped when the game has already exited; its
                                // result is only logged.
                                TrySuspendProcess(gamePid);
                            }
                        }
                        catch (Exception exSuspend)
                        {
                            Trace.WriteLine($"TrySuspendProcess failed for game PID {gamePid}: {exSuspend}");
                        }
                    }

                    // Wait for the media PID to exit
                    try
                    {
                        Process? mediaProc = null;
                        try
                        {
                            // GetProcessById throws ArgumentException when no process has that id,
                            // which is treated as already gone.
                            mediaProc = Process.GetProcessById((int)mediaPid);
                        }
                        catch (ArgumentException)
                        {
                            mediaProc = null;
                        }

                        if (mediaProc != null)
                        {
                            if (!mediaProc.HasExited)
                            {
                                Trace.WriteLine($"Waiting for media PID {mediaPid} to exit...");
                                // WaitForExit has no timeout, so the game stays suspended for as
                                // long as the media process runs.
                                await Task.Run(() => mediaProc.WaitForExit()).ConfigureAwait(false);
                                Trace.WriteLine($"Media PID {mediaPid} exited.");
                            }
                            else
                            {
                                Trace.WriteLine($"Media PID {mediaPid} already exited.");
                            }
                        }
                        else
                        {
                            Trace.WriteLine($"Media PID {mediaPid} not found (cannot wait).");
                        }
                    }
                    catch (Exception exWait)
                    {
                        Trace.WriteLine($"Waiting for media PID {mediaPid} failed: {exWait}");
                    }

                    // Unmute the media PID immediately after it exits to avoid stale mutes even if game remains suspended.
                    try
                    {
                        // The unmute runs whether or not the wait succeeded, so the media PID is
                        // never left muted by this path.
                        if (ProcessAudioHelper.TrySetProcessMuteWithFallback(mediaPid, false))
                        {
                            Trace.WriteLine($"Unmuted audio for PID {mediaPid} after process exit.");
                        }
                        else
                        {
                            Trace.WriteLine($"TrySetProcessMuteWithFallback(unmute) returned false for PID {mediaPid}");
                        }
                    }
                    catch (Exception exUn)
                    {
                        Trace.WriteLine($"Unmute after wait failed for PID {mediaPid}: {exUn}");
                    }

                    // Now resume the game if we previously suspended it
                    if (gamePid != 0)
                    {
                        try
                        {
                            // Resumes only a game that is still running; a failed suspend makes
                            // the resume call harmless but it still runs.
                            if (jeu != null && !jeu.HasExited)
                            {
                                TryResumeProcess(gamePid);
                                Trace.WriteLine($"Resumed game PID {gamePid} after media PID {mediaPid} exit.");
                            }
                            else
                            {
                                Trace.WriteLine($"Game PID {gamePid} not available to resume.");
                            }
                        }
                        catch (Exception exRes)
                        {
                            Trace.WriteLine($"TryResumeProcess failed for game PID {gamePid}: {exRes}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"StartSuspendGameUntilProcessExit task outer error: {ex}");
                }
            });
        }

        /// <summary>
        /// Tries six times, about 120 ms apart, to hide the cursor over the given window by joining
        /// its input thread. A transparent icon is created first if none exists yet.
        /// </summary>
        private void ForceHideCursorOnWindowAsync(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    SafeBeginInvoke(() =>
                    {
                        try
                        {
                            // Posted to the UI thread because the cursor objects are created and
                            // applied to forms there.
                            if (_transparentIconHandle == IntPtr.Zero) CreateAndApplyTransparentCursor();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"ForceHideCursor: CreateAndApplyTransparentCursor failed: {ex}");
                        }
                    });

                    // The short delay gives the posted creation a chance to run before the first
                    // attempt.
                    await Task.Delay(30).ConfigureAwait(false);

                    // Six attempts with 120 ms between them cover roughly three quarters of a
                    // second after the first delay.
                    for (int i = 0; i < 6; i++)
                    {
                        try
                        {
                            // Read on every attempt because the movie window may close or its
                            // thread may change.
                            uint targetThread = GetWindowThreadProcessId(hWnd, out uint targetPid);
                            uint currentThread = GetCurrentThreadId();

                            // Attach thread input between our thread and target thread
                            bool attached = false;
                            try
                            {
                                if (_transparentIconHandle == IntPtr.Zero)
                                {
                                    SafeBeginInvoke(() =>
                                    {
                                        try
                                        {
                                            CreateAndApplyTransparentCursor();
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine($"ForceHideCursor create retry failed: {ex}");
                                        }
                                    });
                                    await Task.Delay(30).ConfigureAwait(false);
                                }

                                // Input is joined only with another thread; joining a thread with
                                // itself is skipped.
                                if (targetThread != 0 && targetThread != currentThread)
                                {
                                    attached = AttachThreadInput(currentThread, targetThread, true);
                                }

                                if (_transparentIconHandle != IntPtr.Zero)
                                {
                                    // Skipped while the icon is still missing; the ShowCursor
                                    // calls below run either way.
                                    SetCursor(_transparentIconHandle);
                                }

                                // Four decrements per attempt, as in the immediate hide in the
                                // watcher.
                                for (int j = 0; j < 4; j++)
                                {
                                    ShowCursor(false);
                                }
                            }
                            catch (Exception exInner)
                            {
                                Trace.WriteLine($"ForceHideCursor attempt {i} failed: {exInner}");
                            }
                            finally
                            {
                                try
                                {
                                    // Only a join that succeeded is undone, whatever happened in
                                    // the try block.
                                    if (targetThread != 0 && attached)
                                    {
                                        AttachThreadInput(currentThread, targetThread, false);
                                    }
                                }
                                catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"ForceHideCursor loop error: {ex}");
                        }

                        // The pause happens after each attempt, including the last.
                        await Task.Delay(120).ConfigureAwait(false);
                    }
                }
                catch (TaskCanceledException) { }
                catch (Exception ex)
                {
                    Trace.WriteLine($"ForceHideCursorOnWindowAsync outer error: {ex}");
                }
            });
        }

        /// <summary>
        /// Puts back each saved system cursor, asks the system to reload its cursor set, then
        /// clears the saved list and the override flag. It does nothing while no override is
        /// recorded.
        /// </summary>
        private void RestoreSystemCursors()
        {
            try
            {
                if (!_systemCursorsOverridden) return;
                // Iterates over a copy so the dictionary can be cleared afterwards without
                // changing the collection during iteration.
                foreach (var kv in _savedSystemCursors.ToArray())
                {
                    try
                    {
                        SetSystemCursor(kv.Value, kv.Key);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"RestoreSystemCursors per-id failed: {ex}");
                    }
                }
                SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, SPIF_SENDCHANGE);
                _savedSystemCursors.Clear();
                _systemCursorsOverridden = false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"RestoreSystemCursors failed: {ex}");
            }
        }

        /// <summary>
        /// Reads into this thread's reused buffer and returns a new string. It returns an empty
        /// string when the window has no title or the call throws. Capacity 512 allows up to 511
        /// characters, because the count passed includes the terminating null.
        /// </summary>
        private string GetWindowTitle(IntPtr hWnd)
        {
            if (_titleBuffer == null) _titleBuffer = new StringBuilder(512);
            var sb = _titleBuffer;
            sb.Clear();
            try { GetWindowText(hWnd, sb, sb.Capacity); } catch (Exception ex) { Trace.WriteLine($"GetWindowTitle: {ex}"); }
            return sb.ToString();
        }

        /// <summary>
        /// Same pattern as GetWindowTitle with a 256-character buffer, so class names are limited
        /// to 255 characters.
        /// </summary>
        private string GetWindowClass(IntPtr hWnd)
        {
            if (_classBuffer == null) _classBuffer = new StringBuilder(256);
            var sb = _classBuffer;
            sb.Clear();
            try { GetClassName(hWnd, sb, sb.Capacity); } catch (Exception ex) { Trace.WriteLine($"GetWindowClass: {ex}"); }
            return sb.ToString();
        }

        /// <summary>
        /// ETW callback (thread-pool): forwards the detected FMV to the UI thread.
        /// </summary>
        private void OnFmvFileDetected(string path)
        {
            // Used by the monitor restarts in RestartFmvMonitorSafe, where the same forwarding as
            // the inline callback at game start is needed.
            Trace.WriteLine("[ETW] FMV détecté : " + path);

            SafeBeginInvoke(() =>
            {
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        HandleDetectedFmvPath(path);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"FMV launch safe invoke failed: {ex}");
                }
            });
        }

        /// <summary>
        /// Handles a detected FMV on the UI thread: mutes the game and hands the movie to the launcher.
        /// </summary>
        private void HandleDetectedFmvPath(string relPath)
        {
            // Mutes the game first and then hands the path to the launcher, so the game's sound
            // does not play over the movie.
            Trace.WriteLine("FMV détecté (traitement UI) : " + relPath);

            try
            {
                // Mute game process audio
                try
                {
                    // Muting is skipped when the game is missing or has exited; the launch is
                    // still attempted.
                    if (jeu != null && !jeu.HasExited)
                    {
                        if (ProcessAudioHelper.TrySetProcessMuteWithFallback((uint)jeu.Id, true))
                        {
                            MarkPidMuted((uint)jeu.Id);
                            Trace.WriteLine($"MainWindow: muted game PID {jeu.Id} on FMV detection.");
                        }
                        else
                        {
                            Trace.WriteLine($"MainWindow: failed to mute game PID {jeu.Id} on FMV detection.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"MainWindow: mute on FMV detection failed: {ex}");
                }

                Trace.WriteLine("FMV playback state changed: active=True");

                // Delegate to the launcher
                _fmvLauncher?.Launch(relPath, false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"HandleDetectedFmvPath failed: {ex}");
            }
        }

        // Diagnostic helpers for cursor state and logging
        private void LogCursorState(string context)
        {
            // Logs whether the cursor is shown, its handle and its position, or the Win32 error
            // when the query fails.
            try
            {
                CURSORINFO ci = new CURSORINFO();
                // GetCursorInfo requires this size in the struct before the call.
                ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
                if (GetCursorInfo(ref ci))
                {
                    // The showing flag comes from the CURSOR_SHOWING bit of flags.
                    Trace.WriteLine($"{context}: GetCursorInfo ok - flags=0x{ci.flags:X}, showing={(ci.flags & CURSOR_SHOWING) != 0}, hCursor={ci.hCursor}, pos=[{ci.ptScreenPos.x},{ci.ptScreenPos.y}]");
                }
                else
                {
                    Trace.WriteLine($"{context}: GetCursorInfo failed - GetLastWin32Error={Marshal.GetLastWin32Error()}");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"LogCursorState('{context}') failed: {ex}");
            }
        }

        /// <summary>
        /// Adds to LogCursorState which of three system cursors, if any, is the current one.
        /// </summary>
        private void LogCursorDiagnostics(string context)
        {
            try
            {
                LogCursorState(context);

                // Loaded shared cursors come back as the same handles each time, so a handle
                // comparison can name the current cursor.
                IntPtr arrow = LoadCursor(IntPtr.Zero, IDC_ARROW);
                IntPtr wait = LoadCursor(IntPtr.Zero, 32514);
                IntPtr appstarting = LoadCursor(IntPtr.Zero, 32650);

                Trace.WriteLine($"{context}: loaded cursors => IDC_ARROW={arrow}, IDC_WAIT={wait}, IDC_APPSTARTING={appstarting}");

                CURSORINFO ci = new CURSORINFO();
                ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
                if (GetCursorInfo(ref ci))
                {
                    IntPtr cur = ci.hCursor;
                    // Any other handle, including the transparent icon, is reported as UNKNOWN.
                    string matched = (cur == arrow) ? "IDC_ARROW" : (cur == wait) ? "IDC_WAIT" : (cur == appstarting) ? "IDC_APPSTARTING" : "UNKNOWN";
                    Trace.WriteLine($"{context}: current cursor handle={cur} => match={matched}");
                }
                else
                {
                    Trace.WriteLine($"{context}: GetCursorInfo failed (err {Marshal.GetLastWin32Error()})");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"LogCursorDiagnostics failed: {ex}");
            }
        }

        /// <summary>
        /// Records a PID as muted; adding a PID that is already recorded leaves the set unchanged.
        /// </summary>
        private void MarkPidMuted(uint pid)
        {
            try { _mutedPids.TryAdd(pid, 0); } catch { }
        }

        /// <summary>
        /// Removes the PID from the muted set; a PID that is not there is ignored.
        /// </summary>
        private void MarkPidUnmuted(uint pid)
        {
            try { _mutedPids.TryRemove(pid, out _); } catch { }
        }

        /// <summary>
        /// Lets other code mute or unmute a PID and keeps _mutedPids in step, but only when the
        /// helper reports success; it returns that result, or false on an exception.
        /// </summary>
        public bool SetPidMuteFromExternal(uint pid, bool mute)
        {
            try
            {
                var ok = ProcessAudioHelper.TrySetProcessMuteWithFallback(pid, mute);
                if (ok)
                {
                    if (mute) MarkPidMuted(pid); else MarkPidUnmuted(pid);
                }
                else
                {
                    Trace.WriteLine($"SetPidMuteFromExternal: TrySetProcessMuteWithFallback returned false for PID {pid}, mute={mute}");
                }
                return ok;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"SetPidMuteFromExternal failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Tries to bring target window to foreground and set focus.
        /// Uses SetForegroundWindow, SetActiveWindow, SetFocus and AttachThreadInput as fallback.
        /// </summary>
        private void TryBringWindowToForeground(IntPtr hWnd)
        {
            // Tries the plain activation calls first, then repeats SetForegroundWindow with the
            // foreground thread's input joined to the target's.
            if (hWnd == IntPtr.Zero) return;
            try
            {
                SetForegroundWindow(hWnd);
                BringWindowToTop(hWnd);
                SetActiveWindow(hWnd);
                SetFocus(hWnd);

                // Attach thread input if needed to ensure activation works reliably
                var fgWnd = GetForegroundWindow();
                // Thread ids of the current foreground window and of the target; when they are
                // equal the join is skipped.
                uint fgThread = GetWindowThreadProcessId(fgWnd, out _);
                uint targetThread = GetWindowThreadProcessId(hWnd, out _);
                uint curThread = GetCurrentThreadId();
                // Attaching to the foreground window's input lets SetForegroundWindow succeed when
                // the system would otherwise refuse to switch. GetWindowThreadProcessId returns the
                // thread id that AttachThreadInput takes.
                if (fgThread != targetThread)
                {
                    AttachThreadInput(fgThread, targetThread, true);
                    SetForegroundWindow(hWnd);
                    AttachThreadInput(fgThread, targetThread, false);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"TryBringWindowToForeground failed: {ex}");
            }
        }

        // Helper to create platform-sized IntPtr from uint flags (handles both 32-bit and 64-bit processes)
        private static IntPtr MakePlatformIntPtrFromUInt(uint value)
        {
            // Converts a 32-bit style value to a pointer-sized value with the same low 32 bits.
            if (IntPtr.Size == 8)
            {
                // A uint always fits in a long, so the value keeps its bits unchanged.
                return new IntPtr((long)value);
            }
            else
            {
                // On 32-bit the bits are reinterpreted as a signed int; 0x96000000 becomes
                // -1778384896.
                return new IntPtr(unchecked((int)value));
            }
        }

        /// <summary>
        /// Store the current window style for a PID if not already stored.
        /// </summary>
        private void SaveOriginalStyleForPid(uint pid, IntPtr hWnd)
        {
            // The first style saved for a PID is kept; a later call for the same PID does nothing,
            // so the style before restyling survives repeated calls.
            try
            {
                if (pid == 0 || hWnd == IntPtr.Zero) return;
                if (_originalStyleByPid.ContainsKey(pid)) return; // keep original if present

                // Read raw original style pointer
                IntPtr origPtr = GetWindowLongPtrCompat(hWnd, GWL_STYLE);
                // Called before the game window is restyled, so this is the style the window had
                // on launch.
                _originalStyleByPid.TryAdd(pid, origPtr);

                // Convert to unsigned for printing in platform-appropriate way
                uint origVal = IntPtr.Size == 8 ? unchecked((uint)origPtr.ToInt64()) : unchecked((uint)origPtr.ToInt32());
                Trace.WriteLine($"MainWindow: saved original window style for PID {pid} on hWnd={hWnd}: 0x{origVal:X8}.");

                // Also keep a fallback decorated style to use if original appears missing/bad later.
                uint decorated = WS_OVERLAPPEDWINDOW;
                // Example: a saved 0x94000000 has WS_POPUP set, so the fallback 0x94CF0000 (saved
                // value plus all WS_OVERLAPPEDWINDOW bits) is also kept.
                if ((origVal & unchecked((uint)WS_POPUP)) != 0 || (origVal & decorated) != decorated)
                {
                    uint fallback = origVal | decorated;
                    IntPtr fallbackPtr = MakePlatformIntPtrFromUInt(fallback);
                    _fallbackStyleByPid.TryAdd(pid, fallbackPtr);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"SaveOriginalStyleForPid error: {ex}");
            }
        }

        /// <summary>
        /// Restore the original window style for the PID. Uses the found hwnd for the PID at restore time.
        /// Falls back to a decorated style if the saved style looks missing flags.
        /// </summary>
        private void RestoreOriginalStyleForPid(uint pid)
        {
            // Removes the saved style for a PID and writes it back to the PID's current visible
            // window, or a decorated variant when the saved style looks undecorated, then applies
            // the frame change.
            try
            {
                if (pid == 0) return;
                // TryRemove takes the entry out; when no original exists, the fallback is taken
                // out instead, and with neither there is nothing to restore.
                if (!_originalStyleByPid.TryRemove(pid, out var origPtr))
                {
                    // If no stored original, attempt to use fallback decorated style
                    if (_fallbackStyleByPid.TryRemove(pid, out var fb))
                    {
                        origPtr = fb;
                        uint fbVal = UIntPtr.Size == 8 ? unchecked((uint)fb.ToInt64()) : unchecked((uint)fb.ToInt32());
                        Trace.WriteLine($"RestoreOriginalStyleForPid: using fallback-only for PID {pid}: 0x{fbVal:X8}");
                    }
                    else
                    {
                        return;
                    }
                }

                // The window is looked up fresh by PID, since the saved style is keyed by process
                // rather than by handle.
                var hWnd = TrouverFenetreParProcess((int)pid);
                if (hWnd == IntPtr.Zero)
                {
                    // With no window found, the value is put back into _originalStyleByPid so a
                    // later restore can try again.
                    Trace.WriteLine($"RestoreOriginalStyleForPid: no window found for PID {pid}");
                    // Re-add the style entry back (so we might retry later)
                    _originalStyleByPid.TryAdd(pid, origPtr);
                    return;
                }

                // Decide candidate to restore (uint for flag test, IntPtr for final Set)
                uint oldStyle = IntPtr.Size == 8 ? unchecked((uint)origPtr.ToInt64()) : unchecked((uint)origPtr.ToInt32());
                const uint decoratedHint = WS_OVERLAPPEDWINDOW;
                // Same test as when saving: the WS_POPUP bit set, or any WS_OVERLAPPEDWINDOW bit
                // missing, means the saved style is not used as is.
                if ((oldStyle & unchecked((uint)WS_POPUP)) != 0 || (oldStyle & decoratedHint) != decoratedHint)
                {
                    // If saved style missing decorated flags, prefer stored fallback (if any)
                    if (_fallbackStyleByPid.TryRemove(pid, out var fb))
                    {
                        // The stored fallback wins when present; it was built from the same saved
                        // value with the decoration bits added.
                        SetWindowLongPtrCompat(hWnd, GWL_STYLE, fb);
                        ulong fbVal = (UIntPtr.Size == 8) ? unchecked((ulong)fb.ToInt64()) : unchecked((uint)fb.ToInt32());
                        Trace.WriteLine($"Restored fallback decorated style for PID {pid} on hWnd={hWnd}: 0x{fbVal:X8}");
                    }
                    else
                    {
                        // Combine with decorated flags to be safe
                        uint combined = oldStyle | decoratedHint;
                        // Without a stored fallback, the decoration bits are added here instead;
                        // 0x94000000 becomes 0x94CF0000.
                        IntPtr combinedPtr = MakePlatformIntPtrFromUInt(combined);
                        SetWindowLongPtrCompat(hWnd, GWL_STYLE, combinedPtr);
                        Trace.WriteLine($"Restored guessed decorated style for PID {pid} on hWnd={hWnd}: 0x{combined:X8}");
                    }
                }
                else
                {
                    // A saved style that already has every decoration bit and no WS_POPUP bit is
                    // written back unchanged.
                    SetWindowLongPtrCompat(hWnd, GWL_STYLE, origPtr);
                    Trace.WriteLine($"Restored original style for PID {pid} on hWnd={hWnd}: 0x{oldStyle:X8}");
                }

                // Reapply frame changes (no size/pos changes)
                SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED | SWP_NOZORDER);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"RestoreOriginalStyleForPid error: {ex}");
            }
        }

        /// <summary>
        /// Hide the Windows taskbar. Best-effort call.
        /// </summary>
        private void MasquerBarreDesTaches()
        {
            // Hides the taskbar if its window is found; otherwise it only logs.
            try
            {
                var tray = FindWindow("Shell_TrayWnd", null);
                if (tray != IntPtr.Zero)
                {
                    ShowWindow(tray, SW_HIDE);
                    Trace.WriteLine("MainWindow: taskbar hidden.");
                }
                else
                {
                    Trace.WriteLine("MainWindow: taskbar window not found (hide).");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"MasquerBarreDesTaches failed: {ex}");
            }
        }

        /// <summary>
        /// Show the Windows taskbar. Best-effort call.
        /// </summary>
        private void AfficherBarreDesTaches()
        {
            try
            {
                // Same lookup as MasquerBarreDesTaches, used to show the taskbar again on close.
                var tray = FindWindow("Shell_TrayWnd", null);
                if (tray != IntPtr.Zero)
                {
                    ShowWindow(tray, SW_SHOW);
                    Trace.WriteLine("MainWindow: taskbar restored.");
                }
                else
                {
                    Trace.WriteLine("MainWindow: taskbar window not found (restore).");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"AfficherBarreDesTaches failed: {ex}");
            }
        }

        // Platform-safe compatibility helpers for GetWindowLongPtr/SetWindowLongPtr (handles x86 and x64)
        private static IntPtr GetWindowLongPtrCompat(IntPtr hWnd, int nIndex)
        {
            // The process bitness decides which export is called; 32-bit user32 has no
            // GetWindowLongPtr entry point.
            if (IntPtr.Size == 8)
            {
                return GetWindowLongPtr64(hWnd, nIndex);
            }
            else
            {
                return new IntPtr(GetWindowLong(hWnd, nIndex));
            }
        }

        /// <summary>
        /// Same bitness choice as GetWindowLongPtrCompat; the return value is the previous style.
        /// </summary>
        private static IntPtr SetWindowLongPtrCompat(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size == 8)
            {
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            }
            else
            {
                // On 32-bit a pointer-sized value always fits in an int, so ToInt32 keeps it
                // whole.
                return new IntPtr(SetWindowLong(hWnd, nIndex, dwNewLong.ToInt32()));
            }
        }

        /// <summary>
        /// Create a transparent cursor and apply it to the wrapper form and owned forms.
        /// Uses GDI (System.Drawing) to create the transparent pixels' icon, compatible with .NET Framework 4.7.2.
        /// </summary>
        private void CreateAndApplyTransparentCursor()
        {
            // Width and height of the fully transparent bitmap that becomes the cursor.
            const int size = 32;

            try
            {
                // Does nothing while a transparent cursor or its icon exists, so the many callers
                // can call it freely; RemoveTransparentCursor clears both so a new one can be
                // made.
                if (_transparentCursor != null || _transparentIconHandle != IntPtr.Zero) return;

                IntPtr iconHandle = IntPtr.Zero;
                try
                {
                    // A 32-bit ARGB bitmap cleared to Transparent has every pixel with alpha 0, so
                    // the cursor draws nothing.
                    using (var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(System.Drawing.Color.Transparent);
                        // GetHicon creates an icon handle owned by this code; it is kept in
                        // _transparentIconHandle and released with DestroyIcon.
                        iconHandle = bmp.GetHicon();
                    }

                    // With no icon handle there is nothing to build or apply, and the fields stay
                    // empty.
                    if (iconHandle == IntPtr.Zero) return;

                    Cursor transparentCursor = null;
                    try
                    {
                        // If the cursor cannot be built, the icon is destroyed at once so no
                        // handle is left without an owner.
                        transparentCursor = new Cursor(iconHandle);
                    }
                    catch (ArgumentException ex)
                    {
                        Trace.WriteLine($"CreateAndApplyTransparentCursor: new Cursor failed: {ex}");
                        try { DestroyIcon(iconHandle); } catch { }
                        return;
                    }

                    // Both fields are set before any form uses the cursor, so the early-return
                    // check sees them from then on.
                    _transparentIconHandle = iconHandle;
                    _transparentCursor = transparentCursor;

                    try
                    {
                        // The form's own cursor applies while the mouse is over the wrapper.
                        Cursor = _transparentCursor;
                    }
                    catch (Exception ex) { Trace.WriteLine($"Apply cursor to main form failed: {ex}"); }

                    try
                    {
                        // Cursor.Current changes the cursor shown right now, before the next mouse
                        // move.
                        Cursor.Current = _transparentCursor;
                    }
                    catch (Exception ex) { Trace.WriteLine($"Set Cursor.Current failed: {ex}"); }

                    try
                    {
                        // Covers every open form, such as the loading form, so none of them shows
                        // a pointer.
                        foreach (Form form in Application.OpenForms)
                        {
                            try { form.Cursor = _transparentCursor; }
                            catch (Exception exF) { Trace.WriteLine($"Set openform cursor failed: {exF}"); }
                        }
                    }
                    catch (Exception exAll) { Trace.WriteLine($"Iterate openforms failed: {exAll}"); }

                    Trace.WriteLine($"MainWindow: transparent cursor created and applied.");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"CreateAndApplyTransparentCursor failed: {ex}");
                    if (iconHandle != IntPtr.Zero) { try { DestroyIcon(iconHandle); } catch { } }
                    RemoveTransparentCursor();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"CreateAndApplyTransparentCursor outer failed: {ex}");
            }
        }

        /// <summary>
        /// Forms are switched back to the default cursor before the transparent cursor is disposed,
        /// so no form is left holding a disposed cursor; the icon handle is destroyed last.
        /// </summary>
        private void RemoveTransparentCursor()
        {
            try
            {
                Trace.WriteLine("MainWindow: removing transparent cursor, restoring default.");

                try
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        try { form.Cursor = Cursors.Default; } catch { }
                    }
                }
                catch { }

                try { Cursor.Current = Cursors.Default; } catch { }

                if (_transparentCursor != null)
                {
                    try { _transparentCursor.Dispose(); } catch { }
                    _transparentCursor = null;
                }

                if (_transparentIconHandle != IntPtr.Zero)
                {
                    try { DestroyIcon(_transparentIconHandle); } catch { }
                    // Zeroing the handle also tells the enforcer loop to wait, and lets
                    // CreateAndApplyTransparentCursor build a new one.
                    _transparentIconHandle = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"RemoveTransparentCursor failed: {ex}");
            }
        }

        // Continuous enforcer: every interval, apply transparent cursor while the game window belongs to the game process.
        private void StartCursorEnforcer(int gamePid)
        {
            // Starts one background loop that, about every 120 ms, hides the cursor over the game
            // window while that window still belongs to the given PID.
            try
            {
                // Only one loop can run; StopCursorEnforcer sets the field back to null so a new
                // one can start.
                if (_cursorEnforcerCts != null) return;
                _cursorEnforcerCts = new CancellationTokenSource();
                var ct = _cursorEnforcerCts.Token;

                Trace.WriteLine($"MainWindow: cursor enforcer started for game PID {gamePid} (interval={_cursorEnforcerInterval.TotalMilliseconds}ms).");

                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            try
                            {
                                // Waits when no transparent icon exists, for example after
                                // RemoveTransparentCursor.
                                if (_transparentIconHandle == IntPtr.Zero)
                                {
                                    await Task.Delay(_cursorEnforcerInterval, ct).ConfigureAwait(false);
                                    continue;
                                }

                                // Copied to a local so one pass works with a single handle even if
                                // the field changes.
                                IntPtr g = gameWindowHandle;
                                if (g == IntPtr.Zero)
                                {
                                    await Task.Delay(_cursorEnforcerInterval, ct).ConfigureAwait(false);
                                    continue;
                                }

                                // Determine process of the game window to ensure it still belongs to the game PID
                                uint targetThread = GetWindowThreadProcessId(g, out uint pidOfWindow);
                                // If the handle now belongs to another process, the window is not
                                // touched in this pass.
                                if ((int)pidOfWindow != gamePid)
                                {
                                    await Task.Delay(_cursorEnforcerInterval, ct).ConfigureAwait(false);
                                    continue;
                                }

                                uint currentThread = GetCurrentThreadId();
                                bool attached = false;
                                try
                                {
                                    // Joins input only with another thread and only for this pass;
                                    // the finally block undoes it.
                                    if (targetThread != 0 && targetThread != currentThread)
                                    {
                                        attached = AttachThreadInput(currentThread, targetThread, true);
                                    }

                                    // Some games draw their own system cursor via ShowCursor; we try to counteract that by
                                    // setting the window cursor and calling ShowCursor(false) a few times.
                                    SetCursor(_transparentIconHandle);
                                    // Three decrements per pass; at about eight passes per second
                                    // the counter keeps moving down while the game runs.
                                    for (int i = 0; i < 3; i++)
                                    {
                                        ShowCursor(false);
                                    }
                                }
                                catch (Exception exInner)
                                {
                                    Trace.WriteLine($"CursorEnforcer inner error: {exInner}");
                                }
                                finally
                                {
                                    try
                                    {
                                        if (targetThread != 0 && attached)
                                        {
                                            AttachThreadInput(currentThread, targetThread, false);
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch (OperationCanceledException) { break; }
                            catch (Exception ex)
                            {
                                Trace.WriteLine($"CursorEnforcer loop error: {ex}");
                            }

                            // Cancellation during this wait throws TaskCanceledException, which
                            // ends the loop through the outer catch.
                            await Task.Delay(_cursorEnforcerInterval, ct).ConfigureAwait(false);
                        }
                    }
                    catch (TaskCanceledException) { }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"CursorEnforcer task error: {ex}");
                    }
                }, ct);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"StartCursorEnforcer failed: {ex}");
            }
        }

        /// <summary>
        /// Cancels the enforcer loop, shows the system cursor again and reapplies form cursors on
        /// the UI thread.
        /// </summary>
        private void StopCursorEnforcer()
        {
            try
            {
                // Stopping when nothing runs does nothing, so the Exited handler and OnFormClosed
                // can both call this.
                if (_cursorEnforcerCts == null) return;

                Trace.WriteLine("MainWindow: cursor enforcer stopping.");
                // Cancel ends the loop at its next wait; the field is cleared so
                // StartCursorEnforcer may start again.
                try { _cursorEnforcerCts.Cancel(); } catch { }
                try { _cursorEnforcerCts.Dispose(); } catch { }
                _cursorEnforcerCts = null;

                // Ensure the system shows the cursor again
                for (int i = 0; i < 6; i++)
                {
                    // Six increments bring the display counter back up after the decrements made
                    // by the hide loops.
                    ShowCursor(true);
                }

                // Re-apply the form cursors on the UI thread
                SafeBeginInvoke(() =>
                {
                    try
                    {
                        // Forms get the transparent cursor again if it still exists, otherwise the
                        // default cursor.
                        foreach (Form form in Application.OpenForms)
                        {
                            try { form.Cursor = _transparentCursor ?? Cursors.Default; } catch { }
                        }
                        try { Cursor.Current = _transparentCursor ?? Cursors.Default; } catch { }
                    }
                    catch { }
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"StopCursorEnforcer failed: {ex}");
            }
        }

        /// <summary>
        /// Restarts or rebuilds the file monitor. Requests within one second of the last accepted
        /// one are dropped, and only one restart runs at a time.
        /// </summary>
        public void RestartFmvMonitorSafe()
        {
            try
            {
                var now = DateTime.UtcNow.Ticks;
                var lastTicks = Interlocked.Read(ref _lastRestartTicks);
                // Example: a request 0.4 s after the last accepted one differs by 4,000,000 ticks,
                // below 10,000,000, and is skipped.
                if (now - lastTicks < _restartThrottle.Ticks)
                {
                    // throttled: skip frequent restart requests
                    Trace.WriteLine("MainWindow: RestartFmvMonitorSafe skipped (throttled).");
                    return;
                }

                // Try to acquire restart guard (only one restart in-flight)
                if (Interlocked.CompareExchange(ref _restartGuard, 1, 0) != 0)
                {
                    Trace.WriteLine("MainWindow: RestartFmvMonitorSafe already running — skipping duplicate request.");
                    return;
                }

                // The timestamp is stored only once the guard is held, so a skipped duplicate does
                // not push back the throttle window.
                Interlocked.Exchange(ref _lastRestartTicks, now);
                Trace.WriteLine("MainWindow: RestartFmvMonitorSafe requested.");

                // If monitor exists, do lightweight restart in background
                if (_fmvMonitor != null)
                {
                    // The monitor, game PID and startup path are captured now so the background
                    // restart uses values from this moment.
                    var monitor = _fmvMonitor;
                    int gamePid = jeu?.Id ?? 0;
                    string startupPath = Application.StartupPath;

                    _ = Task.Run(() =>
                    {
                        try
                        {
                            // Restart but with a delay to let game settle
                            monitor.Restart(gamePid, OnFmvFileDetected, startupPath, 300);
                            // Posted only to log on the UI thread after the restart call returned.
                            SafeBeginInvoke(() =>
                            {
                                Trace.WriteLine("MainWindow: _fmvMonitor.Restart called.");
                            });
                        }
                        catch (Exception exR)
                        {
                            Trace.WriteLine($"MainWindow: Restart failed, attempting recreate: {exR}");
                            // Fallback: recreate monitor object
                            SafeBeginInvoke(() =>
                            {
                                // Rebuilding happens on the UI thread; the old monitor is disposed
                                // first and a new one is started with the current game PID, or 0
                                // without a game.
                                try
                                {
                                    try
                                    {
                                        _fmvMonitor.Dispose();
                                    }
                                    catch { }
                                    _fmvMonitor = new FmvFileMonitor();
                                    _fmvMonitor.Start(jeu?.Id ?? 0, OnFmvFileDetected, Application.StartupPath);
                                    Trace.WriteLine("MainWindow: _fmvMonitor recreated and started.");
                                }
                                catch (Exception ex2)
                                {
                                    Trace.WriteLine($"MainWindow: recreate/start failed: {ex2}");
                                }
                            });
                        }
                        finally
                        {
                            // release restart guard at end, regardless
                            Interlocked.Exchange(ref _restartGuard, 0);
                        }
                    });
                    // The guard stays held until the background task's finally block releases it,
                    // so a second request in the meantime is skipped.
                    return;
                }

                // If monitor does not exist, create and start now (on current thread)
                try
                {
                    // With no monitor yet, one is created and started on the calling thread, then
                    // the guard is released.
                    _fmvMonitor = new FmvFileMonitor();
                    _fmvMonitor.Start(jeu?.Id ?? 0, OnFmvFileDetected, Application.StartupPath);
                    Trace.WriteLine("MainWindow: _fmvMonitor created and started.");
                }
                catch (Exception exS)
                {
                    Trace.WriteLine($"MainWindow: create/start monitor failed: {exS}");
                }
                finally
                {
                    Interlocked.Exchange(ref _restartGuard, 0);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"RestartFmvMonitorSafe error: {ex}");
                // ensure guard released
                Interlocked.Exchange(ref _restartGuard, 0);
            }
        }

        // Try to suspend a process by PID using NtSuspendProcess (undocumented but widely used)
        private bool TrySuspendProcess(int pid)
        {
            // Looks up the process by id and suspends all its threads through NtSuspendProcess; it
            // returns true only for status 0.
            try
            {
                Process? p = null;
                try { p = Process.GetProcessById(pid); } catch { p = null; }
                if (p == null)
                {
                    Trace.WriteLine($"TrySuspendProcess: process {pid} not found.");
                    return false;
                }

                try
                {
                    // use Process.Handle directly
                    int r = NtSuspendProcess(p.Handle);
                    // Any nonzero NTSTATUS is logged and reported as failure.
                    if (r == 0)
                    {
                        Trace.WriteLine($"TrySuspendProcess: NtSuspendProcess returned 0 for PID {pid}.");
                        return true;
                    }
                    else
                    {
                        Trace.WriteLine($"TrySuspendProcess: NtSuspendProcess returned {r} for PID {pid}.");
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"TrySuspendProcess error for PID {pid}: {ex}");
                }

                return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"TrySuspendProcess outer error: {ex}");
            }
            return false;
        }

        // Try to resume a process by PID using NtResumeProcess
        private bool TryResumeProcess(int pid)
        {
            // Counterpart of TrySuspendProcess: true only when NtResumeProcess returns 0 for a
            // process that still exists.
            try
            {
                Process? p = null;
                try { p = Process.GetProcessById(pid); } catch { p = null; }
                if (p == null)
                {
                    Trace.WriteLine($"TryResumeProcess: process {pid} not found.");
                    return false;
                }

                try
                {
                    // use Process.Handle directly
                    int r = NtResumeProcess(p.Handle);
                    if (r == 0)
                    {
                        Trace.WriteLine($"TryResumeProcess: NtResumeProcess returned 0 for PID {pid}.");
                        return true;
                    }
                    else
                    {
                        Trace.WriteLine($"TryResumeProcess: NtResumeProcess returned {r} for PID {pid}.");
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"TryResumeProcess error for PID {pid}: {ex}");
                }

                return false;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"TryResumeProcess outer error: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Iterates over a copy of the keys, because RestoreOriginalStyleForPid removes and may
        /// re-add entries during the loop.
        /// </summary>
        private void RestoreAllSavedStyles()
        {
            try
            {
                // attempt to restore for all saved PIDs
                foreach (var pid in _originalStyleByPid.Keys.ToArray())
                {
                    RestoreOriginalStyleForPid(pid);
                }

                // Clearing afterwards also drops entries re-added for windows that were not found.
                _originalStyleByPid.Clear();
                _fallbackStyleByPid.Clear();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"RestoreAllSavedStyles failed: {ex}");
            }
        }

        /// <summary>
        /// Raises and activates the game window, lowers and hides the wrapper, then after about 150
        /// ms returns the game to normal z-order.
        /// </summary>
        public void RestoreForInGameFmvEnd()
        {
            try
            {
                SafeBeginInvoke(() =>
                {
                    try
                    {
                        // Nothing is done once the form is disposed or has no handle.
                        if (IsDisposed || !IsHandleCreated) return;

                        // Bring game forward
                        if (gameWindowHandle != IntPtr.Zero)
                        {
                            try
                            {
                                // Ensure game is topmost and activated
                                SetWindowPos(gameWindowHandle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
                                TryBringWindowToForeground(gameWindowHandle);
                                Trace.WriteLine($"RestoreGameWindowAfterFmv: fullscreen re-enforced hWnd={gameWindowHandle}");
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine($"RestoreForInGameFmvEnd: bring game topmost failed: {ex}");
                            }
                        }

                        // Ensure wrapper is non-topmost and hidden
                        try
                        {
                            // Posts the z-order change; the Hide below runs first in this same
                            // message, since the posted change comes later.
                            SetWrapperTopMost(false);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"RestoreForInGameFmvEnd: SetWrapperTopMost failed: {ex}");
                        }

                        try
                        {
                            Hide();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"RestoreForInGameFmvEnd: Hide failed: {ex}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"RestoreForInGameFmvEnd inner error: {ex}");
                    }
                });

                // After game has had a moment to settle, release its TOPMOST so it can behave normally
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The 150 ms hold keeps the game on top while it settles; the release is
                        // posted to the UI thread, and is skipped if the form has closed by then.
                        await Task.Delay(150).ConfigureAwait(false);
                        SafeBeginInvoke(() =>
                        {
                            try
                            {
                                if (gameWindowHandle != IntPtr.Zero)
                                {
                                    SetWindowPos(gameWindowHandle, HWND_NOTTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine($"RestoreForInGameFmvEnd restore NOTTOPMOST failed: {ex}");
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"RestoreForInGameFmvEnd delay task failed: {ex}");
                    }
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"RestoreForInGameFmvEnd outer failed: {ex}");
            }
        }
    }
}
