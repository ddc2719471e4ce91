/*
 * Writes the user's manual translations into the stored dictionary when the settings allow it, and
 * returns how many entries it wrote or updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RhinoTranslatePlugin.Models;

namespace RhinoTranslatePlugin.Services
{
    public static class DictionaryOverrideService
    {
        public static int SaveOverrides(IEnumerable<TranslationItem> items, string sourceLanguage, string targetLanguage)
        {
            // When the setting is off, the dictionary is not even loaded.
            if (!PluginStore.LoadSettings().SaveOverridesToDictionary)
            {
                return 0;
            }

            var dictionary = PluginStore.LoadDictionary();
            var saved = 0;
            foreach (var item in items)
            {
                var source = item.SourceText?.Trim() ?? string.Empty;
                var target = item.FinalText?.Trim() ?? string.Empty;
                // Skips blank text, text left equal to the machine translation, and text left
                // equal to the source when no machine translation exists. For example, "Door" with
                // final "Door" and no machine text is skipped.
                if (source.Length == 0
                    || target.Length == 0
                    || string.Equals(target, item.MachineTranslation?.Trim(), StringComparison.Ordinal)
                    || (string.Equals(target, source, StringComparison.Ordinal) && string.IsNullOrWhiteSpace(item.MachineTranslation)))
                {
                    continue;
                }

                // Matches on trimmed source ignoring case, so "door" updates an existing "Door"
                // entry instead of adding a duplicate. A later item with the same source
                // overwrites an earlier one.
                var existing = dictionary.Entries.FirstOrDefault(x =>
                    string.Equals(x.Source.Trim(), source, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new DictionaryEntry { Source = source };
                    dictionary.Entries.Add(existing);
                }

                existing.Target = target;
                existing.Notes = $"Manual override {sourceLanguage}-{targetLanguage}";
                saved++;
            }

            // The file is written only when at least one entry changed.
            if (saved > 0)
            {
                PluginStore.SaveDictionary(dictionary);
            }

            return saved;
        }
    }
}
