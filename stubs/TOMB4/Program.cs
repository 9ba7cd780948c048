// Stand-in for the game engine TOMB4.exe, not the game: a plain window that does what the
// wrapper expects of the engine. It opens its window (800x600 when the registry value Window
// written by the wrapper is 1, else maximised), shows its arguments in its title, plays a quiet
// tone through PulseAudio, and about 3 s after start plays each .avi of FMVs\ under its working
// folder as the engine would: it opens the file and reads it in chunks while a small window
// titled "ActiveMovie Window" is shown, until ESC, until that window is closed, or until the end
// of the file. Each event is written to stdout. It exits when its main window closes.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Say($"started PID={Process.GetCurrentProcess().Id} args='{string.Join(" ", args)}' dir='{Environment.CurrentDirectory}'");
        Application.Run(new GameForm(args));
        Say("main window closed, exiting");
        Environment.Exit(0);
    }

    internal static void Say(string line)
    {
        Console.WriteLine("TOMB4: " + line);
        Console.Out.Flush();
    }
}

internal sealed class GameForm : Form
{
    private volatile bool _stopMovie;
    private Form _movieWindow;

    public GameForm(string[] args)
    {
        Text = ("TOMB4 " + string.Join(" ", args)).Trim();
        BackColor = System.Drawing.Color.DarkSlateBlue;
        KeyPreview = true;
        object window = null;
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Core Design\Tomb Raider Level Editor\System"))
            window = key?.GetValue("Window");
        bool windowed = window is int w && w == 1;
        if (windowed)
        {
            StartPosition = FormStartPosition.Manual;
            Location = new System.Drawing.Point(0, 0);
            ClientSize = new System.Drawing.Size(800, 600);
        }
        else
        {
            WindowState = FormWindowState.Maximized;
        }
        Program.Say($"window mode: {(windowed ? "800x600" : "maximised")}");

        KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Escape) return;
            Program.Say("ESC received");
            _stopMovie = true;
        };
        new Thread(PlayTone) { IsBackground = true }.Start();
        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        timer.Tick += (s, e) =>
        {
            timer.Stop();
            new Thread(PlayMovies) { IsBackground = true }.Start();
        };
        timer.Start();
        // Like an engine, it draws its frame again and again (Mono misses some exposures here).
        var frames = new System.Windows.Forms.Timer { Interval = 200 };
        frames.Tick += (s, e) => Invalidate();
        frames.Start();
    }

    private void PlayMovies()
    {
        var folder = Path.Combine(Environment.CurrentDirectory, "FMVs");
        if (!Directory.Exists(folder)) return;
        foreach (var movie in Directory.GetFiles(folder, "*.avi").OrderBy(f => f, StringComparer.Ordinal))
        {
            _stopMovie = false;
            Invoke(new MethodInvoker(() =>
            {
                _movieWindow = new Form { Text = "ActiveMovie Window", StartPosition = FormStartPosition.Manual, Bounds = new System.Drawing.Rectangle(10, 10, 320, 240), BackColor = System.Drawing.Color.Black };
                _movieWindow.FormClosed += (s, e) =>
                {
                    Program.Say("movie window closed");
                    _stopMovie = true;
                };
                _movieWindow.Show(this);
            }));
            Program.Say($"movie playing: {movie}");
            string end = "end of file";
            using (var stream = File.OpenRead(movie))
            {
                var chunk = new byte[4096];
                while (stream.Read(chunk, 0, chunk.Length) > 0)
                {
                    if (_stopMovie) { end = "stopped"; break; }
                    Thread.Sleep(50);
                }
            }
            Program.Say($"movie {end}: {movie}");
            BeginInvoke(new MethodInvoker(() => { if (!_movieWindow.IsDisposed) _movieWindow.Close(); }));
        }
    }

    // A steady quiet tone, so that the game has an audio session of its own PID.
    private static void PlayTone()
    {
        try
        {
            var spec = new PaSampleSpec { Format = 3 /* PA_SAMPLE_S16LE */, Rate = 44100, Channels = 1 };
            IntPtr stream = pa_simple_new(null, "TOMB4", 1 /* PA_STREAM_PLAYBACK */, null, "game", ref spec, IntPtr.Zero, IntPtr.Zero, out int error);
            if (stream == IntPtr.Zero) { Program.Say($"no audio (pa_simple_new error {error})"); return; }
            Program.Say("tone playing");
            var samples = new short[4410];
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)(1000 * Math.Sin(2 * Math.PI * 440 * i / 44100.0));
            var bytes = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            while (pa_simple_write(stream, bytes, (UIntPtr)bytes.Length, out error) == 0) { }
            Program.Say($"tone ended (error {error})");
        }
        catch (Exception ex)
        {
            Program.Say($"no audio ({ex.Message})");
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PaSampleSpec { public int Format; public uint Rate; public byte Channels; }

    [DllImport("libpulse-simple.so.0")]
    private static extern IntPtr pa_simple_new(string server, string name, int dir, string dev, string streamName, ref PaSampleSpec ss, IntPtr map, IntPtr attr, out int error);

    [DllImport("libpulse-simple.so.0")]
    private static extern int pa_simple_write(IntPtr s, byte[] data, UIntPtr bytes, out int error);
}
