using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TraceEventSamples
{
    /// <summary>
    /// Extrait les chemins de fichiers FMV depuis les lignes "Jeu a ouvert"
    /// d'un fichier journal.
    /// </summary>
    public static class FmvLogExtractor
    {
        // Capture le chemin (contenant FMVs\ ou FMVs/) qui suit "Jeu a ouvert :".
        // Le suffixe " [ETW]" final est exclu du résultat.
        private static readonly Regex _fmvRx = new Regex(
            @"\[ETW\]\s*Jeu a ouvert\s*:\s*(.+?FMVs[\\/].*?)(?:\s*\[ETW\].*)?$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Lit le fichier et retourne la liste des chemins de fichiers FMV uniques
        /// trouvés via la balise [ETW].
        /// </summary>
        public static IList<string> ExtractFmvPathsFromFile(string logFilePath)
        {
            // File.Exists is also false for a null or empty path, so those cases raise
            // FileNotFoundException as well.
            if (!File.Exists(logFilePath))
                throw new FileNotFoundException("Fichier de log introuvable.", logFilePath);

            // ToList drains the lazy sequence here, so the file is read and closed before
            // returning.
            return ExtractFmvPathsFromLines(File.ReadLines(logFilePath)).ToList();
        }

        /// <summary>
        /// Version streaming : retourne les chemins de manière lazy, sans charger
        /// tout le fichier en mémoire.
        /// </summary>
        public static IEnumerable<string> ExtractFmvPathsFromLines(IEnumerable<string> lines)
        {
            // A null sequence yields an empty result instead of throwing.
            if (lines == null) yield break;

            // Case-insensitive, so "FMVs/Intro.bik" and "fmvs\intro.bik" count as one; the first
            // spelling seen is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;

                var m = _fmvRx.Match(raw);
                if (!m.Success) continue;

                var path = m.Groups[1].Value.Trim();

                // Retirer un éventuel suffixe " [ETW]" résiduel
                var etwIdx = path.IndexOf(" [ETW]", StringComparison.OrdinalIgnoreCase);
                if (etwIdx >= 0) path = path.Substring(0, etwIdx).Trim();

                // Normaliser les séparateurs (optionnel, pour homogénéiser /)
                path = path.Replace('/', '\\').Trim();

                if (path.Length == 0) continue;
                if (!seen.Add(path)) continue;

                yield return path;
            }
        }

        /// <summary>
        /// Affiche les résultats dans la sortie fournie (la console par défaut).
        /// </summary>
        public static void PrintFmvSummary(string logFilePath, TextWriter output = null)
        {
            output = output ?? Console.Out;

            IList<string> list;
            try
            {
                list = ExtractFmvPathsFromFile(logFilePath);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file, becomes one output line; nothing is
                // rethrown.
                output.WriteLine("Erreur : {0}", ex.Message);
                return;
            }

            if (list.Count == 0)
            {
                output.WriteLine("Aucun fichier FMV trouvé dans le log.");
                return;
            }

            output.WriteLine("FMV trouvés ({0}) :", list.Count);
            foreach (var path in list)
                output.WriteLine("  {0}", path);
        }
    }
}
