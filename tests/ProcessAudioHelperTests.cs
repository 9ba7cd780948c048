/*
 * Exercises ProcessAudioHelper against a live PulseAudio server, using pactl's own listing as the
 * reference for each stream's mute state.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TOMBRAIDER_O.L.D;
using Xunit;

namespace Tests
{
    /// <summary>Muting a process's stream on the PulseAudio server that the test command starts.</summary>
    public class ProcessAudioHelperTests
    {
        [Fact]
        public void Mutes_a_playing_process_and_unmutes_it_all()
        {
            // paplay on /dev/zero plays silence without end, so the stream lasts until the test
            // kills it.
            using (var player = Process.Start("paplay", "--raw /dev/zero"))
            {
                try
                {
                    uint pid = (uint)player.Id;
                    // Polls up to 50 times, 100 ms apart, for the stream to appear before
                    // asserting.
                    for (int i = 0; i < 50 && StreamMute(pid) == null; i++) Thread.Sleep(100);
                    Assert.Equal("no", StreamMute(pid));

                    Assert.True(ProcessAudioHelper.TrySetProcessMuteWithFallback(pid, true));
                    Assert.Equal("yes", StreamMute(pid));

                    ProcessAudioHelper.UnmuteAll();
                    Assert.Equal("no", StreamMute(pid));
                }
                finally
                {
                    player.Kill();
                }
            }
        }

        [Fact]
        public void Pid_zero_and_a_process_without_a_stream_are_not_muted()
        {
            Assert.False(ProcessAudioHelper.SetProcessMute(0, true));
            // The test process plays nothing, so even the fallback finds no stream and returns
            // false.
            Assert.False(ProcessAudioHelper.TrySetProcessMuteWithFallback((uint)Process.GetCurrentProcess().Id, true));
        }

        /// <summary>"yes" or "no" from pactl for the stream of pid, null while it has none.</summary>
        private static string StreamMute(uint pid)
        {
            string mute = null;
            foreach (var line in Support.Run("pactl", "list sink-inputs").Split('\n').Select(l => l.Trim()))
            {
                // Mute comes before the properties in each sink input block, so the last value
                // seen belongs to the stream whose process id matches next.
                if (line.StartsWith("Mute: ")) mute = line.Substring(6);
                if (line == $"application.process.id = \"{pid}\"") return mute;
            }
            return null;
        }
    }
}
