/*
 * Shows a resizable dialog listing the preferred language pairs reported by
 * ApertiumLexiconService, each marked with whether it is installed, and lets the user install or
 * remove the selected pair. Rows are built once in the constructor and kept in _rows. The Refresh
 * button, a removal and a successful install each end by re-reading the installed keys and
 * rebinding the grid to that same list. Installation runs asynchronously while a separate
 * ArgosOperationDialog shows its progress lines. Close returns true as the dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using RhinoTranslatePlugin.Services;

namespace RhinoTranslatePlugin.UI;

public sealed class OpenDictPairManagerDialog : Dialog<bool>
{
    private sealed class PairRow
    {
        public string Source { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public string TargetName { get; set; } = string.Empty;
        /// <summary>
        /// Uses the "source-target" form, so "en" and "es" give "en-es". This is the same format
        /// BuildRows checks against the installed keys, which keeps RefreshRows consistent with the
        /// initial build.
        /// </summary>
        public string PairKey => $"{Source}-{Target}";
        public bool Installed { get; set; }
    }

    private readonly GridView _grid;
    private readonly Label _status;
    /// <summary>
    /// The same list instance stays bound to the grid for the dialog's lifetime. RefreshRows
    /// changes its rows in place, so the set and order of pairs never change after construction.
    /// </summary>
    private readonly List<PairRow> _rows;

    public OpenDictPairManagerDialog()
    {
        Title = "Open Dictionary Pairs";
        ClientSize = new Size(860, 520);
        Padding = 12;
        Resizable = true;

        _rows = BuildRows();
        _grid = BuildGrid();
        _grid.DataStore = _rows;

        _status = new Label { Text = "Install preferred language pairs for fast local dictionary lookups." };
        var refreshButton = new Button { Text = "Refresh" };
        refreshButton.Click += (_, _) => RefreshRows();

        var installButton = new Button { Text = "Install Selected" };
        installButton.Click += async (_, _) => await InstallSelectedAsync();

        var removeButton = new Button { Text = "Remove Selected" };
        removeButton.Click += (_, _) => RemoveSelected();

        var closeButton = new Button { Text = "Close" };
        closeButton.Click += (_, _) => Close(true);

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { refreshButton, installButton, removeButton, null, closeButton }
                },
                new StackLayoutItem(_grid, expand: true),
                _status
            }
        };
    }

    private static List<PairRow> BuildRows()
    {
        // The installed keys are fetched once and checked against each preferred pair in the same
        // "source-target" format that PairKey produces.
        var installed = ApertiumLexiconService.GetInstalledPairKeys();
        var rows = new List<PairRow>();
        foreach (var pair in ApertiumLexiconService.GetPreferredPairs())
        {
            rows.Add(new PairRow
            {
                Source = pair.sourceLanguage,
                Target = pair.targetLanguage,
                SourceName = LanguageCatalog.GetDisplayName(pair.sourceLanguage),
                TargetName = LanguageCatalog.GetDisplayName(pair.targetLanguage),
                Installed = installed.Contains($"{pair.sourceLanguage}-{pair.targetLanguage}")
            });
        }

        // Sorted by display names, then target name, so a row's position follows the shown names
        // rather than the language codes.
        return rows
            .OrderBy(x => x.SourceName)
            .ThenBy(x => x.TargetName)
            .ToList();
    }

    private GridView BuildGrid()
    {
        var grid = new GridView { ShowHeader = true };
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Source",
            DataCell = new TextBoxCell(nameof(PairRow.SourceName)),
            Width = 180
        });
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Target",
            DataCell = new TextBoxCell(nameof(PairRow.TargetName)),
            Width = 180
        });
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Pair",
            DataCell = new TextBoxCell(nameof(PairRow.PairKey)),
            Width = 120
        });
        grid.Columns.Add(new GridColumn
        {
            HeaderText = "Installed",
            DataCell = new TextBoxCell { Binding = Binding.Property<PairRow, string>(x => x.Installed ? "Yes" : "No") },
            Width = 100
        });

        return grid;
    }

    private async System.Threading.Tasks.Task InstallSelectedAsync()
    {
        // With no selection, or a selected item that is not a PairRow, nothing starts and only the
        // status line changes.
        if (_grid.SelectedItem is not PairRow row)
        {
            _status.Text = "Select a language pair first.";
            return;
        }

        var dialog = new ArgosOperationDialog($"Install Open Dictionary {row.PairKey}");
        var progress = new Progress<string>(line => dialog.AppendLog(line));
        // The progress dialog is shown without awaiting it, so the download below starts while the
        // dialog is open.
        _ = dialog.ShowModalAsync(RhinoEtoApp.MainWindow);
        try
        {
            // ConfigureAwait(true) resumes on the UI context, which the label and grid updates
            // after the await need. A default token is passed, so nothing here cancels the
            // download.
            await ApertiumLexiconService.DownloadPairAsync(row.Source, row.Target, default, progress).ConfigureAwait(true);
            dialog.MarkCompleted($"Installed pair {row.PairKey}");
            _status.Text = $"Installed {row.PairKey}";
            RefreshRows();
        }
        catch (System.Exception ex)
        {
            dialog.AppendLog(ex.Message);
            dialog.MarkCompleted($"Failed: {ex.Message}");
            _status.Text = $"Install failed: {ex.Message}";
        }
    }

    private void RemoveSelected()
    {
        if (_grid.SelectedItem is not PairRow row)
        {
            _status.Text = "Select a language pair first.";
            return;
        }

        // Removal runs synchronously on the UI thread with no confirmation step, and the status
        // then reports the pair as removed.
        ApertiumLexiconService.RemovePair(row.Source, row.Target);
        _status.Text = $"Removed {row.PairKey}";
        RefreshRows();
    }

    private void RefreshRows()
    {
        var installed = ApertiumLexiconService.GetInstalledPairKeys();
        foreach (var row in _rows)
        {
            row.Installed = installed.Contains(row.PairKey);
        }

        // PairRow raises no change notifications, so clearing DataStore before reassigning the
        // same list is what makes the grid re-read the changed Installed values.
        _grid.DataStore = null;
        _grid.DataStore = _rows;
    }
}
