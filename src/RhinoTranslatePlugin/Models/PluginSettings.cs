/*
 * Holds the user's translation options, which TranslationService reads to choose the languages and
 * which steps run for each text.
 */
namespace RhinoTranslatePlugin.Models
{
    public sealed class PluginSettings
    {
        /// <summary>
        /// Open-dictionary-only mode never calls Argos: texts that neither the own dictionary nor
        /// the Apertium lexicon resolves are kept as they are and marked "Needs input".
        /// </summary>
        public const string TranslationModeOpenDictOnly = "open_dict_only";
        public const string TranslationModeHybrid = "hybrid";
        /// <summary>
        /// Argos-only mode skips the Apertium lexicon step; the own dictionary still applies first.
        /// </summary>
        public const string TranslationModeArgosOnly = "argos_only";

        public string SourceLanguage { get; set; } = "en";
        public string TargetLanguage { get; set; } = "de";
        public bool UseEnglishPivotTranslation { get; set; }
        public string TranslationMode { get; set; } = TranslationModeHybrid;
        public bool UseApertiumLexicon { get; set; } = true;
        public bool HasCompletedWelcomeSetup { get; set; }
        public bool TranslateStructureNames { get; set; }
        public bool UseSelectedObjectsOnly { get; set; }
        public bool DuplicateOnNewLayer { get; set; }
        public string DictionaryStoragePath { get; set; } = string.Empty;
        public string PythonExecutable { get; set; } = "python";
        public string PythonUserBasePath { get; set; } = string.Empty;
        public string ArgosBridgeScriptPath { get; set; } = string.Empty;
        public bool SaveOverridesToDictionary { get; set; } = true;
    }
}
