/*
 * An Eto dialog for editing the plugin's translation dictionary. The constructor loads the
 * dictionary from PluginStore, builds two language drop-downs and an editable five-column grid,
 * and wires the buttons. Every button works on the in-memory `_dictionary.Entries` and then calls
 * ReloadGrid, because the grid only holds a list built from those entries. The dictionary goes
 * back to PluginStore only when Save runs; import and export read and write delimited
 * source/target text files through SplitCsv and EscapeCsv.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Services;

namespace RhinoTranslatePlugin.UI;

/// <summary>
/// The dialog returns true only after Save has stored the dictionary; Cancel returns false.
/// </summary>
public sealed class DictionaryEditorDialog : Dialog<bool>
{
    /// <summary>
    /// Loaded once in the constructor; every button edits this object, and the grid shows a list
    /// built from its Entries.
    /// </summary>
    private readonly TranslationDictionary _dictionary;
    private readonly GridView _grid;

    public DictionaryEditorDialog()
    {
        Title = "Translation Dictionary";
        ClientSize = new Size(880, 500);
        Padding = 12;
        Resizable = true;

        // Must be loaded before the drop-downs are built, because their initial selection comes
        // from the stored language codes.
        _dictionary = PluginStore.LoadDictionary();

        var sourceLanguage = BuildLanguageDropDown(_dictionary.SourceLanguage);
        var targetLanguage = BuildLanguageDropDown(_dictionary.TargetLanguage);
        // The grid must exist before ReloadGrid runs, because ReloadGrid assigns
        // `_grid.DataStore`.
        _grid = BuildGrid();
        ReloadGrid();

        var addButton = new Button { Text = "Add Entry" };
        addButton.Click += (_, _) =>
        {
            // The blank row is appended at the end, and ReloadGrid is needed because the grid's
            // list is rebuilt from Entries rather than tracking it.
            _dictionary.Entries.Add(new DictionaryEntry());
            ReloadGrid();
        };

        var removeButton = new Button { Text = "Remove Selected" };
        removeButton.Click += (_, _) =>
        {
            // SelectedRow is negative when nothing is selected; a grid row index matches the
            // Entries index because ReloadGrid builds the list from Entries in the same order.
            if (_grid.SelectedRow < 0 || _grid.SelectedRow >= _dictionary.Entries.Count)
            {
                return;
            }

            _dictionary.Entries.RemoveAt(_grid.SelectedRow);
            ReloadGrid();
        };

        var saveButton = new Button { Text = "Save" };
        saveButton.Click += (_, _) =>
        {
            // The fallback codes "en" and "de" are used only when GetDropDownKey finds no key in
            // the drop-down.
            _dictionary.SourceLanguage = GetDropDownKey(sourceLanguage, "en");
            _dictionary.TargetLanguage = GetDropDownKey(targetLanguage, "de");
            PluginStore.SaveDictionary(_dictionary);
            Close(true);
        };

        var collectButton = new Button { Text = "Collect From Drawing" };
        collectButton.Click += (_, _) =>
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            var collected = AnnotationCollector.Collect(doc, selectedOnly: false);
            // Existing sources are trimmed, empty ones are dropped, and matching ignores case, so
            // a stored "Door" blocks a collected "door ".
            var existing = _dictionary.Entries
                .Select(x => x.Source.Trim())
                .Where(x => x.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var added = 0;
            foreach (var item in collected)
            {
                var source = item.SourceText?.Trim() ?? string.Empty;
                // Texts shorter than two characters are skipped: "A" is dropped, "AB" is kept.
                if (source.Length < 2 || existing.Contains(source))
                {
                    continue;
                }

                _dictionary.Entries.Add(new DictionaryEntry
                {
                    Source = source,
                    Target = string.Empty,
                    IgnoreCase = true,
                    LockTerm = false,
                    Notes = "Collected from drawing"
                });
                // Adding to the set also blocks duplicates within the same collection run.
                existing.Add(source);
                added++;
            }

            ReloadGrid();
            MessageBox.Show(this, $"Collected {added} new terms from drawing.", "Dictionary Collection");
        };

        var importButton = new Button { Text = "Import CSV/TSV" };
        importButton.Click += (_, _) =>
        {
            ImportDictionaryFile();
        };

        var exportButton = new Button { Text = "Export CSV/TSV" };
        exportButton.Click += (_, _) =>
        {
            ExportDictionaryFile();
        };

        var cancelButton = new Button { Text = "Cancel" };
        cancelButton.Click += (_, _) => Close(false);

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new TableLayout(
                    new TableRow(new TableCell(new Label { Text = "Source Language", VerticalAlignment = VerticalAlignment.Center }), sourceLanguage),
                    new TableRow(new TableCell(new Label { Text = "Target Language", VerticalAlignment = VerticalAlignment.Center }), targetLanguage)),
                new StackLayoutItem(_grid, expand: true),
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items =
                    {
                        addButton,
                        removeButton,
                        collectButton,
                        importButton,
                        exportButton,
                        null,
                        saveButton,
                        cancelButton
                    }
                }
            }
        };
    }

    private void ImportDictionaryFile()
    {
        var openDialog = new OpenFileDialog { Title = "Import Dictionary" };
        openDialog.Filters.Add(new FileFilter("CSV/TSV", ".csv", ".tsv", ".txt"));
        openDialog.Filters.Add(new FileFilter("All Files", ".*"));

        if (openDialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrWhiteSpace(openDialog.FileName))
        {
            return;
        }

        var lines = File.ReadAllLines(openDialog.FileName);
        var added = 0;
        var updated = 0;

        // The header is recognised only when the first line, after trimming and turning tabs into
        // commas, is exactly lowercase "source,target". "source\ttarget" matches, but
        // "Source,Target" is imported as an ordinary entry.
        var header = lines.Length > 0 && string.Equals(lines[0].Trim().Replace('\t', ','), "source,target", StringComparison.Ordinal);
        foreach (var rawLine in lines.Skip(header ? 1 : 0))
        {
            var line = rawLine?.Trim() ?? string.Empty;
            // Blank lines and lines starting with # are skipped.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            // The delimiter is chosen per line, and tab-split lines get no quote handling:
            // "a,b\tc" yields "a,b" and "c".
            var splitChar = line.Contains('\t') ? '\t' : ',';
            var parts = splitChar == ',' ? SplitCsv(line) : line.Split(splitChar);
            // Only the first two columns are read, and any further columns are ignored.
            if (parts.Length < 2)
            {
                continue;
            }

            var source = parts[0].Trim();
            var target = parts[1].Trim();
            // Rows with an empty target are skipped, so an import never clears an existing target.
            if (source.Length == 0 || target.Length == 0)
            {
                continue;
            }

            // Matching uses the trimmed source and ignores case, and the first match wins. An
            // update replaces Target and Notes and forces IgnoreCase, but keeps LockTerm and the
            // stored spelling of Source.
            var existing = _dictionary.Entries.FirstOrDefault(x =>
                string.Equals(x.Source.Trim(), source, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                _dictionary.Entries.Add(new DictionaryEntry
                {
                    Source = source,
                    Target = target,
                    IgnoreCase = true,
                    LockTerm = false,
                    Notes = "Imported"
                });
                added++;
            }
            else
            {
                existing.Target = target;
                existing.IgnoreCase = true;
                existing.Notes = "Imported update";
                updated++;
            }
        }

        ReloadGrid();
        MessageBox.Show(this, $"Imported dictionary. Added: {added}, Updated: {updated}", "Import Complete");
    }

    private void ExportDictionaryFile()
    {
        var saveDialog = new SaveFileDialog
        {
            Title = "Export Dictionary",
            FileName = "dictionary-export.tsv"
        };
        saveDialog.Filters.Add(new FileFilter("TSV", ".tsv"));
        saveDialog.Filters.Add(new FileFilter("CSV", ".csv"));

        if (saveDialog.ShowDialog(this) != DialogResult.Ok || string.IsNullOrWhiteSpace(saveDialog.FileName))
        {
            return;
        }

        // The delimiter follows the chosen file name, not the selected filter: any name that does
        // not end in ".csv" is written with tabs.
        var delimiter = saveDialog.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            ? ','
            : '\t';

        using (var writer = new StreamWriter(saveDialog.FileName, false))
        {
            // This header is the one the import recognises, so an exported file reads back without
            // its header becoming an entry.
            writer.WriteLine(delimiter == ',' ? "source,target" : "source\ttarget");

            foreach (var entry in _dictionary.Entries)
            {
                // Line breaks become spaces so each entry stays on one line. Entries with no
                // target, such as freshly collected terms, are left out of the export.
                var source = entry.Source?.Replace("\r", " ").Replace("\n", " ").Trim() ?? string.Empty;
                var target = entry.Target?.Replace("\r", " ").Replace("\n", " ").Trim() ?? string.Empty;
                if (source.Length == 0 || target.Length == 0)
                {
                    continue;
                }

                if (delimiter == ',')
                {
                    writer.WriteLine($"{EscapeCsv(source)},{EscapeCsv(target)}");
                }
                else
                {
                    writer.WriteLine($"{source}\t{target}");
                }
            }

            MessageBox.Show(this, $"Exported dictionary to {saveDialog.FileName}", "Export Complete");
        }
    }

    /// <summary>
    /// A value is quoted only when it contains a comma or a quote, and inner quotes are doubled:
    /// a"b becomes "a""b".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (!value.Contains(',') && !value.Contains('"'))
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\"\"")}\"";
    }

    /// <summary>
    /// A quote starts quoting only at the start of a field, and inside quotes a doubled quote adds
    /// one literal quote. Commas outside quotes end a field. For example, "a""b",c yields a"b and
    /// c, while x"y keeps its quote as a literal character because its field was not empty.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        var parts = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (quoted && line[i] == '"' && i + 1 < line.Length && line[i + 1] == '"')
            {
                field.Append('"');
                i++;
            }
            else if (line[i] == '"' && (quoted || field.Length == 0))
            {
                quoted = !quoted;
            }
            else if (line[i] == ',' && !quoted)
            {
                parts.Add(field.ToString());
                field.Clear();
            }
            else
            {
                field.Append(line[i]);
            }
        }

        // The last field is always added, so a trailing comma gives an empty final field and "a"
        // alone gives a single part.
        parts.Add(field.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// Items are keyed by language code and display the language name. If the stored code is not in
    /// LanguageCatalog, the first item is selected.
    /// </summary>
    private static DropDown BuildLanguageDropDown(string selectedCode)
    {
        var dataStore = new ListItemCollection();
        var selectedIndex = 0;

        for (var index = 0; index < LanguageCatalog.All.Count; index++)
        {
            var option = LanguageCatalog.All[index];
            dataStore.Add(new ListItem
            {
                Key = option.Code,
                Text = option.Name
            });

            // Codes are compared exactly and case-sensitively; if a code appears more than once,
            // the last match is selected.
            if (option.Code == selectedCode)
            {
                selectedIndex = index;
            }
        }

        return new DropDown
        {
            DataStore = dataStore,
            SelectedIndex = selectedIndex
        };
    }

    /// <summary>
    /// Tries SelectedValue as a string, then SelectedValue as a ListItem's Key, then the Key of the
    /// DataStore item at SelectedIndex. The fallback is returned only when all three give a blank
    /// result.
    /// </summary>
    private static string GetDropDownKey(DropDown dropDown, string fallback)
    {
        var selectedString = dropDown.SelectedValue as string;
        if (!string.IsNullOrWhiteSpace(selectedString))
        {
            return selectedString;
        }

        var selectedItem = dropDown.SelectedValue as ListItem;
        if (selectedItem != null && !string.IsNullOrWhiteSpace(selectedItem.Key))
        {
            return selectedItem.Key;
        }

        var selectedIndex = dropDown.SelectedIndex;
        if (selectedIndex >= 0 && dropDown.DataStore is ListItemCollection items)
        {
            if (selectedIndex < items.Count && !string.IsNullOrWhiteSpace(items[selectedIndex].Key))
            {
                return items[selectedIndex].Key;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Single selection keeps SelectedRow pointing at one entry for Remove Selected. Each cell
    /// binds to a DictionaryEntry property, and the two flag columns are edited as text through
    /// IgnoreCaseText and LockTermText.
    /// </summary>
    private GridView BuildGrid()
    {
        var grid = new GridView
        {
            AllowMultipleSelection = false
        };

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Source",
            Editable = true,
            DataCell = new TextBoxCell { Binding = Binding.Property<DictionaryEntry, string>(x => x.Source) },
            Width = 220
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Target",
            Editable = true,
            DataCell = new TextBoxCell { Binding = Binding.Property<DictionaryEntry, string>(x => x.Target) },
            Width = 220
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Ignore Case",
            Editable = true,
            DataCell = new TextBoxCell { Binding = Binding.Property<DictionaryEntry, string>(x => x.IgnoreCaseText) },
            Width = 110
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Lock Term",
            Editable = true,
            DataCell = new TextBoxCell { Binding = Binding.Property<DictionaryEntry, string>(x => x.LockTermText) },
            Width = 110
        });

        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Notes",
            Editable = true,
            DataCell = new TextBoxCell { Binding = Binding.Property<DictionaryEntry, string>(x => x.Notes) },
            Width = 180
        });

        return grid;
    }

    private void ReloadGrid()
    {
        // Builds a new list from Entries on every call, so this must run after each change to
        // Entries for the grid to show it.
        _grid.DataStore = _dictionary.Entries.ToList();
    }
}
