/*
 * Applies the user's dictionary to texts in two ways: a whole-text lookup before machine
 * translation, and forced replacement of locked terms afterwards. Every call reads the
 * dictionary's live entry list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RhinoTranslatePlugin.Models;

namespace RhinoTranslatePlugin.Services
{
    public sealed class TerminologyService
    {
        private readonly TranslationDictionary _dictionary;

        public TerminologyService(TranslationDictionary dictionary)
        {
            _dictionary = dictionary;
        }

        public bool TryGetExactMatch(string source, out DictionaryEntry entry)
        {
            // Longest source comes first; because only trimmed, exact equality counts, ties keep
            // dictionary order and the first match wins.
            entry = _dictionary.Entries
                .OrderByDescending(x => x.Source.Length)
                .FirstOrDefault(x => Matches(x, source));

            return entry is not null;
        }

        /// <summary>
        /// Rewrites only the translated text: each locked entry's source is replaced by its target
        /// in entry order, so a later entry can rewrite an earlier entry's target.
        /// </summary>
        public string ApplyLockedTerms(string source, string translated)
        {
            var result = translated;
            foreach (var entry in GetLockedEntries())
            {
                result = Replace(result, entry.Source, entry.Target, entry.IgnoreCase);
            }

            return result;
        }

        public IEnumerable<DictionaryEntry> GetLockedEntries()
        {
            return _dictionary.Entries.Where(x => x.LockTerm && !string.IsNullOrWhiteSpace(x.Source));
        }

        private static bool Matches(DictionaryEntry entry, string source)
        {
            var comparison = entry.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return string.Equals(entry.Source.Trim(), source.Trim(), comparison);
        }

        private static string Replace(string input, string source, string target, bool ignoreCase)
        {
            if (string.IsNullOrWhiteSpace(source))
                return input;

            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var result = input;
            var index = result.IndexOf(source, comparison);
            while (index >= 0)
            {
                result = result.Remove(index, source.Length).Insert(index, target);
                // The search resumes after the inserted target so the target is not matched again;
                // for example, "wall Wall" with source "wall", target "Wand" and case ignored
                // becomes "Wand Wand".
                index = result.IndexOf(source, index + target.Length, comparison);
            }

            return result;
        }
    }
}
