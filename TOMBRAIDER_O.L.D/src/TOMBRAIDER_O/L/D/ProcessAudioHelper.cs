using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;

namespace TOMBRAIDER_O.L.D
{
    /// <summary>
    /// Mutes or unmutes a process's audio sessions on the default render endpoint only; sessions
    /// the process has on other devices are not touched.
    /// </summary>
    public static class ProcessAudioHelper
    {
        /// <summary>
        /// Set of PIDs this helper muted, used as a concurrent set (the byte value is ignored) so
        /// UnmuteAll can restore them. A PID is added only when a mute actually succeeded.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, byte> _mutedPids = new ConcurrentDictionary<uint, byte>();

        // Default retry parameters
        private const int DefaultRetryAttempts = 8;
        /// <summary>
        /// With 8 attempts and 7 sleeps between them, a failed retry run blocks the calling thread
        /// for at least 7 × 120 = 840 ms.
        /// </summary>
        private const int DefaultRetryDelayMs = 120;

        /// <summary>
        /// Mute or unmute audio for the given PID. Returns true if a session was found and its mute was set.
        /// </summary>
        public static bool SetProcessMute(uint pid, bool mute)
        {
            // PID 0 never owns an audio session, and sessions whose PID can't be read are also
            // mapped to 0 below, so it must not be matched.
            if (pid == 0) return false;

            try
            {
                using (var device = GetDefaultRenderDevice())
                {
                    if (device == null)
                    {
                        // No device means the PID can't be checked, so only drop its tracking when
                        // the process is gone.
                        TryRemoveMutedTrackingIfProcessDead(pid);
                        return false;
                    }

                    var sessions = device.AudioSessionManager?.Sessions;
                    if (sessions == null)
                    {
                        TryRemoveMutedTrackingIfProcessDead(pid);
                        return false;
                    }

                    bool sessionFound = false;
                    bool muteSet = false;

                    // Every session is visited rather than stopping at the first match, because
                    // one process can own several sessions and all of them must be set.
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        try
                        {
                            using (var s = sessions[i])
                            {
                                uint sessionPid = 0;
                                // A session whose PID can't be read becomes 0, which never equals
                                // a non-zero pid, so it is skipped.
                                try { sessionPid = s.GetProcessID; } catch { sessionPid = 0; }

                                if (sessionPid != pid) continue;

                                // Marks a match even if setting the volume fails below, so a found
                                // but unmutable session does not trigger the stale-PID cleanup.
                                sessionFound = true;

                                try
                                {
                                    var vol = s.SimpleAudioVolume;
                                    if (vol != null)
                                    {
                                        vol.Mute = mute;
                                        muteSet = true;
                                    }
                                }
                                catch (Exception)
                                {
                                    // ignore individual failure and continue looking at other sessions
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // continue with other sessions
                        }
                    }

                    // Track pids we muted so we can unmute on shutdown
                    if (muteSet)
                    {
                        // Unmuting removes the PID so UnmuteAll won't touch it again; muting twice
                        // is harmless because TryAdd ignores duplicates.
                        if (mute) _mutedPids.TryAdd(pid, 0);
                        else _mutedPids.TryRemove(pid, out _);
                        return true;
                    }

                    // If we didn't find any session matching the pid, walk all sessions for diagnostics.
                    if (!sessionFound)
                    {
                        // Was there a stale tracked pid? If process is dead, cleanup
                        TryRemoveMutedTrackingIfProcessDead(pid);

                        try
                        {
                            // The dump reads each session's fields but does not record them
                            // anywhere.
                            DumpAllAudioSessions(highlightPid: pid);
                        }
                        catch (Exception) { /* ignore diagnostics failure */ }
                    }

                    // Reached when sessions matched but none could be set, or when none matched.
                    return false;
                }
            }
            catch (Exception)
            {
                // device enumeration may fail at early-run time - return false and allow retry by caller
                return false;
            }
        }

        /// <summary>
        /// Try to set mute with retries (useful right after launching a process).
        /// Returns true if any attempt succeeded.
        /// </summary>
        public static bool TrySetProcessMuteWithRetry(uint pid, bool mute)
        {
            for (int attempt = 1; attempt <= DefaultRetryAttempts; attempt++)
            {
                try
                {
                    // SetProcessMute already catches its own exceptions; this catch only guards
                    // the retry loop.
                    if (SetProcessMute(pid, mute)) return true;
                }
                catch (Exception)
                {
                    // swallow and retry
                }

                // No sleep after the last attempt, so a failure returns right away.
                if (attempt < DefaultRetryAttempts)
                {
                    Thread.Sleep(DefaultRetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Try set mute by PID with retries, then one final direct attempt.
        /// </summary>
        public static bool TrySetProcessMuteWithFallback(uint pid, bool mute)
        {
            // 1) try normal PID-based session API with retries
            try
            {
                if (TrySetProcessMuteWithRetry(pid, mute)) return true;
            }
            catch (Exception)
            {
                // ignore and continue to fallback
            }

            // 2) fallback: one last direct attempt
            try
            {
                // With the retries already made, this is a ninth attempt without any delay before
                // it.
                return SetProcessMute(pid, mute);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ---------------- Internal helpers ----------------

        private static MMDevice GetDefaultRenderDevice()
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // Render + Multimedia selects the default playback device, which is the one
                // sessions are listed from.
                return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void TryRemoveMutedTrackingIfProcessDead(uint pid)
        {
            try
            {
                Process proc = null;
                // GetProcessById throws ArgumentException when no such process exists, which is
                // treated as dead.
                try { proc = Process.GetProcessById((int)pid); } catch (ArgumentException) { proc = null; }
                // HasExited can throw for processes this one may not inspect; the outer catch then
                // keeps the PID tracked.
                using (proc)
                {
                    if (proc == null || proc.HasExited)
                    {
                        // process is dead — remove from muted list
                        _mutedPids.TryRemove(pid, out _);
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        private static void DumpAllAudioSessions(uint? highlightPid = null)
        {
            try
            {
                using (var device = GetDefaultRenderDevice())
                {
                    if (device == null) return;
                    var sessions = device.AudioSessionManager?.Sessions;
                    if (sessions == null) return;

                    for (int i = 0; i < sessions.Count; i++)
                    {
                        try
                        {
                            using (var s = sessions[i])
                            {
                                uint sessionPid = 0;
                                try { sessionPid = s.GetProcessID; } catch { sessionPid = 0; }

                                string display = "(no display)";
                                try { display = s.DisplayName ?? display; } catch { }

                                string sessionInstanceId = null;
                                try { sessionInstanceId = s.GetSessionInstanceIdentifier; } catch { }

                                string stateString = null;
                                try { stateString = s.State.ToString(); } catch { }
                            }
                        }
                        catch (Exception)
                        {
                            // ignore and continue dump
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Call on shutdown to unmute all processes we changed.
        /// </summary>
        public static void UnmuteAll()
        {
            try
            {
                // Removing keys while enumerating is allowed on ConcurrentDictionary and does not
                // throw.
                foreach (var pid in _mutedPids.Keys)
                {
                    try
                    {
                        SetProcessMute(pid, false);
                    }
                    catch { }
                    // Removed even when the unmute fails, so each PID gets only one try at
                    // shutdown.
                    _mutedPids.TryRemove(pid, out _);
                }
            }
            catch
            {
                // swallow all errors at shutdown
            }
        }
    }
}
