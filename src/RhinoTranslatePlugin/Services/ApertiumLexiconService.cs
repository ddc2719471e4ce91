/*
 * Downloads Apertium bilingual .dix dictionaries, flattens their left/right entry pairs into one
 * tab-separated file per language pair, and looks up whole-phrase translations from those files.
 * Imports run DownloadPairAsync, which resolves a URL from the known list, then
 * ImportFromUrlAsync, which downloads with a branch-name fallback on 404 and stages a temporary
 * file. ImportFromFile then parses it with ParseDix and writes the sorted pairs to the path from
 * PairPath. TryTranslate rereads that file through LoadPairMap on every call. All methods share
 * the root directory, which EnsureRoot creates on demand, and one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace RhinoTranslatePlugin.Services
{
    /// <summary>
    /// Immutable description of one downloadable dictionary: display label, source and target
    /// language codes, and the raw .dix URL.
    /// </summary>
    public sealed class KnownApertiumUrl
    {
        public KnownApertiumUrl(string label, string sourceLanguage, string targetLanguage, string url)
        {
            Label = label;
            SourceLanguage = sourceLanguage;
            TargetLanguage = targetLanguage;
            Url = url;
        }

        public string Label { get; }

        public string SourceLanguage { get; }

        public string TargetLanguage { get; }

        public string Url { get; }
    }

    public static class ApertiumLexiconService
    {
        /// <summary>
        /// A single client shared by all downloads instead of one per request.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        /// <summary>
        /// Every pair file and temporary download lives in an "apertium" subfolder of the plugin
        /// store root.
        /// </summary>
        public static string RootDirectory => Path.Combine(PluginStore.RootDirectory, "apertium");

        /// <summary>
        /// Supplies URLs to DownloadPairAsync and pairs to GetPreferredPairs; callers' language
        /// codes are matched against these ignoring case.
        /// </summary>
        public static IReadOnlyList<KnownApertiumUrl> KnownUrls { get; } = new List<KnownApertiumUrl>
        {
            new("English -> German", "en", "de", "https://raw.githubusercontent.com/apertium/apertium-eng-deu/master/apertium-eng-deu.eng-deu.dix"),
            new("German -> English", "de", "en", "https://raw.githubusercontent.com/apertium/apertium-eng-deu/master/apertium-eng-deu.deu-eng.dix"),
            new("English -> French", "en", "fr", "https://raw.githubusercontent.com/apertium/apertium-eng-fra/master/apertium-eng-fra.eng-fra.dix"),
            new("French -> English", "fr", "en", "https://raw.githubusercontent.com/apertium/apertium-eng-fra/master/apertium-eng-fra.fra-eng.dix"),
            new("English -> Dutch", "en", "nl", "https://raw.githubusercontent.com/apertium/apertium-eng-nld/master/apertium-eng-nld.eng-nld.dix"),
            new("Dutch -> English", "nl", "en", "https://raw.githubusercontent.com/apertium/apertium-eng-nld/master/apertium-eng-nld.nld-eng.dix")
        };

        /// <summary>
        /// Installed pairs are inferred from file names: any .tsv whose name contains a hyphen
        /// counts, so "en-de.tsv" yields "en-de". Temporary downloads end in .dix and are never
        /// listed.
        /// </summary>
        public static IReadOnlyCollection<string> GetInstalledPairKeys()
        {
            EnsureRoot();
            return Directory.GetFiles(RootDirectory, "*.tsv")
                .Select(x => Path.GetFileNameWithoutExtension(x) ?? string.Empty)
                .Where(x => x.Contains("-"))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        public static IEnumerable<(string sourceLanguage, string targetLanguage)> GetPreferredPairs()
        {
            // Distinct drops repeated directions so each pair is offered once.
            return KnownUrls.Select(x => (x.SourceLanguage, x.TargetLanguage)).Distinct();
        }

        public static Task DownloadPairAsync(
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken,
            IProgress<string> progress = null)
        {
            // Matching ignores case, so ("EN", "de") finds the English -> German entry; an unknown
            // pair throws synchronously rather than returning a faulted task.
            var known = KnownUrls.FirstOrDefault(x =>
                string.Equals(x.SourceLanguage, sourceLanguage, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.TargetLanguage, targetLanguage, StringComparison.OrdinalIgnoreCase));
            if (known == null)
            {
                throw new InvalidOperationException($"No known Apertium URL for {sourceLanguage}-{targetLanguage}.");
            }

            return ImportFromUrlAsync(sourceLanguage, targetLanguage, known.Url, cancellationToken, progress);
        }

        public static bool HasInstalledPair(string sourceLanguage, string targetLanguage)
        {
            // Trimming and lowercasing aligns the key with the lowercase file name, e.g. (" EN ",
            // "De") gives "en-de".
            var key = $"{sourceLanguage.Trim().ToLowerInvariant()}-{targetLanguage.Trim().ToLowerInvariant()}";
            return GetInstalledPairKeys().Contains(key);
        }

        /// <summary>
        /// Blank input, a missing pair file or an unknown phrase all return false with an empty
        /// string; the whole trimmed text is one lookup key, with no splitting into words.
        /// </summary>
        public static bool TryTranslate(string sourceLanguage, string targetLanguage, string sourceText, out string translated)
        {
            translated = string.Empty;
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                return false;
            }

            // Parses the full pair file on every call; nothing is cached between lookups.
            var map = LoadPairMap(sourceLanguage, targetLanguage);
            var key = sourceText.Trim();
            // The map compares keys ignoring case, so "Haus" also matches a stored "haus".
            if (map.TryGetValue(key, out translated))
            {
                return true;
            }

            var lower = key.ToLowerInvariant();
            return map.TryGetValue(lower, out translated);
        }

        public static async Task ImportFromUrlAsync(
            string sourceLanguage,
            string targetLanguage,
            string url,
            CancellationToken cancellationToken,
            IProgress<string> progress = null)
        {
            EnsureRoot();
            progress?.Report($"Downloading Apertium file: {url}");
            var xml = await DownloadWithFallbackAsync(url, cancellationToken, progress).ConfigureAwait(false);
            // Stops a cancelled import after the download but before anything is written to disk.
            cancellationToken.ThrowIfCancellationRequested();

            // A GUID name keeps concurrent imports from overwriting each other's staging file.
            var tempPath = Path.Combine(RootDirectory, $"tmp-{Guid.NewGuid():N}.dix");
            File.WriteAllText(tempPath, xml);
            try
            {
                ImportFromFile(sourceLanguage, targetLanguage, tempPath, progress);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the import's own exception
                // or result.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // Ignore cleanup failures.
                }
            }
        }

        /// <summary>
        /// Tries the URL once; only a 404 triggers one retry with the branch segment swapped. Any
        /// other failure status, or a failed retry, throws InvalidOperationException carrying the
        /// numeric status code.
        /// </summary>
        private static async Task<string> DownloadWithFallbackAsync(
            string url,
            CancellationToken cancellationToken,
            IProgress<string> progress)
        {
            using var response = await HttpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                var fallback = GetMainMasterFallback(url);
                // When no branch segment was found, the fallback equals the URL, and the code
                // falls through to the original error.
                if (!string.IsNullOrWhiteSpace(fallback) && !string.Equals(fallback, url, StringComparison.OrdinalIgnoreCase))
                {
                    progress?.Report($"Primary URL missing (404). Trying fallback: {fallback}");
                    using var fallbackResponse = await HttpClient.GetAsync(fallback, cancellationToken).ConfigureAwait(false);
                    if (fallbackResponse.IsSuccessStatusCode)
                    {
                        return await fallbackResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }

                    throw new InvalidOperationException(
                        $"Apertium URL failed. HTTP {(int)fallbackResponse.StatusCode} for fallback URL.");
                }
            }

            throw new InvalidOperationException(
                $"Apertium URL failed. HTTP {(int)response.StatusCode}");
        }

        /// <summary>
        /// Detection ignores case but Replace is case-sensitive, so a "/Master/" segment leaves the
        /// URL unchanged, which the caller treats as having no fallback. Example:
        /// ".../apertium-eng-deu/master/x.dix" becomes ".../apertium-eng-deu/main/x.dix".
        /// </summary>
        private static string GetMainMasterFallback(string url)
        {
            if (url.AsSpan().Contains("/master/".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return url.Replace("/master/", "/main/");
            }

            if (url.AsSpan().Contains("/main/".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return url.Replace("/main/", "/master/");
            }

            return url;
        }

        public static void ImportFromFile(string sourceLanguage, string targetLanguage, string dixFilePath, IProgress<string> progress = null)
        {
            EnsureRoot();

            if (!File.Exists(dixFilePath))
            {
                throw new FileNotFoundException("Apertium .dix file not found", dixFilePath);
            }

            progress?.Report($"Parsing {Path.GetFileName(dixFilePath)}...");
            // The parsed map is built fully in memory before the output file is opened.
            var entries = ParseDix(dixFilePath);
            var output = PairPath(sourceLanguage, targetLanguage);
            // Opened with append false, so a re-import replaces the previous pair file entirely.
            using (var writer = new StreamWriter(output, false))
            {
                foreach (var pair in entries.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // One key and value per line, separated by a tab; LoadPairMap reads back only
                    // the first two fields.
                    writer.WriteLine($"{pair.Key}\t{pair.Value}");
                }
            }

            progress?.Report($"Imported {entries.Count} entries to {output}");
        }

        /// <summary>
        /// Does nothing when the pair was never installed.
        /// </summary>
        public static void RemovePair(string sourceLanguage, string targetLanguage)
        {
            var path = PairPath(sourceLanguage, targetLanguage);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static Dictionary<string, string> ParseDix(string filePath)
        {
            // Keys compare ignoring case, so the first entry for a word in any casing wins and
            // later translations of it are dropped.
            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // DTDs are skipped and no resolver is set, so no external entity or DTD is fetched
            // while loading.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            XDocument doc;
            using (var reader = XmlReader.Create(filePath, readerSettings))
            {
                doc = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            }

            // Matches "e", "l" and "r" by local name with no namespace. Value concatenates only
            // text content, so <l>house<s n="n"/></l> yields "house".
            var entries = doc.Descendants("e");
            foreach (var entry in entries)
            {
                var left = entry.Descendants("l").FirstOrDefault()?.Value?.Trim() ?? string.Empty;
                var right = entry.Descendants("r").FirstOrDefault()?.Value?.Trim() ?? string.Empty;
                // Entries lacking either side, such as one-sided or tag-only entries, are skipped.
                if (left.Length == 0 || right.Length == 0)
                {
                    continue;
                }

                if (!dictionary.ContainsKey(left))
                {
                    dictionary[left] = right;
                }

                // Stores a lowercase variant only when the case-insensitive map has no equal key
                // yet.
                var lowerKey = left.ToLowerInvariant();
                if (!dictionary.ContainsKey(lowerKey))
                {
                    dictionary[lowerKey] = right;
                }
            }

            return dictionary;
        }

        private static Dictionary<string, string> LoadPairMap(string sourceLanguage, string targetLanguage)
        {
            var path = PairPath(sourceLanguage, targetLanguage);
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Streams line by line rather than loading the whole file at once.
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Fields beyond the second are ignored; lines with no tab are skipped.
                var parts = line.Split('\t');
                if (parts.Length < 2)
                {
                    continue;
                }

                var key = parts[0].Trim();
                var value = parts[1].Trim();
                if (key.Length == 0 || value.Length == 0)
                {
                    continue;
                }

                // On duplicate keys the earlier line wins, matching ParseDix's first-wins rule.
                if (!map.ContainsKey(key))
                {
                    map[key] = value;
                }
            }

            return map;
        }

        /// <summary>
        /// Builds "source-target.tsv" in lowercase and creates the root as a side effect, so
        /// callers can write to the path straight away.
        /// </summary>
        private static string PairPath(string sourceLanguage, string targetLanguage)
        {
            EnsureRoot();
            var fileName = $"{sourceLanguage.ToLowerInvariant()}-{targetLanguage.ToLowerInvariant()}.tsv";
            return Path.Combine(RootDirectory, fileName);
        }

        private static void EnsureRoot()
        {
            // CreateDirectory does nothing if the folder already exists, so this is cheap to call
            // before every file operation.
            Directory.CreateDirectory(RootDirectory);
        }
    }
}
