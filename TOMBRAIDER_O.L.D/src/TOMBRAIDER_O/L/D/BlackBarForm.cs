using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TOMBRAIDER_O.L.D
{
    /// <summary>
    /// Barre de bordure noire sans cadre affichee en bas de l'ecran du jeu.
    /// SetWindowPos est appele APRES le handle cree, avec Handle en reference directe HWND_TOPMOST.
    /// </summary>
    internal sealed class BlackBarForm : Form
    {
        private readonly int _gamePid;
        private System.Windows.Forms.Timer? _watchdog;

        // SetWindowPos flags
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;

        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        /// <summary>
        /// nint needs C# 9 or later; the handles passed are window handles owned by other code.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint hWndAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT r);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int nIndex);
        [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hWnd, uint crKey, byte bAlpha, uint dwFlags);
        private const uint LWA_ALPHA = 0x00000002;
        /// <summary>
        /// Minus one is the special insert-after value for the topmost band.
        /// </summary>
        private static readonly nint HWND_TOPMOST = new IntPtr(-1);

        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// The game handle is read only once here for placement; the PID drives the watchdog.
        /// </summary>
        public BlackBarForm(int barHeightLogical, nint gameHwnd, int gamePid)
        {
            _gamePid = gamePid;

            // FormBorderStyle None + couleur noire pour la partie visible.
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.Black;

            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Text = string.Empty;   // pas de titre bar visible
            Name = "BlackBarForm";

            // Positionnement initial (avant que le handle soit cree)
            PositionBar(barHeightLogical, gameHwnd);
        }

        private void PositionBar(int barHeightLogical, nint gameHwnd)
        {
            try
            {
                Screen? targetScreen = null;
                // Choosing the screen from the game window rectangle keeps the bar on the monitor
                // the game occupies; with no handle or a failed lookup the primary screen is used.
                if (gameHwnd != IntPtr.Zero && GetWindowRect(gameHwnd, out var r))
                    targetScreen = Screen.FromRectangle(new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top));
                targetScreen = targetScreen ?? Screen.PrimaryScreen!;

                int physW = GetSystemMetrics(SM_CXSCREEN);
                int physH = GetSystemMetrics(SM_CYSCREEN);
                // When the process is not DPI-aware, Bounds reports scaled sizes while
                // GetSystemMetrics reports the primary screen in physical pixels, so the ratio
                // against the primary screen's Bounds converts logical to physical; e.g. 2560
                // physical over 1280 logical gives 2.0. A zero dimension falls back to 1 to avoid
                // dividing by zero.
                var primaryBounds = Screen.PrimaryScreen!.Bounds;
                float scaleX = primaryBounds.Width  > 0 ? (float)physW / primaryBounds.Width  : 1f;
                float scaleY = primaryBounds.Height > 0 ? (float)physH / primaryBounds.Height : 1f;

                // A logical height of 40 at scale 1.5 becomes a 60-pixel bar.
                int physBarH  = (int)Math.Round(barHeightLogical * scaleY);
                int physScrW  = (int)Math.Round(targetScreen.Bounds.Width  * scaleX);
                int physLeft  = (int)Math.Round(targetScreen.Bounds.Left   * scaleX);
                // The Y offset is the bottom of the target screen, so the bar sits on the monitor
                // the game occupies.
                int physBarY  = (int)Math.Round(targetScreen.Bounds.Bottom * scaleY) - physBarH; // en bas

                Bounds = new Rectangle(physLeft, physBarY, physScrW, physBarH);
                Trace.WriteLine($"BlackBarForm: barre positionnee x={physLeft} y={physBarY} w={physScrW} h={physBarH} (ecran={targetScreen.DeviceName}, scale={scaleX:F2}x{scaleY:F2})");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"BlackBarForm.PositionBar error: {ex}");
                // The fallback skips scaling and uses the logical height directly, so the bar may
                // be sized differently than on the normal path.
                int w = Screen.PrimaryScreen!.Bounds.Width;
                int h = Screen.PrimaryScreen!.Bounds.Height;
                Bounds = new Rectangle(0, h - barHeightLogical, w, barHeightLogical);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Au moment de OnLoad, le handle est cree. On pousse la fenetre en
            // HWND_TOPMOST via P/Invoke avec le bon handle direct.
            // A layered window stays invisible until its alpha is set: opaque here.
            SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
            SetWindowPos(Handle, HWND_TOPMOST, Left, Top, Width, Height,
                         SWP_NOACTIVATE | SWP_SHOWWINDOW);

            // Watchdog : verifier que TOMB4 tourne toujours toutes les 2 secondes.
            // Ferme la barre si le jeu n'existe plus (kill externe, crash, etc.).
            _watchdog = new System.Windows.Forms.Timer { Interval = 2000 };
            _watchdog.Tick += (s, ev) =>
            {
                try
                {
                    // A PID of zero or less disables the check, so the bar then stays until closed
                    // by other code.
                    if (_gamePid <= 0) return;
                    // GetProcessById throws ArgumentException once the process is gone, which the
                    // catch below treats like an exit.
                    using var proc = Process.GetProcessById(_gamePid);
                    if (proc == null || proc.HasExited)
                    {
                        Trace.WriteLine("BlackBarForm: watchdog - TOMB4 termine, fermeture barre.");
                        CloseBar();
                    }
                }
                catch (ArgumentException)
                {
                    // PID n'existe plus
                    Trace.WriteLine("BlackBarForm: watchdog - PID introuvable, fermeture barre.");
                    CloseBar();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"BlackBarForm: watchdog error: {ex}");
                }
            };
            _watchdog.Start();
        }

        public void CloseBar()
        {
            try
            {
                if (IsDisposed) return;
                // The watchdog ticks on the UI thread, but other threads may call this, so they
                // are marshalled through BeginInvoke.
                if (InvokeRequired)
                {
                    BeginInvoke(new MethodInvoker(CloseBar));
                }
                else
                {
                    // Arreter le watchdog AVANT Close pour eviter un Tick sur un form detruit
                    _watchdog?.Stop();
                    _watchdog?.Dispose();
                    _watchdog = null;
                    Close();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"BlackBarForm.CloseBar error: {ex}");
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Duplicated from CloseBar because a close started any other way still has to stop the
            // timer; the null-conditional calls make the second pass harmless.
            _watchdog?.Stop();
            _watchdog?.Dispose();
            _watchdog = null;
            base.OnFormClosed(e);
            Trace.WriteLine("BlackBarForm: fermee.");
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // These styles take effect only at handle creation, so they belong here rather
                // than being set later.
                cp.ExStyle |= 0x00000080;  // WS_EX_TOOLWINDOW : absente de Alt+Tab
                // WS_EX_TRANSPARENT on a layered window lets mouse clicks reach the game window beneath.
                cp.ExStyle |= 0x00080000;  // WS_EX_LAYERED
                cp.ExStyle |= 0x00000020;  // WS_EX_TRANSPARENT : le clic traverse
                // WS_EX_NOACTIVATE : ne pas voler le focus au jeu
                cp.ExStyle |= 0x08000000;  // WS_EX_NOACTIVATE
                return cp;
            }
        }
    }
}
