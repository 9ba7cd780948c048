// Stand-in for NAudio's Core Audio sessions (NAudio.CoreAudioApi), for Linux: not Core Audio. It
// holds only what ProcessAudioHelper calls, over PulseAudio's pactl: the device is the default
// sink, its sessions are the sink inputs playing on it, a session's PID is its
// application.process.id, and Mute runs pactl set-sink-input-mute.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    public enum AudioSessionState { AudioSessionStateInactive, AudioSessionStateActive, AudioSessionStateExpired }

    public class MMDeviceEnumerator : IDisposable
    {
        /// <summary>Throws when no PulseAudio server answers, as NAudio does without a device.</summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            // dataFlow and role are ignored: the default PulseAudio sink is returned whatever is
            // asked, unlike NAudio, which passes both to Core Audio.
            string name = Pactl.Run("get-default-sink").Trim();
            string index = Pactl.Run("list short sinks").Split('\n').Select(l => l.Split('\t'))
                .FirstOrDefault(f => f.Length > 1 && f[1] == name)?[0];
            if (index == null) throw new InvalidOperationException($"default sink '{name}' not listed");
            return new MMDevice(index);
        }

        public void Dispose() { }
    }

    public class MMDevice : IDisposable
    {
        internal MMDevice(string sinkIndex) => AudioSessionManager = new AudioSessionManager(sinkIndex);

        public AudioSessionManager AudioSessionManager { get; }

        public void Dispose() { }
    }

    public class AudioSessionManager
    {
        private readonly string _sinkIndex;

        internal AudioSessionManager(string sinkIndex) => _sinkIndex = sinkIndex;

        /// <summary>Read anew at each call, as the sink inputs come and go.</summary>
        public SessionCollection Sessions
        {
            get
            {
                var sessions = new List<AudioSessionControl>();
                AudioSessionControl current = null;
                foreach (var raw in Pactl.Run("list sink-inputs").Split('\n'))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("Sink Input #", StringComparison.Ordinal))
                        sessions.Add(current = new AudioSessionControl { Index = line.Substring("Sink Input #".Length) });
                    else if (current == null) continue;
                    else if (line.StartsWith("Sink: ", StringComparison.Ordinal)) current.Sink = line.Substring(6);
                    else if (line.StartsWith("Corked: ", StringComparison.Ordinal)) current.Corked = line.EndsWith("yes", StringComparison.Ordinal);
                    else if (line.StartsWith("Mute: ", StringComparison.Ordinal)) current.Muted = line.EndsWith("yes", StringComparison.Ordinal);
                    else if (line.StartsWith("application.process.id = ", StringComparison.Ordinal)) current.GetProcessID = uint.Parse(Value(line));
                    else if (line.StartsWith("application.name = ", StringComparison.Ordinal)) current.DisplayName = Value(line);
                }
                return new SessionCollection(sessions.Where(s => s.Sink == _sinkIndex).ToList());
            }
        }

        private static string Value(string line) => line.Substring(line.IndexOf('=') + 1).Trim().Trim('"');
    }

    public class SessionCollection
    {
        private readonly List<AudioSessionControl> _sessions;

        internal SessionCollection(List<AudioSessionControl> sessions) => _sessions = sessions;

        public int Count => _sessions.Count;

        public AudioSessionControl this[int index] => _sessions[index];
    }

    public class AudioSessionControl : IDisposable
    {
        internal string Index, Sink;
        internal bool Corked, Muted;

        public uint GetProcessID { get; internal set; }

        public string DisplayName { get; internal set; }

        public string GetSessionInstanceIdentifier => "pulse-sink-input-" + Index;

        /// <summary>
        /// Only Active or Inactive come out here, chosen by the corked flag, and
        /// AudioSessionStateExpired is never given, unlike NAudio, which reports the state Core
        /// Audio holds.
        /// </summary>
        public AudioSessionState State => Corked ? AudioSessionState.AudioSessionStateInactive : AudioSessionState.AudioSessionStateActive;

        public SimpleAudioVolume SimpleAudioVolume => new SimpleAudioVolume(this);

        public void Dispose() { }
    }

    public class SimpleAudioVolume
    {
        private readonly AudioSessionControl _session;

        internal SimpleAudioVolume(AudioSessionControl session) => _session = session;

        /// <summary>Reads the state listed with the session; setting it runs set-sink-input-mute.</summary>
        public bool Mute
        {
            // Gives the mute state listed when Sessions was read, not the current one, unlike
            // NAudio, which asks Core Audio at each get.
            get => _session.Muted;
            set
            {
                Pactl.Run($"set-sink-input-mute {_session.Index} {(value ? 1 : 0)}");
                _session.Muted = value;
            }
        }
    }

    internal static class Pactl
    {
        /// <summary>Runs pactl in the C locale; throws when it fails, e.g. with no server.</summary>
        internal static string Run(string arguments)
        {
            var psi = new ProcessStartInfo("pactl", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["LC_ALL"] = "C";
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException($"pactl {arguments} failed ({p.ExitCode})");
                return output;
            }
        }
    }
}
