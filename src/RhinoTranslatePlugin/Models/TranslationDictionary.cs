/*
 * A user term list for one source and target language pair, defaulting to English and German.
 */
using System.Collections.Generic;

namespace RhinoTranslatePlugin.Models
{
    public sealed class TranslationDictionary
    {
        public string SourceLanguage { get; set; } = "en";
        public string TargetLanguage { get; set; } = "de";
        public List<DictionaryEntry> Entries { get; set; } = new();
    }
}
