/*
 * Describes one Argos translation package between two languages, with flags for whether it is
 * installed, selected, or matches the requested pair.
 */
namespace RhinoTranslatePlugin.Models
{
    public sealed class ArgosPackageInfo
    {
        public string Code { get; set; } = string.Empty;
        public string FromCode { get; set; } = string.Empty;
        public string FromName { get; set; } = string.Empty;
        public string ToCode { get; set; } = string.Empty;
        public string ToName { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool Installed { get; set; }
        public bool SelectedPair { get; set; }
        public bool MatchesRequestedPair { get; set; }
        /// <summary>
        /// Display text for lists; for example, FromName "English" and ToName "German" give
        /// "English -&gt; German".
        /// </summary>
        public string PairLabel => $"{FromName} -> {ToName}";
    }
}
