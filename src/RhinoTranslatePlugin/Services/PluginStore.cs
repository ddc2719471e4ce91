/*
 * Keeps the plugin's files in a folder under the user's application data: a JSON settings file, a
 * JSON translation dictionary whose location the settings can redirect, and a copy of a Python
 * bridge script found beside the assembly. Initialize must run first, since RootDirectory starts
 * empty and the default paths are built from it. Settings are reread from disk whenever the
 * dictionary path is needed, so a saved storage path applies to the next dictionary load or save.
 * Reads use one generic JSON loader that returns a default object when the file is absent.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using RhinoTranslatePlugin.Models;

namespace RhinoTranslatePlugin.Services
{
    public static class PluginStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public static string RootDirectory { get; private set; } = string.Empty;

        public static string SettingsPath => Path.Combine(RootDirectory, "settings.json");

        /// <summary>
        /// Reads settings.json on every access, so this can throw InvalidDataException when that
        /// file cannot be parsed.
        /// </summary>
        public static string DictionaryPath => ResolveDictionaryPath(LoadSettings());

        public static string ArgosBridgePath => Path.Combine(RootDirectory, "argos_bridge.py");

        public static string BuildDisplay
        {
            get
            {
                var informationalVersion = typeof(PluginStore).Assembly
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;

                // Prefers the informational version, then the assembly version, then the literal
                // "unknown".
                return informationalVersion ?? typeof(PluginStore).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
        }

        public static void Initialize()
        {
            RootDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoTranslatePlugin");
            Directory.CreateDirectory(RootDirectory);

            // Default settings are written first so the dictionary path below is resolved from a
            // file that exists.
            if (!File.Exists(SettingsPath))
                SaveSettings(new PluginSettings());

            var dictionaryPath = ResolveDictionaryPath(LoadSettings());
            var dictionaryDir = Path.GetDirectoryName(dictionaryPath);
            if (!string.IsNullOrWhiteSpace(dictionaryDir))
            {
                Directory.CreateDirectory(dictionaryDir);
            }

            if (!File.Exists(dictionaryPath))
            {
                // SaveDictionary resolves the path again itself; it matches dictionaryPath because
                // the settings are unchanged in between.
                SaveDictionary(new TranslationDictionary());
            }

            EnsureBundledArgosBridge();
        }

        public static PluginSettings LoadSettings() => Load(SettingsPath, new PluginSettings());

        public static void SaveSettings(PluginSettings settings) => Save(SettingsPath, settings);

        public static TranslationDictionary LoadDictionary() => Load(ResolveDictionaryPath(LoadSettings()), new TranslationDictionary());

        public static void SaveDictionary(TranslationDictionary dictionary)
        {
            var path = ResolveDictionaryPath(LoadSettings());
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            Save(path, dictionary);
        }

        private static T Load<T>(string path, T fallback)
        {
            try
            {
                if (!File.Exists(path))
                    return fallback;

                var json = File.ReadAllText(path);
                // A file holding the JSON literal null also yields the fallback. Any read or parse
                // failure is rethrown with the path in the message and the original as inner
                // exception.
                return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? fallback;
            }
            catch (Exception ex)
            {
                throw new InvalidDataException($"Could not read {path}: {ex.Message}", ex);
            }
        }

        private static void Save<T>(string path, T data)
        {
            var json = JsonSerializer.Serialize(data, JsonOptions);
            // Replaces the whole file and creates no directory, so callers must make sure the
            // folder exists.
            File.WriteAllText(path, json);
        }

        public static void EnsureBundledArgosBridge()
        {
            // Lets the bridge be copied even when Initialize has not run, using the same root
            // folder.
            if (string.IsNullOrWhiteSpace(RootDirectory))
            {
                RootDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoTranslatePlugin");
                Directory.CreateDirectory(RootDirectory);
            }

            var sourcePath = TryGetExternalArgosBridgePath();
            if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
            {
                // Each call refreshes the copy from the bundled script; if none is found, an
                // earlier copy is left in place.
                File.Copy(sourcePath, ArgosBridgePath, overwrite: true);
            }
        }

        private static string TryGetExternalArgosBridgePath()
        {
            var assemblyDirectory = Path.GetDirectoryName(typeof(PluginStore).Assembly.Location);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
                return null;

            // The Scripts subfolder is checked before the assembly's own folder.
            var scriptsPath = Path.Combine(assemblyDirectory, "Scripts", "argos_bridge.py");
            if (File.Exists(scriptsPath))
                return scriptsPath;

            var siblingPath = Path.Combine(assemblyDirectory, "argos_bridge.py");
            if (File.Exists(siblingPath))
                return siblingPath;

            return null;
        }

        private static string ResolveDictionaryPath(PluginSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings.DictionaryStoragePath))
            {
                var configuredPath = settings.DictionaryStoragePath.Trim();
                // Example: "C:\Data" becomes "C:\Data\dictionary.json", while "C:\Data\words.JSON"
                // is used as given because the suffix test ignores case.
                var asJsonFile = configuredPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? configuredPath
                    : Path.Combine(configuredPath, "dictionary.json");

                return asJsonFile;
            }

            // Before Initialize sets RootDirectory, combining with the empty string gives the
            // relative path "dictionary.json".
            return Path.Combine(RootDirectory, "dictionary.json");
        }
    }
}
