/*
 * Holds one dictionary term mapping, with string views of its two flags so that text-based editors
 * can read and write them.
 */
using System;

namespace RhinoTranslatePlugin.Models
{
    public sealed class DictionaryEntry
    {
        public string Source { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public bool IgnoreCase { get; set; } = true;
        public bool LockTerm { get; set; }
        public string? Notes { get; set; }

        public string IgnoreCaseText
        {
            get => IgnoreCase ? "true" : "false";
            // A blank value leaves case-insensitive matching on.
            set => IgnoreCase = ParseBoolean(value, fallback: true);
        }

        public string LockTermText
        {
            get => LockTerm ? "true" : "false";
            set => LockTerm = ParseBoolean(value, fallback: false);
        }

        /// <summary>
        /// Blank input gives the fallback; otherwise only "true", "yes" or "1", trimmed and
        /// compared case-insensitively, give true, so "no", "on" or "2" give false.
        /// </summary>
        private static bool ParseBoolean(string? value, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            var normalized = (value ?? string.Empty).Trim();
            return normalized.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("1", StringComparison.OrdinalIgnoreCase);
        }
    }
}
