/*
 * Sends translation requests to a local Python bridge script for Argos through
 * ArgosLocalSetupService.RunBridgeAsync, using the executable and script path from the shared
 * settings. Single texts travel on the command line as Base64. Batches go through a temporary JSON
 * file, and only its path is passed. Each call first runs
 * ArgosLocalSetupService.AutoCorrectSettings on the same settings object, so the paths read
 * afterwards reflect that step.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RhinoTranslatePlugin.Services.TranslationProviders
{
    public sealed class ArgosLocalTranslationProvider : ITranslationProvider
    {
        private readonly Models.PluginSettings _settings;

        public ArgosLocalTranslationProvider(Models.PluginSettings settings)
        {
            _settings = settings;
        }

        public string Name => "ArgosLocal";

        public async Task<string> TranslateAsync(
            string text,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken)
        {
            ArgosLocalSetupService.AutoCorrectSettings(_settings);
            // Base64 of the UTF-8 bytes turns any text, including quotes, spaces or line breaks,
            // into one plain argument.
            var encoded = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

            var result = await ArgosLocalSetupService.RunBridgeAsync(
                _settings.PythonExecutable,
                _settings.ArgosBridgeScriptPath,
                $"--translate --from {ArgosLocalSetupService.QuoteArgument(sourceLanguage)} --to {ArgosLocalSetupService.QuoteArgument(targetLanguage)} --text-b64 {ArgosLocalSetupService.QuoteArgument(encoded)}",
                cancellationToken).ConfigureAwait(false);

            // A non-blank Error from the bridge becomes an InvalidOperationException; a missing
            // translation gives an empty string.
            if (!string.IsNullOrWhiteSpace(result.Error))
                throw new System.InvalidOperationException(result.Error);

            return result.TranslatedText?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Sends the same request as TranslateAsync but returns the whole bridge response without
        /// checking Error, which leaves that check to the caller.
        /// </summary>
        public async Task<ArgosBridgeResponse> TranslateWithDetailsAsync(
            string text,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken)
        {
            ArgosLocalSetupService.AutoCorrectSettings(_settings);
            var encoded = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
            return await ArgosLocalSetupService.RunBridgeAsync(
                _settings.PythonExecutable,
                _settings.ArgosBridgeScriptPath,
                $"--translate --from {ArgosLocalSetupService.QuoteArgument(sourceLanguage)} --to {ArgosLocalSetupService.QuoteArgument(targetLanguage)} --text-b64 {ArgosLocalSetupService.QuoteArgument(encoded)}",
                cancellationToken).ConfigureAwait(false);
        }

        public async Task<System.Collections.Generic.IReadOnlyList<string>> TranslateManyAsync(
            System.Collections.Generic.IReadOnlyList<string> texts,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken)
        {
            ArgosLocalSetupService.AutoCorrectSettings(_settings);
            // The "N" format gives 32 hex digits without hyphens, so concurrent batches get
            // distinct file names in the plugin's root directory.
            var requestPath = System.IO.Path.Combine(Services.PluginStore.RootDirectory, $"argos-batch-{System.Guid.NewGuid():N}.json");
            try
            {
                var payload = new BatchTranslateRequest
                {
                    SourceLanguage = sourceLanguage,
                    TargetLanguage = targetLanguage,
                    Texts = new System.Collections.Generic.List<string>(texts)
                };

                System.IO.File.WriteAllText(requestPath, System.Text.Json.JsonSerializer.Serialize(payload));
                var result = await ArgosLocalSetupService.RunBridgeAsync(
                    _settings.PythonExecutable,
                    _settings.ArgosBridgeScriptPath,
                    $"--translate-batch-file {ArgosLocalSetupService.QuoteArgument(requestPath)}",
                    cancellationToken).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(result.Error))
                    throw new System.InvalidOperationException(result.Error);

                // Translations are expected in request order, and callers map them back by index;
                // a null list becomes an empty one.
                return result.Translations ?? new System.Collections.Generic.List<string>();
            }
            finally
            {
                // Runs on success, error and cancellation, so the request file is removed in each
                // case; a failed delete does not replace the result or the original exception.
                try
                {
                    if (System.IO.File.Exists(requestPath))
                        System.IO.File.Delete(requestPath);
                }
                catch
                {
                    // Best-effort cleanup only.
                }
            }
        }

        /// <summary>
        /// Serialized with default System.Text.Json options, so the JSON keys are SourceLanguage,
        /// TargetLanguage and Texts, exactly as named.
        /// </summary>
        private sealed class BatchTranslateRequest
        {
            public string SourceLanguage { get; set; } = string.Empty;

            public string TargetLanguage { get; set; } = string.Empty;

            public System.Collections.Generic.List<string> Texts { get; set; } = new();
        }
    }
}
