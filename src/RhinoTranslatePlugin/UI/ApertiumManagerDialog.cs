/*
 * Lets the user add, replace or remove an Apertium lexicon for a chosen source-target language
 * pair. The language drop-downs drive everything: changing either one rebuilds the known-URL list
 * from ApertiumLexiconService.KnownUrls. Each action reads the current pair through
 * GetDropDownKey, which falls back to "en" and "de". Downloads, local imports and removals are
 * passed to ApertiumLexiconService. The status label is shared feedback that every action
 * overwrites.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using RhinoTranslatePlugin.Services;

namespace RhinoTranslatePlugin.UI
{
    public sealed class ApertiumManagerDialog : Dialog<bool>
    {
        private readonly DropDown _sourceLanguage;
        private readonly DropDown _targetLanguage;
        private readonly DropDown _knownUrls;
        private readonly TextBox _customUrl;
        private readonly Label _status;

        public ApertiumManagerDialog()
        {
            Title = "Apertium Lexicon Manager";
            ClientSize = new Size(900, 280);
            Padding = 12;
            Resizable = true;

            _sourceLanguage = BuildLanguageDropDown("en");
            _targetLanguage = BuildLanguageDropDown("de");
            _knownUrls = BuildKnownUrlDropDown();
            _customUrl = new TextBox();
            _status = new Label { Text = "Download from known URL or import a local .dix file." };

            // Either side changing alters the pair, so both refresh the known-URL list.
            _sourceLanguage.SelectedIndexChanged += (_, _) => RefreshKnownUrlForSelectedPair();
            _targetLanguage.SelectedIndexChanged += (_, _) => RefreshKnownUrlForSelectedPair();

            var downloadKnownButton = new Button { Text = "Download Known URL" };
            downloadKnownButton.Click += async (_, _) => await DownloadKnownAsync();

            var downloadCustomButton = new Button { Text = "Download Custom URL" };
            downloadCustomButton.Click += async (_, _) => await DownloadCustomAsync();

            var importButton = new Button { Text = "Import Local .dix" };
            importButton.Click += (_, _) => ImportLocalFile();

            var removeButton = new Button { Text = "Remove Pair" };
            removeButton.Click += (_, _) => RemovePair();

            var closeButton = new Button { Text = "Close" };
            closeButton.Click += (_, _) => Close(true);

            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new TableLayout(new[]
                    {
                        new TableRow(new Label { Text = "Source" }, _sourceLanguage, new Label { Text = "Target" }, _targetLanguage),
                        new TableRow(new Label { Text = "Known URL" }, _knownUrls, null, null),
                        new TableRow(new Label { Text = "Custom URL" }, _customUrl, null, null)
                    }),
                    _status,
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { downloadKnownButton, downloadCustomButton, importButton, removeButton, null, closeButton }
                    }
                }
            };

            // Fills the known-URL list for the default pair and replaces the initial status text
            // with the match count.
            RefreshKnownUrlForSelectedPair();
        }

        private async Task DownloadKnownAsync()
        {
            // The empty fallback means that with no known URL selected, the user gets a prompt
            // instead of a download.
            var url = GetDropDownKey(_knownUrls, string.Empty);
            if (string.IsNullOrWhiteSpace(url))
            {
                _status.Text = "Select a known URL.";
                return;
            }

            await DownloadAsync(url);
        }

        private async Task DownloadCustomAsync()
        {
            var url = _customUrl.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(url))
            {
                _status.Text = "Enter a custom URL.";
                return;
            }

            await DownloadAsync(url);
        }

        private async Task DownloadAsync(string url)
        {
            var source = GetDropDownKey(_sourceLanguage, "en");
            var target = GetDropDownKey(_targetLanguage, "de");
            var dialog = new ArgosOperationDialog("Apertium Download");
            var progress = new Progress<string>(x => dialog.AppendLog(x));
            // The modal task is discarded rather than awaited, so the download below runs while
            // the log dialog is open. The progress messages and MarkCompleted update that dialog.
            _ = dialog.ShowModalAsync(RhinoEtoApp.MainWindow);
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, which the status label
                // and log dialog updates below need. The default token means the download has no
                // cancellation.
                await ApertiumLexiconService.ImportFromUrlAsync(source, target, url, default, progress)
                    .ConfigureAwait(true);
                _status.Text = $"Imported Apertium pair {source}-{target}";
                dialog.MarkCompleted(_status.Text);
            }
            catch (Exception ex)
            {
                _status.Text = $"Download failed: {ex.Message}";
                dialog.AppendLog(ex.Message);
                dialog.MarkCompleted(_status.Text);
            }
        }

        private void ImportLocalFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Apertium .dix file"
            };
            dialog.Filters.Add(new FileFilter("Apertium dictionaries", ".dix"));
            dialog.Filters.Add(new FileFilter("All files", ".*"));

            if (dialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }

            var source = GetDropDownKey(_sourceLanguage, "en");
            var target = GetDropDownKey(_targetLanguage, "de");
            try
            {
                // The import runs synchronously on the UI thread with no progress reporting. Any
                // exception is shown only in the status label.
                ApertiumLexiconService.ImportFromFile(source, target, dialog.FileName, null);
                _status.Text = $"Imported local file into pair {source}-{target}";
            }
            catch (Exception ex)
            {
                _status.Text = $"Import failed: {ex.Message}";
            }
        }

        private void RemovePair()
        {
            var source = GetDropDownKey(_sourceLanguage, "en");
            var target = GetDropDownKey(_targetLanguage, "de");
            // Runs with no confirmation prompt. The status reports removal whatever the service
            // did.
            ApertiumLexiconService.RemovePair(source, target);
            _status.Text = $"Removed pair {source}-{target}";
        }

        private static DropDown BuildLanguageDropDown(string selectedCode)
        {
            var items = new ListItemCollection();
            var index = 0;
            // If selectedCode is not in the catalog, index stays 0 and the first language is
            // preselected. If a code appears twice, the later entry wins.
            for (var i = 0; i < LanguageCatalog.All.Count; i++)
            {
                var option = LanguageCatalog.All[i];
                items.Add(new ListItem { Key = option.Code, Text = option.Name });
                if (option.Code == selectedCode)
                {
                    index = i;
                }
            }

            return new DropDown
            {
                DataStore = items,
                SelectedIndex = index
            };
        }

        /// <summary>
        /// Starts empty with no selection. RefreshKnownUrlForSelectedPair fills it once the
        /// language drop-downs exist.
        /// </summary>
        private static DropDown BuildKnownUrlDropDown()
        {
            return new DropDown
            {
                DataStore = new ListItemCollection(),
                SelectedIndex = -1
            };
        }

        private void RefreshKnownUrlForSelectedPair()
        {
            var source = GetDropDownKey(_sourceLanguage, "en");
            var target = GetDropDownKey(_targetLanguage, "de");
            // Language codes are matched case-insensitively. For example, a known entry "EN"/"DE"
            // still matches the default pair en-de.
            var urls = ApertiumLexiconService.KnownUrls
                .Where(x => string.Equals(x.SourceLanguage, source, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.TargetLanguage, target, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var items = new ListItemCollection();
            foreach (var item in urls)
            {
                items.Add(new ListItem { Key = item.Url, Text = item.Label });
            }

            _knownUrls.DataStore = items;
            // Auto-selects the first match so "Download Known URL" works without an extra click.
            // Index -1 makes DownloadKnownAsync prompt instead.
            _knownUrls.SelectedIndex = items.Count > 0 ? 0 : -1;
            _status.Text = items.Count > 0
                ? $"Found {items.Count} known URL(s) for {source}-{target}."
                : $"No known URL for {source}-{target}. Use custom URL or import local .dix file.";
        }

        /// <summary>
        /// Tries three sources in order: SelectedValue as a plain string, then as a ListItem's Key,
        /// then the item at SelectedIndex in a ListItemCollection store. It returns the fallback
        /// when all of these are blank or out of range. For example, a language drop-down at index
        /// -1 yields "en" or "de".
        /// </summary>
        private static string GetDropDownKey(DropDown dropDown, string fallback)
        {
            if (dropDown.SelectedValue is string value && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            if (dropDown.SelectedValue is ListItem listItem && !string.IsNullOrWhiteSpace(listItem.Key))
            {
                return listItem.Key;
            }

            // The bounds check guards against a stale SelectedIndex after the DataStore has been
            // replaced with a shorter collection.
            if (dropDown.SelectedIndex >= 0 && dropDown.DataStore is ListItemCollection collection && dropDown.SelectedIndex < collection.Count)
            {
                var item = collection[dropDown.SelectedIndex];
                if (!string.IsNullOrWhiteSpace(item.Key))
                {
                    return item.Key;
                }
            }

            return fallback;
        }
    }
}
