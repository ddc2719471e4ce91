/*
 * Fills each TranslationItem's MachineTranslation, FinalText and DictionaryHit in three passes.
 * The first pass settles what local rules can: numbers, own-dictionary hits, one-character texts,
 * Apertium lexicon hits and, in open-dictionary-only mode, everything else. It queues each
 * remaining text once. The second pass sends the queue to Argos in batches and stores the results
 * in a cache keyed by source text. The third pass copies cached results onto the items that are
 * still unlabelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Services.TranslationProviders;

namespace RhinoTranslatePlugin.Services
{
    public sealed class TranslationService
    {
        private readonly PluginSettings _settings;
        private readonly TerminologyService _terminologyService;

        public TranslationService(PluginSettings settings, TranslationDictionary dictionary)
        {
            _settings = settings;
            _terminologyService = new TerminologyService(dictionary);
        }

        /// <summary>
        /// Items are updated in place; progress receives one message per batch, and cancellation is
        /// checked for each item and each batch.
        /// </summary>
        public async Task TranslateAsync(IList<TranslationItem> items, CancellationToken cancellationToken, IProgress<string>? progress = null)
        {
            var argos = new ArgosLocalTranslationProvider(_settings);

            var cache = new Dictionary<string, string>(StringComparer.Ordinal);
            var pendingTexts = new List<string>();
            var pendingSeen = new HashSet<string>(StringComparer.Ordinal);
            // Counts how often each exact source text occurs, so the third pass can mark repeated
            // texts as shared translations.
            var usageCount = new Dictionary<string, int>(StringComparer.Ordinal);

            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                cancellationToken.ThrowIfCancellationRequested();
                usageCount[item.SourceText] = usageCount.TryGetValue(item.SourceText, out var currentUses) ? currentUses + 1 : 1;

                // Checked before the dictionary, so "12" or "3.5" stay as they are even if a
                // dictionary entry matches them; parsing uses the current culture.
                if (IsNumericOnly(item.SourceText))
                {
                    item.MachineTranslation = item.SourceText;
                    item.FinalText = item.SourceText;
                    item.DictionaryHit = "Skipped number";
                    continue;
                }

                if (_terminologyService.TryGetExactMatch(item.SourceText, out var match))
                {
                    item.MachineTranslation = match.Target;
                    item.FinalText = match.Target;
                    item.DictionaryHit = "Own dictionary";
                    continue;
                }

                // Runs after the dictionary lookup, so a one-letter entry such as "A" can still be
                // translated by the user's list.
                if (ShouldSkipTranslation(item.SourceText))
                {
                    item.MachineTranslation = item.SourceText;
                    item.FinalText = item.SourceText;
                    item.DictionaryHit = "Skipped single character";
                    continue;
                }

                if (_settings.UseApertiumLexicon &&
                    _settings.TranslationMode != PluginSettings.TranslationModeArgosOnly &&
                    ApertiumLexiconService.TryTranslate(_settings.SourceLanguage, _settings.TargetLanguage, item.SourceText, out var lexiconText))
                {
                    item.MachineTranslation = lexiconText;
                    item.FinalText = lexiconText;
                    item.DictionaryHit = "Apertium lexicon";
                    continue;
                }

                if (_settings.TranslationMode == PluginSettings.TranslationModeOpenDictOnly)
                {
                    item.MachineTranslation = item.SourceText;
                    item.FinalText = item.SourceText;
                    item.DictionaryHit = "Needs input";
                    continue;
                }

                // pendingSeen keeps each distinct text only once, so 40 labels that read "Door"
                // cost a single Argos request.
                if (!cache.ContainsKey(item.SourceText) && pendingSeen.Add(item.SourceText))
                {
                    pendingTexts.Add(item.SourceText);
                }
            }

            const int batchSize = 250;
            for (var offset = 0; offset < pendingTexts.Count; offset += batchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = pendingTexts.Skip(offset).Take(batchSize).ToList();
                progress?.Report($"Translating batch {offset / batchSize + 1} with {batch.Count} unique texts...");
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each batch gets 45 seconds or 3 seconds per text, whichever is longer: 10 texts
                // allow 45 seconds and 250 allow 750. Caller cancellation can still stop it early.
                timeoutSource.CancelAfter(TimeSpan.FromSeconds(Math.Max(45, batch.Count * 3)));

                var batchResults = await TranslateBatchAsync(argos, batch, timeoutSource.Token).ConfigureAwait(false);

                for (var i = 0; i < batch.Count; i++)
                {
                    var source = batch[i];
                    // Results are matched by position; if the result list is short, the remaining
                    // sources get empty text, which the third pass treats as no translation.
                    var translated = i < batchResults.Count ? batchResults[i] : string.Empty;
                    // Locked terms are forced into machine output only; dictionary and lexicon
                    // results are not rewritten.
                    translated = _terminologyService.ApplyLockedTerms(source, translated);
                    cache[source] = translated;
                }
            }

            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                cancellationToken.ThrowIfCancellationRequested();

                // Items that already carry a label, such as those settled in the first pass, are
                // left alone; "Cached Argos translation" is let through, so items carrying it are
                // filled again.
                if (!string.IsNullOrWhiteSpace(item.DictionaryHit) && item.DictionaryHit != "Cached Argos translation")
                    continue;

                if (!cache.TryGetValue(item.SourceText, out var translated))
                    continue;

                // Empty output keeps the source text; output equal to the source is flagged only
                // when the two language codes differ.
                if (string.IsNullOrWhiteSpace(translated))
                {
                    translated = item.SourceText;
                    item.DictionaryHit = "Provider returned empty text";
                }
                else if (_settings.SourceLanguage != _settings.TargetLanguage &&
                         string.Equals(translated.Trim(), item.SourceText.Trim(), StringComparison.Ordinal))
                {
                    item.DictionaryHit = "Translation unchanged";
                }
                else if (usageCount.TryGetValue(item.SourceText, out var uses) && uses > 1)
                {
                    item.DictionaryHit = "Cached Argos translation";
                }

                // An item that is still unlabelled after those checks, such as a single-use text
                // with a real translation, gets "Argos translated".
                if (item.DictionaryHit == string.Empty)
                    item.DictionaryHit = "Argos translated";

                item.MachineTranslation = translated;
                item.FinalText = translated;
            }
        }

        private async Task<IReadOnlyList<string>> TranslateBatchAsync(
            ArgosLocalTranslationProvider provider,
            IReadOnlyList<string> batch,
            CancellationToken cancellationToken)
        {
            // With the pivot, the batch goes from the source language to English, then that output
            // goes to the target; for example, de to en to fr takes two bridge calls under one
            // timeout.
            var needsPivot = NeedsEnglishPivot(_settings);

            if (!needsPivot)
            {
                return await provider.TranslateManyAsync(
                    batch,
                    _settings.SourceLanguage,
                    _settings.TargetLanguage,
                    cancellationToken).ConfigureAwait(false);
            }

            var stage1 = await provider.TranslateManyAsync(
                batch,
                _settings.SourceLanguage,
                "en",
                cancellationToken).ConfigureAwait(false);

            return await provider.TranslateManyAsync(
                stage1,
                "en",
                _settings.TargetLanguage,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Pivots only when the option is enabled, source and target differ, and neither is
        /// English, comparing codes case-insensitively; for example, "EN" to "de" goes direct.
        /// </summary>
        public static bool NeedsEnglishPivot(PluginSettings settings)
        {
            return settings.UseEnglishPivotTranslation &&
                   !string.Equals(settings.SourceLanguage, "en", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(settings.TargetLanguage, "en", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(settings.SourceLanguage, settings.TargetLanguage, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for blank text or for text of one character after trimming, such as " x ".
        /// </summary>
        private static bool ShouldSkipTranslation(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return true;

            var trimmed = text.Trim();
            return trimmed.Length <= 1;
        }

        private static bool IsNumericOnly(string text)
        {
            // Blank text is not a number, so it falls through to the later checks.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            return double.TryParse(text.Trim(), out _);
        }
    }
}
