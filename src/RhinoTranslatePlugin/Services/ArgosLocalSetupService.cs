/*
 * Runs a Python bridge script as a child process and reads its one-line JSON answer, and on top of
 * that checks Python, pip-installs argostranslate and lists, installs or removes Argos language
 * packages. Package calls go through CallBridgeAsync, which repairs the Python and bridge paths in
 * the settings, runs RunBridgeAsync and turns a non-empty Error into an InvalidOperationException.
 * RunBridgeAsync itself never throws except on cancellation: a failed start or an unreadable
 * answer comes back as Error text, so InstallAsync can treat a failed --check as "argostranslate
 * not installed yet". Every process gets UTF-8 I/O and, when configured, a PYTHONUSERBASE that pip
 * --user and the bridge share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RhinoTranslatePlugin.Models;

namespace RhinoTranslatePlugin.Services
{
    public static class ArgosLocalSetupService
    {
        /// <summary>
        /// Lets JSON keys match the response properties whatever their letter case, so a key
        /// "error" still fills Error.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        // PYTHONUSERBASE comes from the saved settings here; the overload below takes it directly.
        public static Task<ArgosBridgeResponse> RunBridgeAsync(string pythonExecutable, string scriptPath, string arguments, CancellationToken cancellationToken)
        {
            // With no plug-in root directory the settings are not loaded, and the empty user base
            // means RunProcessAsync leaves PYTHONUSERBASE as inherited.
            var userBase = string.IsNullOrWhiteSpace(PluginStore.RootDirectory) ? string.Empty : PluginStore.LoadSettings().PythonUserBasePath;
            return RunBridgeAsync(pythonExecutable, scriptPath, arguments, userBase, cancellationToken);
        }

        /// <summary>
        /// Failures come back in the Error of the response rather than as exceptions. Only
        /// OperationCanceledException passes through, so a cancelled call still ends the caller's
        /// await.
        /// </summary>
        public static async Task<ArgosBridgeResponse> RunBridgeAsync(
            string pythonExecutable,
            string scriptPath,
            string arguments,
            string pythonUserBasePath,
            CancellationToken cancellationToken)
        {
            try
            {
                // Only the script path is quoted here; arguments are appended raw, so callers
                // quote their own values, as the package methods do with QuoteArgument.
                var result = await RunProcessAsync(pythonExecutable, $"{QuoteArgument(scriptPath)} {arguments}", pythonUserBasePath, cancellationToken).ConfigureAwait(false);
                // The answer is the last stdout line that starts with "{" after leading spaces, so
                // log lines or warnings printed before it are ignored. The JSON therefore has to
                // sit on one line.
                var json = result.Output
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .LastOrDefault(x => x.TrimStart().StartsWith("{", StringComparison.Ordinal));
                // A literal JSON null gives an empty response, whose empty Error reads as success.
                // Malformed JSON throws and ends up in the catch below.
                if (json != null)
                    return JsonSerializer.Deserialize<ArgosBridgeResponse>(json, JsonOptions) ?? new ArgosBridgeResponse();

                // Stderr comes first in the text so the Python traceback, if any, leads the
                // message.
                return new ArgosBridgeResponse { Error = $"The Argos bridge gave no answer (exit code {result.ExitCode}): {(result.Errors + result.Output).Trim()}" };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Also catches a Python executable that cannot be started at all, which
                // Process.Start reports by throwing.
                return new ArgosBridgeResponse { Error = $"The Argos bridge could not run ({pythonExecutable}): {ex.Message}" };
            }
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line rules: backslashes count as literal
        /// unless they precede a quote. Those before a quote are doubled plus one to escape it, and
        /// trailing ones are doubled because the closing quote follows. For example, a"b becomes
        /// "a\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
        /// </summary>
        public static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                // Backslashes are held back until the next character shows whether they need
                // doubling.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Example: for x\"y the one pending backslash before the quote becomes 1*2+1 = 3,
                // giving x\\\"y.
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }

            // Pending backslashes at the end sit right before the closing quote, so they are
            // doubled: one trailing backslash becomes two.
            builder.Append('\\', backslashes * 2);
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Repairs a missing bridge script path and an unstartable Python in place, and saves the
        /// settings only when one of them actually changed. Otherwise a good configuration is never
        /// rewritten.
        /// </summary>
        public static void AutoCorrectSettings(PluginSettings settings)
        {
            var changed = false;
            if (string.IsNullOrWhiteSpace(settings.ArgosBridgeScriptPath) || !File.Exists(settings.ArgosBridgeScriptPath))
            {
                if (!File.Exists(PluginStore.ArgosBridgePath))
                    PluginStore.EnsureBundledArgosBridge();

                // If the setting already names the bundled path, nothing is marked changed and no
                // save happens.
                if (!string.Equals(settings.ArgosBridgeScriptPath, PluginStore.ArgosBridgePath, StringComparison.Ordinal))
                {
                    settings.ArgosBridgeScriptPath = PluginStore.ArgosBridgePath;
                    changed = true;
                }
            }

            // CanStart only checks that a file exists, so a file that exists but is broken is not
            // replaced here.
            if (!CanStart(settings.PythonExecutable))
            {
                // python3 is tried before python. If neither is found, the setting is left as it
                // was and the later start reports the error.
                var found = new[] { "python3", "python" }.FirstOrDefault(CanStart);
                if (found != null && !string.Equals(found, settings.PythonExecutable, StringComparison.Ordinal))
                {
                    settings.PythonExecutable = found;
                    changed = true;
                }
            }

            if (changed)
                PluginStore.SaveSettings(settings);
        }

        /// <summary>
        /// Checks in order that Python starts, writes out the bridge, and runs the bridge with
        /// --check, pip-installing argostranslate if that check fails. It then checks once more and
        /// throws InvalidOperationException at the first step that fails. It returns the Python and
        /// script paths for the caller to store; no language package is installed here.
        /// </summary>
        public static async Task<(string PythonExecutable, string ScriptPath)> InstallAsync(
            PluginSettings settings,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken,
            IProgress<string> progress)
        {
            AutoCorrectSettings(settings);
            var python = settings.PythonExecutable;
            var userBase = settings.PythonUserBasePath;

            progress?.Report($"Checking Python ({python})...");
            if (!CanStart(python))
                throw new InvalidOperationException($"Python was not found ({python}). Install Python 3 or set its path in the settings.");

            // A non-zero exit code stops the install here, before any pip call.
            var version = await RunProcessAsync(python, "--version", userBase, cancellationToken).ConfigureAwait(false);
            if (version.ExitCode != 0)
                throw new InvalidOperationException($"Python ({python}) failed: {(version.Errors + version.Output).Trim()}");

            // Both streams are joined because the version text can arrive on either of them.
            progress?.Report((version.Output + version.Errors).Trim());
            progress?.Report("Putting the Argos bridge in place...");
            PluginStore.EnsureBundledArgosBridge();
            // The freshly written bundled bridge is preferred; the settings path is used only if
            // the bundled file is still missing.
            var scriptPath = File.Exists(PluginStore.ArgosBridgePath) ? PluginStore.ArgosBridgePath : settings.ArgosBridgeScriptPath;

            progress?.Report("Checking Argos Translate...");
            // This calls RunBridgeAsync directly, not CallBridgeAsync, so a failed check gives an
            // Error to test instead of an exception.
            var check = await RunBridgeAsync(python, scriptPath, "--check", userBase, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(check.Error))
            {
                progress?.Report("Installing argostranslate with pip (this can take several minutes)...");
                // --user installs into the user site, which the PYTHONUSERBASE set by
                // RunProcessAsync redirects when a user base is configured.
                var pip = await RunProcessAsync(python, "-m pip install --user argostranslate", userBase, cancellationToken).ConfigureAwait(false);
                if (pip.ExitCode != 0)
                    throw new InvalidOperationException("pip could not install argostranslate: " + (pip.Errors + pip.Output).Trim());

                progress?.Report("pip installed argostranslate.");
                // Re-running the check confirms that the same interpreter and user base can now
                // import the module.
                check = await RunBridgeAsync(python, scriptPath, "--check", userBase, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(check.Error))
                    throw new InvalidOperationException("argostranslate does not import after pip installed it: " + check.Error);
            }

            progress?.Report($"Argos Translate is ready. Next: install the pair {sourceLanguage} -> {targetLanguage}.");
            return (python, scriptPath);
        }

        /// <summary>
        /// Lists packages through the bridge and flags each one for the requested pair.
        /// SelectedPair means an exact from/to match. MatchesRequestedPair also accepts the two
        /// English legs, so for de -&gt; fr the packages de-fr, de-en and en-fr all match, but only
        /// de-fr is selected.
        /// </summary>
        public static async Task<IReadOnlyList<ArgosPackageInfo>> GetPackagesAsync(
            PluginSettings settings,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken)
        {
            var response = await CallBridgeAsync(settings, "--list", cancellationToken).ConfigureAwait(false);
            foreach (var package in response.Packages)
            {
                package.SelectedPair = IsPair(package, sourceLanguage, targetLanguage);
                package.MatchesRequestedPair = package.SelectedPair || IsPair(package, sourceLanguage, "en") || IsPair(package, "en", targetLanguage);
            }

            return response.Packages;
        }

        /// <summary>
        /// CallBridgeAsync throws on a bridge Error, so "Installed" is reported only after a
        /// successful call.
        /// </summary>
        public static async Task InstallPackageAsync(PluginSettings settings, string code, CancellationToken cancellationToken, IProgress<string> progress)
        {
            progress?.Report($"Installing Argos package {code}...");
            await CallBridgeAsync(settings, "--install " + QuoteArgument(code), cancellationToken).ConfigureAwait(false);
            progress?.Report($"Installed {code}.");
        }

        public static async Task RemovePackageAsync(PluginSettings settings, string code, CancellationToken cancellationToken, IProgress<string> progress)
        {
            progress?.Report($"Removing Argos package {code}...");
            await CallBridgeAsync(settings, "--remove " + QuoteArgument(code), cancellationToken).ConfigureAwait(false);
            progress?.Report($"Removed {code}.");
        }

        /// <summary>
        /// Installs a direct package if one exists; otherwise it installs the two packages through
        /// English. Packages already marked Installed are skipped.
        /// </summary>
        public static async Task InstallPairAsync(
            PluginSettings settings,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken,
            IProgress<string> progress)
        {
            progress?.Report($"Looking up Argos packages for {sourceLanguage} -> {targetLanguage}...");
            var packages = await GetPackagesAsync(settings, sourceLanguage, targetLanguage, cancellationToken).ConfigureAwait(false);
            var direct = packages.FirstOrDefault(x => x.SelectedPair);
            // Example for de -> fr with no direct package: steps are the de-en package and the
            // en-fr package, either of which may be null.
            var steps = direct != null
                ? new[] { direct }
                : new[] { packages.FirstOrDefault(x => IsPair(x, sourceLanguage, "en")), packages.FirstOrDefault(x => IsPair(x, "en", targetLanguage)) };
            // Both English legs must exist; having one of them is not enough for a pivot.
            if (steps.Any(x => x == null))
                throw new InvalidOperationException($"Argos has no package for {sourceLanguage} -> {targetLanguage}, neither directly nor through English.");

            if (direct == null)
                progress?.Report($"No direct package; installing through English: {steps[0].Code} and {steps[1].Code}.");

            // If de-en is already installed, only en-fr is installed. If every step is installed,
            // nothing runs and no progress line is reported.
            foreach (var package in steps.Where(x => !x.Installed))
            {
                await InstallPackageAsync(settings, package.Code, cancellationToken, progress).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Every package call first repairs the settings, possibly saving them, so a Python or
        /// bridge file removed since the last call is replaced before the bridge runs.
        /// </summary>
        private static async Task<ArgosBridgeResponse> CallBridgeAsync(PluginSettings settings, string arguments, CancellationToken cancellationToken)
        {
            AutoCorrectSettings(settings);
            var response = await RunBridgeAsync(settings.PythonExecutable, settings.ArgosBridgeScriptPath, arguments, settings.PythonUserBasePath, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(response.Error))
                throw new InvalidOperationException(response.Error);

            return response;
        }

        /// <summary>
        /// Starts the process with both streams redirected and returns its exit code, stdout and
        /// stderr. Cancellation kills the process and then throws.
        /// </summary>
        private static async Task<(int ExitCode, string Output, string Errors)> RunProcessAsync(
            string fileName,
            string arguments,
            string pythonUserBasePath,
            CancellationToken cancellationToken)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Makes Python write its streams as UTF-8 to match the UTF-8 decoding above. Otherwise
            // non-ASCII text could be garbled on Windows.
            startInfo.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            // The start info begins with a copy of the current environment, so without a user base
            // the inherited PYTHONUSERBASE, if any, stays in effect.
            if (!string.IsNullOrWhiteSpace(pythonUserBasePath))
                startInfo.EnvironmentVariables["PYTHONUSERBASE"] = pythonUserBasePath;

            using var process = Process.Start(startInfo);
            // Killing the process on cancellation closes its pipes, which lets the pending reads
            // below finish.
            using var registration = cancellationToken.Register(() =>
            {
                try
                {
                    // Kill throws if the process has already exited, which the empty catch
                    // absorbs.
                    process.Kill();
                }
                catch
                {
                    // Already exited.
                }
            });

            // Both streams are read at the same time before waiting. Reading one to the end first
            // could block forever if the child filled the other pipe.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(output, errors).ConfigureAwait(false);
            // Waiting after the reads ensures ExitCode is available.
            process.WaitForExit();
            // A killed process would leave partial output, so cancellation throws instead of
            // returning it.
            cancellationToken.ThrowIfCancellationRequested();
            return (process.ExitCode, output.Result, errors.Result);
        }

        /// <summary>
        /// Returns whether the name points at an existing file; it does not try to run it.
        /// </summary>
        private static bool CanStart(string executable)
        {
            if (string.IsNullOrWhiteSpace(executable))
                return false;

            // Anything containing a slash or backslash is taken as a path and checked directly,
            // for example ./venv/bin/python.
            if (Path.IsPathRooted(executable) || executable.IndexOfAny(new[] { '/', '\\' }) >= 0)
                return File.Exists(executable);

            // A bare name is looked up in each PATH directory as given and with .exe added, so
            // "python" also finds python.exe. Quotes around PATH entries are stripped first.
            return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().Trim('"'))
                .Any(x => File.Exists(Path.Combine(x, executable)) || File.Exists(Path.Combine(x, executable + ".exe")));
        }

        /// <summary>
        /// Language codes compare case-insensitively, so "DE" matches "de".
        /// </summary>
        private static bool IsPair(ArgosPackageInfo package, string from, string to) =>
            string.Equals(package.FromCode, from, StringComparison.OrdinalIgnoreCase) && string.Equals(package.ToCode, to, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deserialized bridge answer. A non-empty Error means failure to every caller. The defaults
    /// leave missing keys as empty strings and lists rather than null.
    /// </summary>
    public sealed class ArgosBridgeResponse
    {
        public string Error { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string TranslatedText { get; set; } = string.Empty;
        public List<string> Translations { get; set; } = new();
        public List<ArgosPackageInfo> Packages { get; set; } = new();
    }
}
