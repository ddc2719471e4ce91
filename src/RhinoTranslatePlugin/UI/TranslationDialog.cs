/*
 * Runs the modal dialog for translating a Rhino document's annotation text. The user collects
 * items from the document, translates them with a local dictionary and installed Argos language
 * pairs, edits the results in a grid or in an override box, and writes them back to the document.
 * The language dropdowns are rebuilt from the installed Argos packages. Almost every step writes
 * the current choices into the shared PluginSettings object and persists it through PluginStore.
 * Collect/translate, edit and apply all act on the same `_items` list, and the grid only ever
 * shows a filtered copy of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Services;

namespace RhinoTranslatePlugin.UI;

public sealed class TranslationDialog : Dialog<bool>
{
    /// <summary>
    /// Master list of collected items. The grid's DataStore is always a filtered snapshot built
    /// from this list, so rows are added and removed here and not through the grid.
    /// </summary>
    private readonly List<TranslationItem> _items = new();
    private readonly RhinoDoc _doc;
    /// <summary>
    /// Not readonly because it is reloaded from PluginStore after the management dialog closes.
    /// </summary>
    private PluginSettings _settings;

    private readonly GridView _grid;
    private readonly Label _status;
    private readonly LinkButton _setupHintLink;
    private readonly CheckBox _selectedOnly;
    private readonly CheckBox _duplicateOnLayer;
    private readonly CheckBox _translateStructureNames;
    private readonly DropDown _filterMode;
    private readonly TextArea _selectedItemEditor;
    private readonly Label _selectedItemLabel;
    private readonly DropDown _sourceLanguage;
    private readonly DropDown _targetLanguage;
    /// <summary>
    /// Installed packages only. They drive both dropdowns, and the list stays empty when loading
    /// fails.
    /// </summary>
    private List<ArgosPackageInfo> _installedArgosPairs = new();
    /// <summary>
    /// Set while the editor is filled from the grid, so the editor's TextChanged handler does not
    /// write that text back as a user edit.
    /// </summary>
    private bool _suppressSelectedEditorEvents;
    /// <summary>
    /// Value of the selected row's FinalText when it was loaded into the editor. LostFocus compares
    /// against it to decide whether the user changed anything.
    /// </summary>
    private string _selectedItemOriginalText = string.Empty;

    public TranslationDialog(RhinoDoc doc)
    {
        _doc = doc;
        _settings = PluginStore.LoadSettings();

        Title = "Translate Drawing";
        ClientSize = new Size(1080, 620);
        Padding = 12;
        Resizable = true;

        // The source dropdown starts with the full language catalog. It shrinks to the installed
        // source languages once LoadInstalledPairsAsync has run.
        _sourceLanguage = BuildLanguageDropDown(_settings.SourceLanguage);
        // The target dropdown starts empty. RefreshTargetOptionsForSelectedSourceAsync fills it
        // after the installed pairs are loaded.
        _targetLanguage = new DropDown { DataStore = new ListItemCollection() };
        _selectedOnly = new CheckBox { Text = "Selected objects only", Checked = _settings.UseSelectedObjectsOnly };
        _duplicateOnLayer = new CheckBox { Text = "Add translated copy on target-language layer", Checked = _settings.DuplicateOnNewLayer };
        _translateStructureNames = new CheckBox { Text = "Translate layer/block/view/clipping names", Checked = _settings.TranslateStructureNames };
        _filterMode = new DropDown
        {
            DataStore = new ListItemCollection
            {
                "All",
                "Needs input",
                "Edited"
            },
            SelectedIndex = 0
        };

        _selectedItemLabel = new Label { Text = "Override selected result (highlighted field):" };
        _selectedItemEditor = new TextArea
        {
            Height = 64,
            Wrap = true,
            BackgroundColor = Colors.LightGoldenrodYellow
        };

        _grid = BuildGrid();
        _status = new Label { Text = "Collect annotations to begin." };
        _setupHintLink = new LinkButton
        {
            Text = string.Empty,
            Visible = false
        };
        _setupHintLink.Click += async (_, _) => await OpenSetupForCurrentPairAsync();
        // Two handlers are attached to the source dropdown and run in the order they were added:
        // first the hint is refreshed, then the target list is rebuilt for the new source.
        _sourceLanguage.SelectedIndexChanged += (_, _) => UpdatePairAvailabilityHint();
        _targetLanguage.SelectedIndexChanged += (_, _) => UpdatePairAvailabilityHint();
        _sourceLanguage.SelectedIndexChanged += async (_, _) => await RefreshTargetOptionsForSelectedSourceAsync();
        // Target changes are saved immediately, so later rebuilds can restore this choice from
        // _settings.TargetLanguage.
        _targetLanguage.SelectedIndexChanged += (_, _) => PersistLanguageSelection();
        _filterMode.SelectedIndexChanged += (_, _) => RefreshGrid();
        _grid.SelectionChanged += (_, _) => SyncSelectedEditorFromGrid();
        // Typing in the override box writes to the selected row live. The similar-rows prompt is
        // deferred until the box loses focus.
        _selectedItemEditor.TextChanged += (_, _) => ApplySelectedEditorToGrid();
        _selectedItemEditor.LostFocus += (_, _) => PromptApplyOverrideToSimilar();

        var collectTranslateButton = new Button { Text = "Collect + Translate" };
        collectTranslateButton.Click += async (_, _) => await TranslateItemsAsync();

        var ignoreButton = new Button { Text = "Ignore Selected" };
        ignoreButton.Click += (_, _) => IgnoreSelected();

        var applyButton = new Button { Text = "Apply To Drawing" };
        applyButton.Click += (_, _) => ApplyTranslations();

        var closeButton = new Button { Text = "Close" };
        closeButton.Click += (_, _) => Close(false);

        var manageButton = new LinkButton { Text = "Manage Settings" };
        manageButton.Click += async (_, _) => await OpenSetupForCurrentPairAsync();

        var helpButton = new LinkButton { Text = "Help" };
        helpButton.Click += (_, _) => new HelpDialog().ShowModal(RhinoEtoApp.MainWindow);

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                BuildSettingsLayout(),
                _setupHintLink,
                new StackLayoutItem(_grid, true),
                _selectedItemLabel,
                _selectedItemEditor,
                _status,
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items =
                    {
                        collectTranslateButton,
                        ignoreButton,
                        applyButton,
                        closeButton,
                        null,
                        manageButton,
                        helpButton
                    }
                }
            }
        };

        // The target list is still empty here, so the hint uses the "de" fallback until the pairs
        // load.
        UpdatePairAvailabilityHint();

        // Loading the packages is asynchronous and waits until the dialog is shown, so the window
        // can appear before the package query completes.
        Shown += async (_, _) =>
        {
            await LoadInstalledPairsAsync();
        };
    }

    private Control BuildSettingsLayout()
    {
        return new TableLayout
        {
            Rows =
            {
                new TableRow(
                    new TableCell(new Label { Text = "Source" }),
                    _sourceLanguage,
                    new TableCell(new Label { Text = "Target" }),
                    _targetLanguage
                ),
                new TableRow(
                    _selectedOnly,
                    _duplicateOnLayer,
                    _translateStructureNames,
                    null
                ),
                new TableRow(
                    new TableCell(new Label { Text = "Filter" }),
                    _filterMode,
                    null,
                    null
                )
            }
        };
    }

    /// <summary>
    /// Selects the catalog entry whose code equals selectedCode exactly, and falls back to the
    /// first entry when no code matches.
    /// </summary>
    private static DropDown BuildLanguageDropDown(string selectedCode)
    {
        var items = new ListItemCollection();
        var selectedIndex = 0;
        for (var i = 0; i < LanguageCatalog.All.Count; i++)
        {
            var lang = LanguageCatalog.All[i];
            items.Add(new ListItem { Key = lang.Code, Text = lang.Name });
            if (lang.Code == selectedCode)
            {
                selectedIndex = i;
            }
        }

        return new DropDown
        {
            DataStore = items,
            SelectedIndex = selectedIndex
        };
    }

    /// <summary>
    /// Only the Result column is editable. Multiple selection lets Ignore Selected remove several
    /// rows at once.
    /// </summary>
    private GridView BuildGrid()
    {
        var grid = new GridView
        {
            ShowHeader = true,
            AllowMultipleSelection = true
        };

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Type",
            DataCell = new TextBoxCell { Binding = Binding.Property<TranslationItem, string>(x => x.ObjectType) },
            Width = 130
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Original",
            DataCell = new TextBoxCell { Binding = Binding.Property<TranslationItem, string>(x => x.SourceText) },
            Width = 340
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Result",
            Editable = true,
            DataCell = new TextBoxCell { Binding = Binding.Property<TranslationItem, string>(x => x.FinalText) },
            Width = 340
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Dictionary Hit",
            DataCell = new TextBoxCell { Binding = Binding.Property<TranslationItem, string>(x => x.DictionaryHit) },
            Width = 160
        });

        return grid;
    }

    /// <summary>
    /// Saves settings first so the collector and later steps see the current checkbox values. Any
    /// previously collected items, together with their edits, are discarded.
    /// </summary>
    private void CollectItems()
    {
        SaveSettings();
        _items.Clear();
        var collected = AnnotationCollector.Collect(_doc, _selectedOnly.Checked == true, _translateStructureNames.Checked == true);
        _items.AddRange(collected);
        RefreshGrid();
        _status.Text = $"Collected {_items.Count} annotation items.";
    }

    /// <summary>
    /// Exits early when no target is selected, which happens when no installed pair exists for the
    /// source. Items are collected only when the list is empty. Otherwise the existing items,
    /// including manual edits, are translated again in place.
    /// </summary>
    private async Task TranslateItemsAsync()
    {
        if (string.IsNullOrWhiteSpace(GetDropDownKey(_targetLanguage, string.Empty)))
        {
            _status.Text = "No installed Argos pair available for selected source language. Open Manage Settings to install a pair.";
            return;
        }

        if (_items.Count == 0)
        {
            CollectItems();
            if (_items.Count == 0)
            {
                _status.Text = "No supported annotation text found.";
                return;
            }
        }

        SaveSettings();

        _status.Text = "Translating with local dictionary...";

        try
        {
            var dictionary = PluginStore.LoadDictionary();
            var translator = new TranslationService(_settings, dictionary);
            // Progress<T> captures the UI synchronization context of the thread that creates it,
            // so status updates from the translator run on the UI thread.
            var progress = new Progress<string>(line =>
            {
                _status.Text = line;
            });
            await translator.TranslateAsync(_items, CancellationToken.None, progress);

            RefreshGrid();
            // Counts hits by matching the exact DictionaryHit labels. Own counts "Own dictionary"
            // and "Apertium lexicon", Argos counts "Argos translated" and its cached form. Any
            // other label falls into neither count.
            var ownHits = _items.Count(x => string.Equals(x.DictionaryHit, "Own dictionary", StringComparison.Ordinal)
                                            || string.Equals(x.DictionaryHit, "Apertium lexicon", StringComparison.Ordinal));
            var argosHits = _items.Count(x => string.Equals(x.DictionaryHit, "Argos translated", StringComparison.Ordinal)
                                              || string.Equals(x.DictionaryHit, "Cached Argos translation", StringComparison.Ordinal));
            var needsInput = _items.Count(x => string.Equals(x.DictionaryHit, "Needs input", StringComparison.Ordinal));

            // A run in which every item is "Needs input" or has another label gets the setup
            // advice instead of the summary.
            if (ownHits + argosHits == 0)
            {
                _status.Text = $"No automatic translations found. Check Argos setup or add terms to your dictionary. Needs input: {needsInput}.";
            }
            else
            {
                _status.Text = $"Translated {_items.Count} items. Own: {ownHits}, Argos: {argosHits}, Needs input: {needsInput}.";
            }

            UpdatePairAvailabilityHint();
        }
        catch (Exception ex)
        {
            _status.Text = $"Translation failed: {ex.Message}";
            RhinoApp.WriteLine($"Translation error: {ex}");
        }
    }

    /// <summary>
    /// Removes the selected rows from the master list only, so they are dropped for this session
    /// and are not written back on apply.
    /// </summary>
    private void IgnoreSelected()
    {
        if (_grid.SelectedRows == null || !_grid.SelectedRows.Any())
        {
            _status.Text = "Select one or more rows to ignore.";
            return;
        }

        var removeItems = _grid.SelectedItems.OfType<TranslationItem>().ToList();
        foreach (var item in removeItems)
        {
            _items.Remove(item);
        }

        // The grid is reset to the full remaining list, and RefreshGrid then reapplies the active
        // filter.
        _grid.DataStore = _items.ToList();
        RefreshGrid();
        _status.Text = $"Ignored {removeItems.Count} rows. Remaining: {_items.Count}.";
    }

    /// <summary>
    /// Manual overrides are saved to the dictionary before the writer runs. The writer receives the
    /// just-saved settings, which decide between in-place replacement and a copy on a
    /// target-language layer.
    /// </summary>
    private void ApplyTranslations()
    {
        if (_items.Count == 0)
        {
            _status.Text = "Nothing to apply.";
            return;
        }

        SaveSettings();
        var savedOverrides = DictionaryOverrideService.SaveOverrides(_items, _settings.SourceLanguage, _settings.TargetLanguage);
        var changed = AnnotationWriter.Apply(_doc, _items, _settings);
        var sourceLayerHint = _settings.DuplicateOnNewLayer
            ? $"Applied {changed} translated annotations and organized Text_Annotations source/target sublayers."
            : $"Replaced {changed} annotations in place.";
        _status.Text = savedOverrides > 0
            ? $"{sourceLayerHint} Saved {savedOverrides} manual overrides to dictionary."
            : sourceLayerHint;
    }

    private void SaveSettings()
    {
        // The source falls back to "en" when nothing is selected. The target falls back to the
        // previously stored target, so an empty target list does not erase the stored choice.
        _settings.SourceLanguage = GetDropDownKey(_sourceLanguage, "en");
        _settings.TargetLanguage = GetDropDownKey(_targetLanguage, _settings.TargetLanguage);
        _settings.UseSelectedObjectsOnly = _selectedOnly.Checked == true;
        _settings.DuplicateOnNewLayer = _duplicateOnLayer.Checked == true;
        _settings.TranslateStructureNames = _translateStructureNames.Checked == true;
        PluginStore.SaveSettings(_settings);
        UpdatePairAvailabilityHint();
    }

    /// <summary>
    /// Rebuilds the grid from the master list using the filter mode. "Edited" shows rows whose
    /// trimmed FinalText differs from the trimmed MachineTranslation. Two null values count as
    /// equal and are hidden, while null versus "" counts as different.
    /// </summary>
    private void RefreshGrid()
    {
        var mode = _filterMode.SelectedValue?.ToString() ?? "All";
        IEnumerable<TranslationItem> filtered = _items;

        if (string.Equals(mode, "Needs input", StringComparison.Ordinal))
        {
            filtered = _items.Where(x => string.Equals(x.DictionaryHit, "Needs input", StringComparison.Ordinal));
        }
        else if (string.Equals(mode, "Edited", StringComparison.Ordinal))
        {
            filtered = _items.Where(x =>
                !string.Equals(
                    x.FinalText?.Trim(),
                    x.MachineTranslation?.Trim(),
                    StringComparison.Ordinal));
        }

        _grid.DataStore = filtered.ToList();
        // Replacing the DataStore can change the selection, so the override box is reloaded to
        // match the current row.
        SyncSelectedEditorFromGrid();
    }

    /// <summary>
    /// Copies the selected row's FinalText into the override box and records it as the baseline.
    /// With no selection, the box and the baseline are both cleared.
    /// </summary>
    private void SyncSelectedEditorFromGrid()
    {
        _suppressSelectedEditorEvents = true;
        if (_grid.SelectedItem is TranslationItem selected)
        {
            _selectedItemEditor.Text = selected.FinalText;
            _selectedItemOriginalText = selected.FinalText ?? string.Empty;
        }
        else
        {
            _selectedItemEditor.Text = string.Empty;
            _selectedItemOriginalText = string.Empty;
        }

        _suppressSelectedEditorEvents = false;
    }

    /// <summary>
    /// Writes the override box into the selected row and redraws only that row. Nothing happens
    /// during programmatic fills or when no row is selected.
    /// </summary>
    private void ApplySelectedEditorToGrid()
    {
        if (_suppressSelectedEditorEvents)
        {
            return;
        }

        if (_grid.SelectedItem is not TranslationItem selected)
        {
            return;
        }

        selected.FinalText = _selectedItemEditor.Text ?? string.Empty;
        _grid.ReloadData(_grid.SelectedRow);
    }

    /// <summary>
    /// Runs when the override box loses focus. If the text differs from the baseline, the user is
    /// offered the same text for every other row whose trimmed source matches case-insensitively.
    /// </summary>
    private void PromptApplyOverrideToSimilar()
    {
        if (_grid.SelectedItem is not TranslationItem selected)
        {
            return;
        }

        var changed = !string.Equals(_selectedItemOriginalText, selected.FinalText ?? string.Empty, StringComparison.Ordinal);
        if (!changed)
        {
            return;
        }

        // Matches on the full _items list, not just the filtered rows, so rows hidden by the
        // filter can change too.
        var similarRows = _items
            .Where(x => x != selected && string.Equals(x.SourceText.Trim(), selected.SourceText.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (similarRows.Count == 0)
        {
            // No similar rows exist, so the baseline is updated and the next focus loss does not
            // treat this edit as new.
            _selectedItemOriginalText = selected.FinalText ?? string.Empty;
            return;
        }

        // The default button is No, so pressing Enter leaves the other rows unchanged.
        var result = MessageBox.Show(
            this,
            $"Apply this override to {similarRows.Count} similar rows with the same source text?",
            "Apply Override",
            MessageBoxButtons.YesNo,
            MessageBoxType.Question,
            MessageBoxDefaultButton.No);

        if (result == DialogResult.Yes)
        {
            var newText = selected.FinalText ?? string.Empty;
            foreach (var row in similarRows)
            {
                row.FinalText = newText;
            }

            RefreshGrid();
            // The count includes the edited row itself. For example, 3 similar rows are reported
            // as 4.
            _status.Text = $"Applied override to {similarRows.Count + 1} similar rows.";
        }

        // The baseline is reset whether the answer was Yes or No, so the same edit is not offered
        // again.
        _selectedItemOriginalText = selected.FinalText ?? string.Empty;
    }

    /// <summary>
    /// Saves first so the management dialog opens with the current selections. Settings are
    /// reloaded after it closes because that dialog may have changed them. The pairs are then
    /// re-queried and the dropdowns reselected.
    /// </summary>
    private async Task OpenSetupForCurrentPairAsync()
    {
        SaveSettings();
        var page = new TranslationManagementDialog();
        page.ShowModal(RhinoEtoApp.MainWindow);
        _settings = PluginStore.LoadSettings();
        await LoadInstalledPairsAsync().ConfigureAwait(true);
        UpdateLanguageSelections();
    }

    private void UpdateLanguageSelections()
    {
        var targetCode = _settings.TargetLanguage;
        SelectLanguage(_sourceLanguage, _settings.SourceLanguage);
        SelectLanguage(_targetLanguage, targetCode);

        UpdatePairAvailabilityHint();
    }

    /// <summary>
    /// Compares keys with exact string equality. When several entries match, the last one wins.
    /// When none match, the current selection is left unchanged.
    /// </summary>
    internal static void SelectLanguage(DropDown dropDown, string code)
    {
        var items = dropDown.DataStore as ListItemCollection;
        for (var i = 0; i < (items?.Count ?? 0); i++)
        {
            if (items[i].Key == code)
            {
                dropDown.SelectedIndex = i;
            }
        }
    }

    /// <summary>
    /// Settings are persisted before the query so the package lookup sees the current languages. On
    /// failure the installed list is emptied and the dropdowns keep their current contents.
    /// </summary>
    private async Task LoadInstalledPairsAsync()
    {
        try
        {
            PluginStore.SaveSettings(_settings);
            var packages = await ArgosLocalSetupService.GetPackagesAsync(_settings, _settings.SourceLanguage, _settings.TargetLanguage, CancellationToken.None).ConfigureAwait(true);
            _installedArgosPairs = packages.Where(x => x.Installed).ToList();

            // The source list is rebuilt first, because the target options depend on the selected
            // source.
            RefreshSourceOptions();
            await RefreshTargetOptionsForSelectedSourceAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _installedArgosPairs = new List<ArgosPackageInfo>();
            _status.Text = $"Could not load installed Argos pairs: {ex.Message}";
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Targets are the installed pairs'
    /// destination codes, with the source itself excluded, sorted by display name.
    /// </summary>
    private Task RefreshTargetOptionsForSelectedSourceAsync()
    {
        var source = GetDropDownKey(_sourceLanguage, _settings.SourceLanguage);
        var currentTarget = _settings.TargetLanguage;

        // With pivot translation on and a source→en pair installed, targets reachable from English
        // are offered too. Example: with fr→en, en→de and en→es installed and source fr, fromCodes
        // is {fr, en} and the targets are en, de and es.
        var fromCodes = _settings.UseEnglishPivotTranslation
                        && _installedArgosPairs.Any(x => string.Equals(x.FromCode, source, StringComparison.OrdinalIgnoreCase)
                                                         && string.Equals(x.ToCode, "en", StringComparison.OrdinalIgnoreCase))
            ? new[] { source, "en" }
            : new[] { source };
        var availableTargets = _installedArgosPairs
            .Where(x => fromCodes.Contains(x.FromCode, StringComparer.OrdinalIgnoreCase))
            .Select(x => x.ToCode)
            .Where(x => !string.IsNullOrWhiteSpace(x) && !string.Equals(x, source, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => LanguageCatalog.GetDisplayName(x))
            .ToList();

        var items = new ListItemCollection();
        var selectedIndex = -1;
        for (var i = 0; i < availableTargets.Count; i++)
        {
            var code = availableTargets[i];
            items.Add(new ListItem { Key = code, Text = LanguageCatalog.GetDisplayName(code) });
            if (string.Equals(code, currentTarget, StringComparison.OrdinalIgnoreCase))
            {
                selectedIndex = i;
            }
        }

        _targetLanguage.DataStore = items;
        // Reselects the stored target when it is still available, otherwise the first entry, and
        // -1 when the list is empty.
        _targetLanguage.SelectedIndex = selectedIndex >= 0 ? selectedIndex : (items.Count > 0 ? 0 : -1);

        PersistLanguageSelection();
        // This hint text is replaced whenever UpdatePairAvailabilityHint runs afterwards, for
        // example when a dropdown selection changes.
        if (items.Count == 0)
        {
            var sourceDisplay = LanguageCatalog.GetDisplayName(source);
            _setupHintLink.Text = $"No installed Argos target pairs for {sourceDisplay}. Click here to install a pair.";
            _setupHintLink.Visible = true;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Restricts the source dropdown to languages that have at least one installed pair, keeping
    /// the previous source when possible and otherwise using the first entry. When no pairs are
    /// installed, the existing dropdown is kept and only the previous source is reselected.
    /// </summary>
    private void RefreshSourceOptions()
    {
        var oldSource = _settings.SourceLanguage;
        var availableSources = _installedArgosPairs
            .Select(x => x.FromCode)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => LanguageCatalog.GetDisplayName(x))
            .ToList();

        if (availableSources.Count == 0)
        {
            SelectLanguage(_sourceLanguage, oldSource);
            return;
        }

        var items = new ListItemCollection();
        var selectedSource = 0;
        for (var i = 0; i < availableSources.Count; i++)
        {
            var code = availableSources[i];
            items.Add(new ListItem { Key = code, Text = LanguageCatalog.GetDisplayName(code) });
            if (string.Equals(code, oldSource, StringComparison.OrdinalIgnoreCase))
            {
                selectedSource = i;
            }
        }

        _sourceLanguage.DataStore = items;
        _sourceLanguage.SelectedIndex = selectedSource;
        // The source read back from the dropdown is stored, so settings hold the code that is
        // actually selected.
        _settings.SourceLanguage = GetDropDownKey(_sourceLanguage, _settings.SourceLanguage);
        PluginStore.SaveSettings(_settings);
    }

    private void PersistLanguageSelection()
    {
        _settings.SourceLanguage = GetDropDownKey(_sourceLanguage, _settings.SourceLanguage);
        _settings.TargetLanguage = GetDropDownKey(_targetLanguage, _settings.TargetLanguage);
        PluginStore.SaveSettings(_settings);
    }

    /// <summary>
    /// Shows the hint link every time it runs. The count covers every dictionary entry with a
    /// non-blank source and target, across all language pairs, so the text shows the codes but the
    /// number is not per pair.
    /// </summary>
    private void UpdatePairAvailabilityHint()
    {
        var source = GetDropDownKey(_sourceLanguage, "en");
        var target = GetDropDownKey(_targetLanguage, "de");

        var dictionary = PluginStore.LoadDictionary();
        var ownCount = dictionary.Entries.Count(x =>
            !string.IsNullOrWhiteSpace(x.Source) &&
            !string.IsNullOrWhiteSpace(x.Target));

        if (ownCount == 0)
        {
            var sourceDisplay = LanguageCatalog.GetDisplayName(source);
            var targetDisplay = LanguageCatalog.GetDisplayName(target);
            _setupHintLink.Text = $"No own dictionary terms for {sourceDisplay} -> {targetDisplay}. Click here to install Argos pair or edit shared dictionary.";
            _setupHintLink.Visible = true;
        }
        else
        {
            _setupHintLink.Text = $"Available: Own dictionary {ownCount} | Argos fallback enabled";
            _setupHintLink.Visible = true;
        }
    }

    /// <summary>
    /// Resolves the selected language code in three ways: SelectedValue as a string, then as a
    /// ListItem key, then by indexing the ListItemCollection. The fallback is returned only when
    /// all three give no non-blank key.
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

        if (dropDown.SelectedIndex >= 0 && dropDown.DataStore is ListItemCollection items && dropDown.SelectedIndex < items.Count)
        {
            var item = items[dropDown.SelectedIndex];
            if (!string.IsNullOrWhiteSpace(item.Key))
            {
                return item.Key;
            }
        }

        return fallback;
    }
}
