using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
namespace TOMBRAIDER_O.L.D
{
    public class FmvFileMonitor : IDisposable
    {
        // Start the monitor and attach a callback that will be invoked
        // whenever a .avi file under the game's FMVs folder is observed.
        // onFileOpened receives the resolved path (Windows path).
        // gameRootOverride: optional explicit game root (preferred) so we
        // prefer a caller-provided location over one derived from the process.
        public void Start(int targetPid, Action<string> onFileOpened, string gameRootOverride = null)
        {
            // Kernel providers need elevation, so this fails before any state is touched.
            if (!(TraceEventSession.IsElevated() ?? false))
                throw new InvalidOperationException("ETW session requires administrative privileges (run as admin).");

            if (_disposed) throw new ObjectDisposedException(nameof(FmvFileMonitor));

            // Ensure any previous session instance is stopped and create a new unique instance
            lock (_sessionLock)
            {
                // Clear stopping flag so our new session will run
                _stopping = false;

                if (_traceSession != null)
                {
                    // Monitor locks are reentrant, so calling Stop here while holding _sessionLock
                    // does not deadlock. Exceptions are swallowed so Start can still continue.
                    try { Stop(); } catch { }
                }

                // Each Start gets a fresh GUID-suffixed name so the new kernel session never
                // collides with a leftover one. Stop still finds every such session by the shared
                // prefix.
                _sessionInstanceName = $"{_traceSessionPrefix}_{Guid.NewGuid():N}";
            }

            // Determine game root. Prefer the caller-provided override (so we
            // respect the folder the UI selected). Otherwise try to resolve
            // from the target process; as a last resort use the current
            // application base directory (helpful if the monitored process
            // is the code itself).
            string gameRoot = null;
            if (!string.IsNullOrEmpty(gameRootOverride))
            {
                try { gameRoot = Path.GetFullPath(gameRootOverride); }
                catch { gameRoot = null; }
            }

            if (string.IsNullOrEmpty(gameRoot))
            {
                string exe = TryGetProcessExecutablePath(targetPid);
                if (!string.IsNullOrEmpty(exe))
                {
                    try { gameRoot = Path.GetDirectoryName(exe); }
                    catch { gameRoot = null; }
                }
            }

            if (string.IsNullOrEmpty(gameRoot))
            {
                try { gameRoot = AppDomain.CurrentDomain.BaseDirectory; }
                catch { gameRoot = null; }
            }

            string fmvsBase = null;
            if (!string.IsNullOrEmpty(gameRoot))
            {
                try
                {
                    // Check common locations for a Tomb Raider-style FMV folder:
                    // 1) <root>\FMVs
                    // 2) <root>\engine\FMVs
                    // 3) Walk up parents looking for <parent>\engine\FMVs
                    // 4) Fallback to <root>\engine\FMVs
                    fmvsBase = ExistingDirectory(gameRoot, "FMVs")
                        ?? ExistingDirectory(gameRoot, "engine", "FMVs");

                    if (fmvsBase == null)
                    {
                        string cur = gameRoot;
                        // This checks gameRoot plus up to five parents, six directories in all. It
                        // stops early at the volume root, where GetDirectoryName returns null.
                        for (int i = 0; i <= 5 && !string.IsNullOrEmpty(cur); i++)
                        {
                            string candidate = ExistingDirectory(cur, "engine", "FMVs");
                            if (candidate != null)
                            {
                                fmvsBase = candidate;
                                break;
                            }
                            cur = Path.GetDirectoryName(cur);
                        }
                    }

                    if (fmvsBase == null)
                    {
                        // This last fallback may not exist on disk. It still gives a prefix to
                        // compare against.
                        try { fmvsBase = Path.GetFullPath(Path.Combine(gameRoot, "engine", "FMVs")); }
                        catch { fmvsBase = null; }
                    }

                    // A trailing separator keeps the prefix test exact. "C:\G\engine\FMVs\" does
                    // not match "C:\G\engine\FMVs2\a.avi".
                    if (!string.IsNullOrEmpty(fmvsBase) && !fmvsBase.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                        fmvsBase = fmvsBase + Path.DirectorySeparatorChar;

                    Trace.WriteLine($"FmvFileMonitor: watching FMVs under '{fmvsBase}'");
                }
                catch { fmvsBase = null; }
            }
            else
            {
                Trace.WriteLine("FmvFileMonitor: unable to determine game root; no FMV filtering will match.");
            }

            try
            {
                lock (_sessionLock)
                {
                    // Dispose may have run while the game root was being resolved. This check is
                    // repeated under the lock for that reason.
                    if (_disposed) throw new ObjectDisposedException(nameof(FmvFileMonitor));
                    _traceSession = new Microsoft.Diagnostics.Tracing.Session.TraceEventSession(_sessionInstanceName);
                    _traceSession.EnableKernelProvider(
                        KernelTraceEventParser.Keywords.FileIOInit |
                        KernelTraceEventParser.Keywords.FileIO);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvFileMonitor: failed to create TraceEventSession: {ex}");
                // A half-created session is torn down before rethrowing, so a failed Start leaves
                // nothing running.
                try { Stop(); } catch { }
                throw;
            }

            // The token is captured by every handler below. After Stop cancels it, handlers that
            // are still attached ignore any late events instead of forwarding them.
            _processingCts = new CancellationTokenSource();
            var token = _processingCts.Token;

            // Handle file create/open and reads; we capture the kernel
            // FileObject (if available) so we can keep a mapping
            // for correlated reads.
            _traceSession.Source.Kernel.FileIOCreate += data =>
            {
                try
                {
                    if (token.IsCancellationRequested) return;
                    if (data.ProcessID != targetPid) return;

                    var raw = data.FileName;
                    if (string.IsNullOrEmpty(raw)) return;
                    string path = NtDevicePathToDosPath(raw);
                    // If normalisation fails, the converted path is kept as is.
                    try { path = Path.GetFullPath(path); } catch { }

                    // Filter by the detected FMVs folder — require match when we have fmvsBase
                    if (string.IsNullOrEmpty(fmvsBase)) return;
                    if (!IsPathUnderFmvs(path, fmvsBase)) return;

                    string ext = Path.GetExtension(path);
                    // Only .avi files pass, compared without regard to case. A file with no
                    // extension is rejected.
                    if (string.IsNullOrEmpty(ext) || !ext.Equals(".avi", StringComparison.OrdinalIgnoreCase))
                        return;

                    // Try to read a FileObject if the event exposes it (not all versions do)
                    ulong fileObj = 0;
                    // Reading FileObject is guarded. A failure is treated as 0, meaning the file
                    // cannot be correlated.
                    try { fileObj = data.FileObject; } catch { fileObj = 0; }

                    // Normalize for display: prefer path relative to game root when available
                    string full = path;
                    try { full = new FileInfo(path).FullName; }
                    catch { full = path; }
                    string displayPath = full;
                    try
                    {
                        // The display path is relative to gameRoot when possible. For example,
                        // gameRoot "C:\Game" and full "C:\Game\engine\FMVs\intro.avi" give
                        // ".\engine\FMVs\intro.avi". TrimStart handles a root with or without a
                        // trailing separator.
                        if (!string.IsNullOrEmpty(gameRoot) && full.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            var rel = full.Substring(gameRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            displayPath = ".\\" + rel;
                        }
                        else if (!string.IsNullOrEmpty(fmvsBase) && full.StartsWith(fmvsBase, StringComparison.OrdinalIgnoreCase))
                        {
                            var rel = full.Substring(fmvsBase.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            displayPath = ".\\" + rel;
                        }
                    }
                    catch { }

                    // When the event carries a FileObject, an open alone is not reported. The path
                    // is parked until the first read on that object, so an open with no read
                    // before close is never forwarded. Without a FileObject there is nothing to
                    // correlate, so it is forwarded at once.
                    if (fileObj != 0)
                        _fileObjectToEntry[fileObj] = new FileEntry { Path = displayPath, Forwarded = false };
                    else
                        ForwardIfNotSeen(displayPath, onFileOpened);
                }
                catch { }
            };

            _traceSession.Source.Kernel.FileIORead += data =>
            {
                try
                {
                    if (token.IsCancellationRequested) return;
                    if (data.ProcessID != targetPid) return;

                    ulong fileObj = 0;
                    try { fileObj = data.FileObject; } catch { fileObj = 0; }
                    if (fileObj == 0) return; // can't correlate

                    // Forwarded makes each FileObject forward at most once, however many reads
                    // follow. ForwardIfNotSeen then dedupes by path across different FileObjects.
                    if (_fileObjectToEntry.TryGetValue(fileObj, out var entry) && !entry.Forwarded)
                    {
                        // mark forwarded and forward if path hasn't been seen via other events
                        entry.Forwarded = true;
                        // FileEntry is a class, so this stores the same reference that was just
                        // changed.
                        _fileObjectToEntry[fileObj] = entry;
                        ForwardIfNotSeen(entry.Path, onFileOpened);
                    }
                }
                catch { }
            };

            // Also remove bookkeeping when closed
            _traceSession.Source.Kernel.FileIOClose += data =>
            {
                try
                {
                    if (token.IsCancellationRequested) return;
                    if (data.ProcessID != targetPid) return;
                    ulong fileObj = 0; try { fileObj = data.FileObject; } catch { fileObj = 0; }
                    // Closing drops the mapping. A later reuse of the same FileObject value must
                    // see a fresh create before its reads are reported.
                    if (fileObj != 0) _fileObjectToEntry.TryRemove(fileObj, out _);
                }
                catch { }
            };

            // Start processing on a background task so Start is non-blocking.
                _processingTask = Task.Run(() =>
                {
                    try
                    {
                        // This call blocks for the life of the session. Handler callbacks run on
                        // this thread.
                        _traceSession.Source.Process(); // blocking call until stopped
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"FmvFileMonitor processing exception: {ex}");
                    }
                }, token);
        }

        private bool IsPathUnderFmvs(string path, string fmvsBase)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // fast check if caller provided a base
                if (!string.IsNullOrEmpty(fmvsBase) && path.StartsWith(fmvsBase, StringComparison.OrdinalIgnoreCase))
                    return true;

                // fallback heuristics: contains common FMVs folder names. Build
                // separators using Path.DirectorySeparatorChar to avoid escape
                // sequences in string literals.
                char sep = Path.DirectorySeparatorChar;
                string s1 = sep + "FMVs" + sep;
                if (path.IndexOf(s1, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                string s2 = sep + "engine" + sep + "FMVs" + sep;
                if (path.IndexOf(s2, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch { }

            return false;
        }

    private void ForwardIfNotSeen(string path, Action<string> onFileOpened)
    {
        if (string.IsNullOrEmpty(path)) return;

        var now = DateTime.UtcNow;

        // Check and update short-lived recent cache to avoid double-forwarding
        if (_recentSeen.TryGetValue(path, out var prev))
        {
            // This is a 30 second dedupe per path, ignoring case. For example, forwarded at t=0,
            // skipped at t=10 s, and forwarded again at t=31 s.
            if (now - prev < _recentTtl)
                return; // already forwarded recently
        }
        // The timestamp is written before the callback runs, so a callback that throws still
        // counts as forwarded.
        _recentSeen[path] = now;

        // Also track in the forwarded set
        _forwardedPaths[path] = true;

        // Opportunistic cleanup: remove stale recent entries every few seconds or when full
        try
        {
            // The sweep runs at most every 5 s, or at once when more than 1000 paths are cached.
            // It drops entries older than the 30 s TTL from both caches.
            if ((now - _lastRecentCleanup).TotalSeconds > RecentCleanupSeconds || _recentSeen.Count > 1000)
            {
                _lastRecentCleanup = now;
                // Enumerating a ConcurrentDictionary while removing from it does not throw.
                foreach (var kv in _recentSeen)
                {
                    if (now - kv.Value > _recentTtl)
                    {
                        _recentSeen.TryRemove(kv.Key, out _);
                        // Also remove from the forwarded set
                        _forwardedPaths.TryRemove(kv.Key, out _);
                    }
                }
            }
        }
        catch { }

        try { onFileOpened?.Invoke(path); }
        catch (Exception ex) { Trace.WriteLine($"ForwardIfNotSeen callback error: {ex}"); }
    }

        public void Stop()
        {
            if (_disposed) return;

            // Prevent concurrent Stop invocations
            lock (_sessionLock)
            {
                // A second Stop that arrives while one is running returns at once, without waiting
                // for the first to finish.
                if (_stopping) return;
                _stopping = true;
            }

            try
            {
                Trace.WriteLine("FmvFileMonitor: Stop requested.");

                // Cancel background processing so Source.Process() will return ASAP
                try { _processingCts?.Cancel(); } catch { }

                // 0) Ask TraceEvent to stop ANY active session that looks like ours (best-effort)
                try
                {
                    string[] actives = null;
                    try
                    {
                        actives = Microsoft.Diagnostics.Tracing.Session.TraceEventSession.GetActiveSessionNames().ToArray();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"FmvFileMonitor: GetActiveSessionNames failed: {ex}");
                    }

                    var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    if (actives != null)
                    {
                        foreach (var n in actives)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(n)) continue;

                                // If the name contains our prefix, ask TraceEvent to stop whichever session that is.
                                if (n.IndexOf(_traceSessionPrefix, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // Names can repeat in the active list. Each one is stopped
                                    // only once.
                                    if (!handled.Add(n))
                                    {
                                        Trace.WriteLine($"FmvFileMonitor: already requested TraceEventSession.Stop('{n}'), skipping duplicate.");
                                        continue;
                                    }

                                        try
                                        {
                                            Trace.WriteLine($"FmvFileMonitor: requesting TraceEventSession.Stop('{n}')");

                                            Microsoft.Diagnostics.Tracing.Session.TraceEventSession sess = null;
                                            try
                                            {
                                                sess = Microsoft.Diagnostics.Tracing.Session.TraceEventSession.GetActiveSession(n);
                                            }
                                            catch (FileNotFoundException fnf)
                                            {
                                                Trace.WriteLine($"FmvFileMonitor: TraceEventSession.GetActiveSession('{n}') FNFE: {fnf.Message} (ignored)");
                                            }
                                            catch (Exception ex)
                                            {
                                                Trace.WriteLine($"FmvFileMonitor: TraceEventSession.GetActiveSession('{n}') failed: {ex}");
                                            }

                                            if (sess != null)
                                            {
                                                try
                                                {
                                                    sess.Stop(noThrow: false);
                                                }
                                                catch (FileNotFoundException fnf) { Trace.WriteLine($"FmvFileMonitor: Stop('{n}') FNFE ignored: {fnf.Message}"); }
                                                catch (Exception ex) { Trace.WriteLine($"FmvFileMonitor: TraceEventSession.Stop('{n}') failed: {ex}"); }
                                            }
                                            else
                                            {
                                                Trace.WriteLine($"FmvFileMonitor: no TraceEventSession instance found for '{n}'.");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Trace.WriteLine($"FmvFileMonitor: TraceEventSession.Stop('{n}') failed: {ex}");
                                        }
                                }
                            }
                            catch { }
                        }
                    }

                    // Also ask the specific session we created (if present)
                    if (!string.IsNullOrEmpty(_sessionInstanceName))
                    {
                            try
                            {
                                // The instance name is usually already handled by the prefix sweep
                                // above. This avoids a second Stop on it.
                                if (!handled.Add(_sessionInstanceName))
                                {
                                    Trace.WriteLine($"FmvFileMonitor: specific instance '{_sessionInstanceName}' already requested/handled; skipping duplicate Stop.");
                                }
                            else
                            {
                                Trace.WriteLine($"FmvFileMonitor: requesting TraceEventSession.Stop('{_sessionInstanceName}')");
                                Microsoft.Diagnostics.Tracing.Session.TraceEventSession sess = null;
                                try
                                {
                                    sess = Microsoft.Diagnostics.Tracing.Session.TraceEventSession.GetActiveSession(_sessionInstanceName);
                                }
                                catch (FileNotFoundException fnf)
                                {
                                    Trace.WriteLine($"FmvFileMonitor: GetActiveSession('{_sessionInstanceName}') FNFE ignored: {fnf.Message}");
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine($"FmvFileMonitor: GetActiveSession('{_sessionInstanceName}') failed: {ex}");
                                }

                                if (sess != null)
                                {
                                    try
                                    {
                                        sess.Stop(noThrow: false);
                                    }
                                    catch (FileNotFoundException fnf) { Trace.WriteLine($"FmvFileMonitor: Stop('{_sessionInstanceName}') FNFE ignored: {fnf.Message}"); }
                                    catch (Exception ex) { Trace.WriteLine($"FmvFileMonitor: TraceEventSession.Stop('{_sessionInstanceName}') failed: {ex}"); }
                                }
                                else
                                {
                                    Trace.WriteLine($"FmvFileMonitor: no TraceEventSession instance found for '{_sessionInstanceName}'.");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"FmvFileMonitor: TraceEventSession.Stop('{_sessionInstanceName}') failed: {ex}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"FmvFileMonitor Stop: enumerating/stopping active sessions failed: {ex}");
                }

                // 1) Dispose our TraceEventSession object (if any).
                try
                {
                        if (_traceSession != null)
                    {
                        try
                        {
                            // Disposing the session ends Source.Process, which lets the processing
                            // task finish. It must happen before the wait below.
                            _traceSession.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"FmvFileMonitor Stop: Dispose traceSession failed: {ex}");
                        }
                        _traceSession = null;
                    }
                }
                catch (Exception ex) { Trace.WriteLine($"FmvFileMonitor Stop trace dispose error: {ex}"); }

                // 2) Wait briefly for the processing task to finish (handlers may run in callbacks)
                try
                {
                    if (_processingTask != null)
                    {
                        bool finished = false;
                        try
                        {
                            // The wait is capped at 5 s so Stop cannot hang on a stuck task.
                            finished = _processingTask.Wait(5000);
                        }
                        catch
                        {
                            finished = false;
                        }

                        if (!finished)
                        {
                            // Give a warning; the task reference is dropped below.
                            Trace.WriteLine("FmvFileMonitor Stop: processing task did not finish within timeout.");
                        }

                        _processingTask = null;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"FmvFileMonitor Stop: waiting processingTask failed: {ex}");
                    _processingTask = null;
                }

                // 3) Dispose CTS used for processing
                try { _processingCts?.Dispose(); } catch { }
                _processingCts = null;

                // 4) Clear fast caches
                _fileObjectToEntry.Clear();
                // The caches are cleared, so a restarted session reports files again even if they
                // were seen within the TTL.
                _forwardedPaths.Clear();
                _recentSeen.Clear();

                // Clear the session instance name so a new unique one will be created on next Start
                _sessionInstanceName = null;

                // Clear stopping flag so future Start/Stop calls can proceed
                lock (_sessionLock) { _stopping = false; }

                Trace.WriteLine("FmvFileMonitor: Stop completed.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"FmvFileMonitor Stop error: {ex}");
                // The flag is also reset on failure, so a later Stop is not locked out
                // permanently.
                lock (_sessionLock) { _stopping = false; }
            }
        }

        // Convenience: stop and start again for a new target process
        public void Restart(int targetPid, Action<string> onFileOpened, string gameRootOverride = null, int pauseMs = 200)
        {
            // Debounce repeated Restart calls: prevent a storm of restarts caused by
            // multiple processes starting/closing quickly. Compare last-restart ticks
            // atomically and skip if within throttle window.
            var now = DateTime.UtcNow.Ticks;
            long lastTicks = Interlocked.Read(ref _lastRestartTicks);
            var throttle = _restartThrottle.Ticks;
            while (true)
            {
                // Restarts within 1 s of the last accepted one are dropped. For example, last at
                // t=0 and called at t=0.4 s means skipped; called at t=1.2 s means it proceeds.
                if (now - lastTicks < throttle)
                {
                    Trace.WriteLine($"FmvFileMonitor: Restart skipped (throttled). now={DateTime.UtcNow:o} last={new DateTime(lastTicks):o}");
                    return;
                }

                // The compare-exchange loop lets only one concurrent caller claim the slot. A
                // loser retries with the winner's ticks and is then throttled.
                long prev = Interlocked.CompareExchange(ref _lastRestartTicks, now, lastTicks);
                if (prev == lastTicks)
                    break; // success

                lastTicks = prev; // retry with updated value
            }

            lock (_sessionLock)
            {
                try
                {
                    try
                    {
                        var stack = new StackTrace(skipFrames: 1, fNeedFileInfo: false);
                        Trace.WriteLine($"FmvFileMonitor: Restart requested from thread {Thread.CurrentThread.ManagedThreadId}.\nCaller stack:\n{stack}");
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"FmvFileMonitor: failed to capture caller stack for Restart: {ex}");
                    }

                    Trace.WriteLine("FmvFileMonitor: Restart requested.");
                    // Holding _sessionLock across Stop, the pause and Start keeps another Start
                    // from running in between.
                    Stop();
                    // A negative pause is treated as 0.
                    Thread.Sleep(Math.Max(0, pauseMs));
                    Start(targetPid, onFileOpened, gameRootOverride);
                    Trace.WriteLine("FmvFileMonitor: Restart completed.");
                    return;
                }
                catch (Exception ex)
                {
                    // Restart swallows failures, including the admin check from Start. Callers
                    // only see them in the trace output.
                    Trace.WriteLine($"FmvFileMonitor Restart error: {ex}");
                    return;
                }
            }
        }

        public void Dispose()
        {
            // The flag is set after Stop because Stop returns immediately once disposed.
            if (_disposed) return;
            Stop();
            _disposed = true;
        }

        // Try a few ways to obtain the process executable path:
        // 1) Use System.Diagnostics.Process
        // 2) Fallback to kernel32 OpenProcess + QueryFullProcessImageName
        private string TryGetProcessExecutablePath(int pid)
        {
            try
            {
                var p = Process.GetProcessById(pid);
                // MainModule can throw when access is denied or when the bitness differs. Those
                // cases fall through to the native query.
                try { return p.MainModule?.FileName; } catch { }
            }
            catch { }

            // Try opening with limited query rights first
            var hProc = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (hProc == IntPtr.Zero)
            {
                // Fallback to query info flag (may require admin rights on some configs)
                hProc = OpenProcess(PROCESS_QUERY_INFORMATION, false, pid);
            }

            if (hProc != IntPtr.Zero)
            {
                try
                {
                    // This holds up to 1024 chars.
                    var sb = new StringBuilder(1024);
                    // The size is in/out: the buffer length in characters going in, the length
                    // written coming back.
                    int size = sb.Capacity;
                    if (QueryFullProcessImageName(hProc, 0, sb, ref size))
                        return sb.ToString();
                }
                catch { }
                finally { CloseHandle(hProc); }
            }

            // Null tells Start to fall back to the application base directory.
            return null;
        }

        /// <summary>
        /// This is the path parked for a FileObject until its first read. Forwarded records whether
        /// it has been reported.
        /// </summary>
        private class FileEntry
        {
            public string Path;
            public bool Forwarded;
        }

        // --- NT device path -> DOS path conversion ---
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
        private const uint PROCESS_QUERY_INFORMATION = 0x00000400;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        private static string NtDevicePathToDosPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;

            // Only backslash-led kernel paths are candidates. Anything else is returned unchanged.
            if (path.Length < 2 || path[0] != '\\')
                return path;

            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Drive "C:\" becomes "C:", the form QueryDosDevice expects.
                    string letter = drive.Name.TrimEnd('\\');
                    var sb = new StringBuilder(260);
                    uint len = QueryDosDevice(letter, sb, sb.Capacity);
                    if (len == 0) continue;

                    string device = sb.ToString();
                    if (string.IsNullOrEmpty(device)) continue;

                    // If QueryDosDevice maps "C:" to "\Device\HarddiskVolume3", then
                    // "\Device\HarddiskVolume3\Game\a.avi" becomes "C:\Game\a.avi".
                    if (path.StartsWith(device, StringComparison.OrdinalIgnoreCase))
                    {
                        return letter + path.Substring(device.Length);
                    }
                }
            }
            catch { }

            // If no drive matches, the raw NT path is returned. It will then fail the FMVs prefix
            // test.
            return path;
        }
        // --- End NT conversion helpers ---

        // Index kernel FileObject -> FileEntry for correlating reads with paths.
        private readonly ConcurrentDictionary<ulong, FileEntry> _fileObjectToEntry = new ConcurrentDictionary<ulong, FileEntry>();

        // Fast short TTL cache to avoid immediate duplicate forwards for the same name
        private readonly ConcurrentDictionary<string, DateTime> _recentSeen = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This TTL also sets the dedupe window for each path.
        /// </summary>
        private readonly TimeSpan _recentTtl = TimeSpan.FromSeconds(30);

        // Record of paths forwarded during this session.
        private readonly ConcurrentDictionary<string, bool> _forwardedPaths = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // Opportunistic cleanup state
        private DateTime _lastRecentCleanup = DateTime.MinValue;
        private const int RecentCleanupSeconds = 5;

        // Lock so only one Stop executes at a time and Start/Stop can't interleave.
        private readonly object _sessionLock = new object();
        // volatile since Stop may inspect/reset while other threads read
        private volatile bool _stopping = false;

        // Debounce for Restart to avoid restart storms triggered by transient creates
        private long _lastRestartTicks = 0; // UTC ticks
        /// <summary>
        /// This is the minimum spacing between accepted Restart calls.
        /// </summary>
        private readonly TimeSpan _restartThrottle = TimeSpan.FromSeconds(1.0);

        // The active TraceEventSession
        private Microsoft.Diagnostics.Tracing.Session.TraceEventSession _traceSession;
        /// <summary>
        /// This is the prefix shared by every session name. Stop matches on it as a substring,
        /// ignoring case.
        /// </summary>
        private readonly string _traceSessionPrefix = "TombRaiderFmvSession";
        private string _sessionInstanceName = null;
        private Task _processingTask;
        private CancellationTokenSource _processingCts;

        private bool _disposed;

        /// <summary>
        /// Returns the full path only when the directory exists. Invalid parts give null instead of
        /// throwing.
        /// </summary>
        internal static string ExistingDirectory(params string[] parts)
        {
            try
            {
                // Combine the parts and return the full path if that directory exists.
                var full = Path.GetFullPath(Path.Combine(parts));
                return Directory.Exists(full) ? full : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
