using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TOMBRAIDER_O.L.D
{
    /// <summary>
    /// TraceListener custom pour GameWrapper :
    /// - Ajoute un prefixe [timestamp] [Thread#nn] sur chaque ligne ecrite via System.Diagnostics.Trace.
    /// - Ecrit en UTF-8 dans un fichier log horodate du dossier specifie.
    /// - Flush synchrone (AutoFlush) pour ne pas perdre de lignes en cas de crash.
    /// - Thread-safe : verrou interne pour serialiser Write/WriteLine depuis des
    ///   threads differents.
    /// </summary>
    public sealed class DetailedTraceListener : TraceListener
    {
        private readonly StreamWriter _writer;
        /// <summary>
        /// Tracks whether the current line already carries a prefix so consecutive Write calls
        /// share one prefix.
        /// </summary>
        private bool _lineStarted;

        public string LogFilePath { get; }

        private readonly object _lock = new object();

        public DetailedTraceListener(string logsDir)
        {
            Directory.CreateDirectory(logsDir);
            // A second-resolution stamp means two listeners created in the same second target the
            // same file, and append false would overwrite it.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            LogFilePath = Path.Combine(logsDir, "wrapper-" + stamp + ".log");
            // AutoFlush pushes each write to disk so the last lines survive a crash, at the cost
            // of one flush per write.
            _writer = new StreamWriter(LogFilePath, false, Encoding.UTF8) { AutoFlush = true };
        }

        /// <summary>
        /// The prefix is computed at each call, so the timestamp marks the moment of writing, not
        /// of line start.
        /// </summary>
        private string Prefix
        {
            get
            {
                // Thread#nn permet de voir quelle partie du wrapper a logge une ligne donnee.
                return $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [Thread#{Thread.CurrentThread.ManagedThreadId}] ";
            }
        }

        /// <summary>
        /// Null is ignored here, unlike WriteLine which turns it into an empty line.
        /// </summary>
        public override void Write(string? message)
        {
            if (message == null) return;
            lock (_lock)
            {
                if (!_lineStarted)
                {
                    _writer.Write(Prefix);
                    _lineStarted = true;
                }
                _writer.Write(message);
            }
        }

        public override void WriteLine(string? message)
        {
            if (message == null) message = string.Empty;
            lock (_lock)
            {
                // WriteLine adds a prefix only when no Write has opened the line, so a header
                // written by Write and its message share one prefix.
                _writer.WriteLine((_lineStarted ? string.Empty : Prefix) + message);
                _lineStarted = false;
            }
        }

        /// <summary>
        /// Flush and dispose errors are swallowed so closing the listener never throws during
        /// shutdown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _writer?.Flush(); } catch { }
                try { _writer?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ecrit l'en-tete systeme complet au debut du log : OS, .NET, 32/64bit, version
        /// du wrapper + PID en cours + command line + working directory + machine/user.
        /// </summary>
        public void WriteSystemHeader()
        {
            var now = DateTimeOffset.Now;
            WriteLine("========================================");
            WriteLine($"=== Wrapper log started: {now:O} ===");
            WriteLine("========================================");

            // Each probe has its own try so one failing item does not drop the rest of the header.
            try { WriteLine($"OS: {System.Environment.OSVersion}"); } catch { }
            try { WriteLine($"CLR: {System.Environment.Version}"); } catch { }
            try { WriteLine($"Is64BitProcess: {System.Environment.Is64BitProcess}, Is64BitOS: {System.Environment.Is64BitOperatingSystem}"); } catch { }
            try
            {
                // Version du wrapper lue depuis l'exe lui-meme (version d'assembly)
                var asm = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
                var version = asm.GetName().Version;
                // An empty Location, for an assembly loaded from bytes, makes this throw and only
                // this line is skipped.
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
                WriteLine($"Wrapper version: {version} — {info.ProductName}");
            }
            catch { }
            try
            {
                using var p = Process.GetCurrentProcess();
                WriteLine($"Process: {p.ProcessName} (PID: {p.Id})");
            }
            catch { }
            try { WriteLine("Command line: " + System.Environment.CommandLine); } catch { }
            try { WriteLine("Working directory: " + System.Environment.CurrentDirectory); } catch { }
            try
            {
                WriteLine("Machine: " + System.Environment.MachineName
                          + ", User: " + System.Environment.UserDomainName + "\\" + System.Environment.UserName);
            }
            catch { }
            try { WriteLine($"Processors (logical): {System.Environment.ProcessorCount}"); } catch { }
            try
            {
                var screens = Screen.AllScreens;
                var primary = Screen.PrimaryScreen;
                WriteLine($"Screen count: {screens.Length}, primary: {primary?.Bounds}");
                for (int i = 0; i < screens.Length; i++)
                    WriteLine($"  Screen[{i}]: Bounds={screens[i].Bounds}, WorkingArea={screens[i].WorkingArea}, Primary={screens[i].Primary}, BitsPerPixel={screens[i].BitsPerPixel}");
            }
            catch { }
            try
            {
                // Lecteurs montes + free space (utile pour tracer des "io error" sur une partition full)
                foreach (var d in System.IO.DriveInfo.GetDrives())
                {
                    // A drive can go away between IsReady and the size reads, so each drive is
                    // guarded separately.
                    try
                    {
                        if (d.IsReady)
                        {
                            // Sizes are whole megabytes by integer division; 1,572,864 bytes shows
                            // as 1 MB.
                            WriteLine($"  Drive {d.Name}: {d.AvailableFreeSpace / 1024 / 1024} MB free / {d.TotalSize / 1024 / 1024} MB total ({d.DriveFormat})");
                        }
                    }
                    catch { }
                }
            }
            catch { }
            try
            {
                // Indication que le splitter AVI DirectShow est enregistre (cle CLSID).
                bool hasSplitter = false;
                try
                {
                    // Only the key's presence is tested; the handle is disposed right after.
                    var keyHive = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\{1B544C20-FD0B-11CE-8C63-00AA0044B51E}");
                    hasSplitter = keyHive != null;
                    keyHive?.Dispose();
                }
                catch { }
                WriteLine($"  DirectShow AVI splitter: {(hasSplitter ? "present" : "absent")}");
            }
            catch { }
            try { WriteLine($"  TEMP: {System.IO.Path.GetTempPath().TrimEnd('\\')}"); } catch { }
            try { WriteLine($"  SystemRoot: {System.Environment.GetEnvironmentVariable("SystemRoot")}"); } catch { }
            try
            {
                // Mode du GC et latence courante
                var gcInfo = System.Runtime.GCSettings.IsServerGC ? "Server" : "Workstation";
                WriteLine($"  GC mode: {gcInfo}, LatencyMode: {System.Runtime.GCSettings.LatencyMode}");
            }
            catch { }
            WriteLine("========================================");
        }
    }
}
