// Stand-in for the ETW kernel session of the TraceEvent package, for Linux: not ETW. It holds only
// what FmvFileMonitor calls. File opens, reads and closes come from fanotify (root only, as a
// kernel ETW session needs an administrator): create on FAN_OPEN, read on FAN_ACCESS, close on
// FAN_CLOSE_NOWRITE, on every mount of /proc/self/mounts that accepts a mark.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Session
{
    public class TraceEventSession : IDisposable
    {
        private static readonly Dictionary<string, TraceEventSession> _active = new Dictionary<string, TraceEventSession>();
        private readonly string _name;

        public TraceEventSession(string name)
        {
            _name = name;
            Source = new ETWTraceEventSource();
        }

        public ETWTraceEventSource Source { get; }

        public static bool? IsElevated() => geteuid() == 0;

        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags)
        {
            // The keywords are ignored and file open, read and close are always watched, unlike
            // TraceEvent, which enables only the kernel providers the flags name.
            Source.Open();
            lock (_active) _active[_name] = this;
            return true;
        }

        public bool Stop(bool noThrow = false)
        {
            lock (_active) _active.Remove(_name);
            Source.Close();
            return true;
        }

        public void Dispose() => Stop(true);

        public static List<string> GetActiveSessionNames()
        {
            // Lists only the sessions this process has enabled and not yet stopped, unlike
            // TraceEvent, which lists the system's ETW sessions, including those left by other
            // processes.
            lock (_active) return new List<string>(_active.Keys);
        }

        public static TraceEventSession GetActiveSession(string name)
        {
            lock (_active) return _active.TryGetValue(name, out var s) ? s : null;
        }

        [DllImport("libc")]
        private static extern uint geteuid();
    }
}

namespace Microsoft.Diagnostics.Tracing
{
    public class ETWTraceEventSource
    {
        private const uint FAN_CLASS_NOTIF = 0, FAN_CLOEXEC = 1, FAN_NONBLOCK = 2;
        private const uint FAN_MARK_ADD = 1, FAN_MARK_MOUNT = 0x10;
        private const ulong FAN_ACCESS = 0x1, FAN_CLOSE_NOWRITE = 0x10, FAN_OPEN = 0x20;
        private const int AT_FDCWD = -100, O_RDONLY = 0, O_LARGEFILE = 0x8000, POLLIN = 1;
        private int _fd = -1;
        private volatile bool _stopped;
        /// <summary>0 before Process, 1 while it runs, 2 once closed without it.</summary>
        private int _running;

        public KernelTraceEventParser Kernel { get; } = new KernelTraceEventParser();

        internal void Open()
        {
            int fd = fanotify_init(FAN_CLASS_NOTIF | FAN_CLOEXEC | FAN_NONBLOCK, O_RDONLY | O_LARGEFILE);
            if (fd < 0) throw new UnauthorizedAccessException($"fanotify_init failed (errno {Marshal.GetLastWin32Error()})");
            foreach (var line in File.ReadAllLines("/proc/self/mounts"))
            {
                var parts = line.Split(' ');
                // Marks that the kernel refuses (pseudo file systems) are skipped.
                if (parts.Length > 1) fanotify_mark(fd, FAN_MARK_ADD | FAN_MARK_MOUNT, FAN_OPEN | FAN_ACCESS | FAN_CLOSE_NOWRITE, AT_FDCWD, parts[1]);
            }
            _fd = fd;
        }

        // The descriptor is closed by the thread that reads it, so its number is never reused under it.
        internal void Close()
        {
            _stopped = true;
            if (Interlocked.CompareExchange(ref _running, 2, 0) == 0) CloseDescriptor();
        }

        private void CloseDescriptor()
        {
            int fd = Interlocked.Exchange(ref _fd, -1);
            if (fd >= 0) close(fd);
        }

        /// <summary>Blocks, raising the events, until the session is stopped or disposed.</summary>
        public bool Process()
        {
            var buffer = new byte[64 * 1024];
            var link = new byte[4096];
            var stat = new byte[256];
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return true;
            try
            {
                while (!_stopped)
                {
                    var pfd = new PollFd { Fd = _fd, Events = POLLIN };
                    if (poll(ref pfd, 1, 100) <= 0) continue;
                    long n = read(_fd, buffer, (UIntPtr)buffer.Length).ToInt64();
                    // struct fanotify_event_metadata: event_len, vers, reserved, metadata_len, mask, fd, pid
                    for (int at = 0; n > 0 && at + 24 <= n; at += BitConverter.ToInt32(buffer, at))
                    {
                        ulong mask = BitConverter.ToUInt64(buffer, at + 8);
                        int eventFd = BitConverter.ToInt32(buffer, at + 16);
                        int pid = BitConverter.ToInt32(buffer, at + 20);
                        if (eventFd < 0) continue;
                        try
                        {
                            int len = readlink($"/proc/self/fd/{eventFd}", link, (UIntPtr)link.Length).ToInt32();
                            string path = len > 0 ? Encoding.UTF8.GetString(link, 0, len) : null;
                            // One process's one file keeps one FileObject: PID, device and inode.
                            ulong fileObject = fstat(eventFd, stat) == 0
                                ? ((ulong)pid << 40) ^ (BitConverter.ToUInt64(stat, 0) << 24) ^ BitConverter.ToUInt64(stat, 8)
                                : 0;
                            if ((mask & FAN_OPEN) != 0) Kernel.RaiseCreate(new FileIOCreateTraceData { ProcessID = pid, FileObject = fileObject, FileName = path });
                            if ((mask & FAN_ACCESS) != 0) Kernel.RaiseRead(new FileIOReadWriteTraceData { ProcessID = pid, FileObject = fileObject });
                            // Close is raised only on FAN_CLOSE_NOWRITE, so closing a file that
                            // was opened for writing raises nothing, unlike ETW, which reports
                            // every close.
                            if ((mask & FAN_CLOSE_NOWRITE) != 0) Kernel.RaiseClose(new FileIOSimpleOpTraceData { ProcessID = pid, FileObject = fileObject });
                        }
                        finally
                        {
                            close(eventFd);
                        }
                    }
                }
            }
            finally
            {
                CloseDescriptor();
            }
            return true;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int Fd; public short Events; public short Revents; }

        [DllImport("libc", SetLastError = true)] private static extern int fanotify_init(uint flags, int eventFlags);
        [DllImport("libc", SetLastError = true)] private static extern int fanotify_mark(int fd, uint flags, ulong mask, int dirFd, string path);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc")] private static extern IntPtr readlink(string path, byte[] buffer, UIntPtr size);
        [DllImport("libc")] private static extern int fstat(int fd, byte[] stat);
        [DllImport("libc")] private static extern int close(int fd);
    }

    public abstract class TraceEvent
    {
        public int ProcessID { get; internal set; }
        public ulong FileObject { get; internal set; }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public class KernelTraceEventParser
    {
        [Flags]
        public enum Keywords : long
        {
            None = 0,
            FileIO = 0x02000000,
            FileIOInit = 0x04000000
        }

        public event Action<FileIOCreateTraceData> FileIOCreate;
        public event Action<FileIOReadWriteTraceData> FileIORead;
        public event Action<FileIOSimpleOpTraceData> FileIOClose;

        internal void RaiseCreate(FileIOCreateTraceData data) => FileIOCreate?.Invoke(data);
        internal void RaiseRead(FileIOReadWriteTraceData data) => FileIORead?.Invoke(data);
        internal void RaiseClose(FileIOSimpleOpTraceData data) => FileIOClose?.Invoke(data);
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public sealed class FileIOCreateTraceData : TraceEvent { public string FileName { get; internal set; } }
    public sealed class FileIOReadWriteTraceData : TraceEvent { }
    public sealed class FileIOSimpleOpTraceData : TraceEvent { }
}
