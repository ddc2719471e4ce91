/*
 * Holds a fixed list of language codes with English names, and maps a code back to its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoTranslatePlugin.Services
{
    public sealed class LanguageOption
    {
        public LanguageOption(string code, string name)
        {
            Code = code;
            Name = name;
        }

        public string Code { get; }

        public string Name { get; }
    }

    public static class LanguageCatalog
    {
        /// <summary>
        /// The order of this list is the order callers get. Each code is a two-letter ISO 639-1
        /// code.
        /// </summary>
        public static IReadOnlyList<LanguageOption> All { get; } = new List<LanguageOption>
        {
            new("sq", "Albanian"),
            new("ar", "Arabic"),
            new("az", "Azerbaijani"),
            new("eu", "Basque"),
            new("bn", "Bengali"),
            new("bg", "Bulgarian"),
            new("ca", "Catalan"),
            new("zh", "Chinese"),
            new("cs", "Czech"),
            new("da", "Danish"),
            new("nl", "Dutch"),
            new("en", "English"),
            new("eo", "Esperanto"),
            new("et", "Estonian"),
            new("fi", "Finnish"),
            new("fr", "French"),
            new("gl", "Galician"),
            new("de", "German"),
            new("el", "Greek"),
            new("he", "Hebrew"),
            new("hi", "Hindi"),
            new("hu", "Hungarian"),
            new("id", "Indonesian"),
            new("ga", "Irish"),
            new("it", "Italian"),
            new("ja", "Japanese"),
            new("ko", "Korean"),
            new("lv", "Latvian"),
            new("lt", "Lithuanian"),
            new("ms", "Malay"),
            new("nb", "Norwegian"),
            new("fa", "Persian"),
            new("pl", "Polish"),
            new("pt", "Portuguese"),
            new("ro", "Romanian"),
            new("ru", "Russian"),
            new("sk", "Slovak"),
            new("sl", "Slovenian"),
            new("es", "Spanish"),
            new("sv", "Swedish"),
            new("tl", "Tagalog"),
            new("th", "Thai"),
            new("tr", "Turkish"),
            new("uk", "Ukrainian"),
            new("ur", "Urdu")
        };

        /// <summary>
        /// Example: "DE" gives "German" because the match ignores case. An unknown code such as
        /// "xx" is returned as it came, and null returns null.
        /// </summary>
        public static string GetDisplayName(string code)
        {
            var match = All.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
            return match?.Name ?? code;
        }
    }
}
