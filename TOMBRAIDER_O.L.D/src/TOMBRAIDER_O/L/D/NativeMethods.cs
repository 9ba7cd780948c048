/*
 * Gathers the P/Invoke declarations the wrapper uses to find a process's top-level windows, read
 * their class, title and rectangle, move, hide, close or raise them, force the foreground across
 * threads, and suspend or resume a whole process. Callers match windows to a PID with EnumWindows
 * and GetWindowThreadProcessId, then act on the handles found. The ntdll calls need a process
 * handle from OpenProcess, which must then be released with CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TOMBRAIDER_O.L.D
{
    /// <summary>
    /// Declarations Win32 partagees par FmvLauncher et MainWindow.CentrerFenetre.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Special insert-after handles for SetWindowPos: -1 puts the window above all non-topmost
        /// windows, and 1 puts it at the bottom of the z-order.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        public const uint WM_CLOSE = 0x0010;
        public const int SW_HIDE = 0;
        public const uint PROCESS_SUSPEND_RESUME = 0x0800;

        /// <summary>
        /// These flags are combined with | into the uFlags argument of SetWindowPos; NoSize makes
        /// it ignore cx and cy, and NoMove makes it ignore X and Y.
        /// </summary>
        [Flags]
        public enum SetWindowPosFlags : uint
        {
            NoSize = 0x0001,
            NoMove = 0x0002,
            ShowWindow = 0x0040
        }

        /// <summary>
        /// Callback for EnumWindows; returning false stops the enumeration early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Copies at most nMaxCount - 1 characters and returns the count copied, or 0 on failure,
        /// so the StringBuilder needs a capacity of at least nMaxCount.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Attaching joins the input state of the two threads so that a later SetForegroundWindow
        /// is honoured; each attach has to be undone with fAttach false.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(int nIndex);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns an NTSTATUS that is 0 on success; the handle must carry PROCESS_SUSPEND_RESUME
        /// access.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtSuspendProcess(IntPtr processHandle);

        [DllImport("ntdll.dll")]
        public static extern int NtResumeProcess(IntPtr processHandle);
    }
}
