/*
 * Unit tests of the log and file helpers: FmvLogExtractor pulling movie paths from wrapper logs,
 * DetailedTraceListener's file naming and line prefixes, and FmvLauncher's path resolution and its
 * refusal to start a missing movie. They run on temporary folders and captured trace output, with
 * no game or player.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TOMBRAIDER_O.L.D;
using TraceEventSamples;
using Xunit;

namespace Tests
{
    public class FmvLogExtractorTests
    {
        [Fact]
        public void Extracts_unique_fmv_paths_in_order_from_a_log_file()
        {
            var log = Path.Combine(Support.TempFolder(), "wrapper.log");
            // Cases: a fully stamped line, a non-movie .tr4 file, a lower-case tag with no space
            // before the colon whose path repeats the first one in other case and slashes,
            // followed by extra text, an unrelated line, and a tag with extra spaces and forward
            // slashes.
            File.WriteAllLines(log, new[]
            {
                @"[2026-08-01 10:00:00.000] [Thread#5] [ETW] Jeu a ouvert : C:\Game\engine\FMVs\intro.avi",
                @"[ETW] Jeu a ouvert : C:\Game\data\level1.tr4",
                @"[ETW] jeu a ouvert: c:/game/engine/fmvs/INTRO.avi [ETW] read",
                @"MainWindow: game process started (PID=42).",
                @"[ETW]Jeu a ouvert :   .\engine/FMVs/outro.avi",
            });

            // Only the first spelling of intro.avi is expected, because the third line is not a
            // second entry once case and slash direction are ignored; outro.avi comes out with its
            // slashes turned into backslashes.
            Assert.Equal(new[] { @"C:\Game\engine\FMVs\intro.avi", @".\engine\FMVs\outro.avi" }, FmvLogExtractor.ExtractFmvPathsFromFile(log));
        }

        [Fact]
        public void Missing_file_no_match_and_summary()
        {
            var folder = Support.TempFolder();
            var missing = Path.Combine(folder, "absent.log");
            // The extractor throws on a missing file, while PrintFmvSummary turns the same case
            // into a one-line message.
            Assert.Throws<FileNotFoundException>(() => FmvLogExtractor.ExtractFmvPathsFromFile(missing));
            Assert.Equal(new[] { "Erreur : Fichier de log introuvable." }, Summary(missing));

            var empty = Path.Combine(folder, "empty.log");
            File.WriteAllText(empty, "[ETW] Jeu a ouvert : C:\\Game\\engine\\audio\\001.wav\n");
            Assert.Equal(new[] { "Aucun fichier FMV trouvé dans le log." }, Summary(empty));

            var two = Path.Combine(folder, "two.log");
            File.WriteAllText(two, "[ETW] Jeu a ouvert : .\\FMVs\\a.avi\n[ETW] Jeu a ouvert : .\\FMVs\\b.avi\n");
            // The summary is a header with the count, followed by each path indented by two
            // spaces.
            Assert.Equal(new[] { "FMV trouvés (2) :", "  .\\FMVs\\a.avi", "  .\\FMVs\\b.avi" }, Summary(two));
        }

        private static string[] Summary(string log)
        {
            var output = new StringWriter();
            FmvLogExtractor.PrintFmvSummary(log, output);
            // RemoveEmptyEntries drops the empty entry that the trailing newline would leave.
            return output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public class DetailedTraceListenerTests
    {
        [Fact]
        public void Writes_a_stamped_log_with_prefixed_lines_after_the_header()
        {
            var folder = Path.Combine(Support.TempFolder(), "logs");
            string path;
            using (var listener = new DetailedTraceListener(folder))
            {
                path = listener.LogFilePath;
                listener.WriteSystemHeader();
                listener.Write("part one, ");
                listener.Write("part two");
                // WriteLine with an empty string ends the line that the two Writes built.
                listener.WriteLine("");
                listener.WriteLine("last line");
            }

            // The file name carries the start time as yyyyMMdd-HHmmss, and the file sits directly
            // in the given folder, which the test never creates.
            Assert.Matches(@"wrapper-\d{8}-\d{6}\.log$", path);
            Assert.Equal(folder, Path.GetDirectoryName(path));
            var lines = File.ReadAllLines(path);
            var prefix = new Regex(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] \[Thread#\d+\] ");
            // Every line, header included, begins with a millisecond timestamp and the id of the
            // writing thread.
            Assert.All(lines, l => Assert.Matches(prefix, l));
            var text = lines.Select(l => prefix.Replace(l, "")).ToArray();
            Assert.Equal("========================================", text[0]);
            Assert.StartsWith("=== Wrapper log started: ", text[1]);
            Assert.Equal("========================================", text[2]);
            // Two Writes in a row share one prefix.
            Assert.Contains(text, l => l.StartsWith("part one, part two"));
            Assert.Equal("last line", text.Last());
        }
    }

    public class FmvLauncherTests
    {
        [Fact]
        public void Resolves_paths_against_the_startup_folder()
        {
            Assert.Equal("/movies/intro.avi", FmvLauncher.MakePathRelativeToStartup("/movies/intro.avi", "/game"));
            Assert.Equal("/game/FMVs/intro.avi", FmvLauncher.MakePathRelativeToStartup("FMVs/intro.avi", "/game"));
        }

        [Fact]
        public void Launch_of_a_missing_movie_starts_nothing()
        {
            using (var trace = new TraceCapture())
            {
                // A relative path that does not exist is reported in the trace, and no mpv start
                // is logged.
                new FmvLauncher(null, 0).Launch("FMVs/absent.avi", true);
                Assert.Contains(trace.Lines, l => l.StartsWith("FmvLauncher.Launch: fichier introuvable: 'FMVs/absent.avi'"));
                Assert.DoesNotContain(trace.Lines, l => l.Contains("mpv demarre"));
            }
        }
    }
}
