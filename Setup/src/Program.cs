/*
 * Starts the tomb4.exe found in an "engine" folder beside this program, passing "-setup", and
 * exits quietly if the file is missing or the launch fails.
 */
using System;
using System.Diagnostics;
using System.IO;

internal class Program
{
    [STAThread]
    private static void Main()
    {
        // Any exception is swallowed by the empty catch, so the launcher never shows an error.
        try
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string engineExe = Path.Combine(baseDirectory, "engine", "tomb4.exe");

            if (!File.Exists(engineExe))
            {
                return;
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = engineExe,
                Arguments = "-setup",
                WorkingDirectory = Path.Combine(baseDirectory, "engine"),
                UseShellExecute = true
            };

            Process.Start(psi);
        }
        catch
        {
        }
    }
}
