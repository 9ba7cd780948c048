/*
 * Borderless, always-on-top black splash, 700x380 and centred, showing a spinner with French and
 * English status lines. A 50 ms WinForms timer advances the angle 15 degrees per tick and repaints
 * the panel, so one turn takes 24 ticks, about 1.2 s. SetRetryMode may be called from any thread
 * and switches both lines to an orange second-attempt message. The timer is stopped when closing
 * and disposed along with the controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TOMBRAIDER_O.L.D
{
    // ============================================================================
    // LOADING FORM CLASS
    // ============================================================================
    public class LoadingForm : Form
    {
        private readonly Timer _spinnerTimer;
        /// <summary>
        /// Spinner rotation in degrees, kept in the range 0 to 359 by the modulo in the tick
        /// handler.
        /// </summary>
        private int _angle = 0;
        private readonly Label _labelFR;
        private readonly Label _labelEN;
        private readonly Panel _spinnerPanel;

        public LoadingForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Fond noir opaque, fenetre centree
            BackColor = Color.Black;
            Size = new Size(700, 380);
            TopMost = true;
            ShowInTaskbar = false;
            // Width is already 700 because Size is set above, so the panel lands at x = (700-80)/2
            // = 310.
            _spinnerPanel = new Panel
            {
                Size = new Size(80, 80),
                Location = new Point((Width - 80) / 2, 80),
                BackColor = Color.Transparent
            };
            _spinnerPanel.Paint += SpinnerPanel_Paint;
            Controls.Add(_spinnerPanel);
            _labelFR = new Label
            {
                Text = "Lancement en cours...",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(680, 45),
                Location = new Point(10, 180)
            };
            Controls.Add(_labelFR);
            _labelEN = new Label
            {
                Text = "Launching...",
                ForeColor = Color.Gray,
                Font = new Font("Segoe UI", 12, FontStyle.Regular),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(680, 50),
                Location = new Point(10, 230)
            };
            Controls.Add(_labelEN);
            // A WinForms timer ticks on the UI thread, so Invalidate needs no marshalling.
            _spinnerTimer = new Timer { Interval = 50 };
            _spinnerTimer.Tick += (s, e) =>
            {
                _angle = (_angle + 15) % 360;
                _spinnerPanel.Invalidate();
            };
            _spinnerTimer.Start();
        }
        /// <summary>
        /// When called off the UI thread it re-queues itself through BeginInvoke and returns, which
        /// requires the form's handle to exist.
        /// </summary>
        public void SetRetryMode()
        {
            // Passer en mode orange/alerte
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => SetRetryMode()));
                return;
            }

            _labelFR.Text = "Deuxième tentative de lancement en cours...";
            _labelFR.ForeColor = Color.Orange;
            _labelEN.Text = "Second launch attempt in progress...";
            _labelEN.ForeColor = Color.DarkOrange;
        }

        /// <summary>
        /// Draws 12 spokes 30 degrees apart, from radius 20 to 30 around the panel centre (40,40).
        /// Alpha fades as 255-20i with a floor of 50: i=0 gives 255, i=10 gives 55, and i=11 would
        /// be 35 so it is raised to 50.
        /// </summary>
        private void SpinnerPanel_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int centerX = _spinnerPanel.Width / 2;
            int centerY = _spinnerPanel.Height / 2;
            int radius = 30;
            for (int i = 0; i < 12; i++)
            {
                double angle = (_angle + i * 30) * Math.PI / 180.0;
                int alpha = 255 - (i * 20);
                if (alpha < 50) alpha = 50;
                using (Pen pen = new Pen(Color.FromArgb(alpha, Color.White), 4))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    int x1 = centerX + (int)(Math.Cos(angle) * (radius - 10));
                    int y1 = centerY + (int)(Math.Sin(angle) * (radius - 10));
                    int x2 = centerX + (int)(Math.Cos(angle) * radius);
                    int y2 = centerY + (int)(Math.Sin(angle) * radius);
                    e.Graphics.DrawLine(pen, x1, y1, x2, y2);
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopping the timer first prevents ticks from invalidating the panel during teardown.
            _spinnerTimer?.Stop();
            _spinnerTimer?.Dispose();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Only a disposing call releases the timer and the owned controls.
            if (disposing)
            {
                _spinnerTimer?.Dispose();
                _labelFR?.Dispose();
                _labelEN?.Dispose();
                _spinnerPanel?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
