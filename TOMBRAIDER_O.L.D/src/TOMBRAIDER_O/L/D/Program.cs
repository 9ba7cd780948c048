/*
 * Starts the Windows Forms application. If the current user is not in the Administrators role and
 * no debugger is attached, it relaunches itself elevated through the shell and exits. Otherwise it
 * registers a detailed trace listener writing under the startup folder's logs directory, enables
 * flushing and writes a system header. It then runs the main window on this single-threaded
 * apartment thread.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Security.Principal;
using System.Diagnostics;

namespace TOMBRAIDER_O.L.D
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // A failed role check also returns false, so an error while checking leads to a
            // relaunch attempt too.
            if (!IsRunAsAdministrator())
            {
                try
                {
                    // Under a debugger no relaunch happens and the process keeps running
                    // unelevated.
                    if (!System.Diagnostics.Debugger.IsAttached)
                    {
                        // Relancer en admin en prenant le dossier original (sans elevation)
                        var exe = Application.ExecutablePath;
                        // The runas verb only prompts for elevation when UseShellExecute is true.
                        // Passing the current directory keeps relative paths resolving the same in
                        // the new instance.
                        var startInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = exe,
                            UseShellExecute = true,
                            Verb = "runas",
                            WorkingDirectory = Environment.CurrentDirectory // conserve le répertoire actuel
                        };
                        System.Diagnostics.Process.Start(startInfo);
                        // The unelevated instance ends at once and does not wait for the elevated
                        // copy.
                        return;
                    }
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // A Win32Exception here usually means the user declined the elevation prompt.
                    MessageBox.Show("Le démarrage en mode administrateur a été annulé ou a échoué : " + ex.Message,
                                    "Élévation annulée", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Impossible de redémarrer en mode administrateur : " + ex.Message,
                                    "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // configure logs dans le dossier d'exécution
            try
            {
                var listener = new DetailedTraceListener(Path.Combine(Application.StartupPath, "logs"));
                Trace.Listeners.Add(listener);
                // Each trace line is written out immediately, so the log survives an abrupt exit.
                Trace.AutoFlush = true;
                listener.WriteSystemHeader();
                Trace.WriteLine("DetailedTraceListener initialized: " + listener.LogFilePath);
            }
            catch (Exception ex)
            {
                // This message reaches only listeners that were already registered.
                Trace.WriteLine("Log file setup failed: " + ex);
            }

            if (System.Diagnostics.Debugger.IsAttached)
            {
                Trace.WriteLine("Debugger attached — pour déboguer le wrapper en mode administrateur, lancez Visual Studio en tant qu'administrateur.");
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }

        // Helper pour vérifier le rôle admin
        private static bool IsRunAsAdministrator()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                // Any error reading the identity counts as not elevated.
                return false;
            }
        }
    }
}
