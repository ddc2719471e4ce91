/*
 * First-run setup dialog that walks the user through installing Argos and then a language pair.
 * Settings are loaded once and shared by every button. Each action first copies the dropdown
 * choices into those settings and persists them, so the install service sees the current
 * languages. Installs run asynchronously while a progress dialog streams log lines, and the
 * outcome is written to the status label. Finish marks the welcome setup as completed and closes
 * with true.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Services;
using Rhino.UI;

namespace RhinoTranslatePlugin.UI;

public sealed class WelcomeSetupDialog : Dialog<bool>
{
    /// <summary>
    /// This field is not readonly because it is replaced with a fresh load after the full setup
    /// dialog closes.
    /// </summary>
    private PluginSettings _settings;
    private readonly DropDown _sourceLanguage;
    private readonly DropDown _targetLanguage;
    private readonly Label _status;

    public WelcomeSetupDialog()
    {
        _settings = PluginStore.LoadSettings();

        Title = "Welcome to Rhino Translate";
        ClientSize = new Size(760, 320);
        Padding = 12;
        Resizable = true;

        _sourceLanguage = BuildLanguageDropDown(_settings.SourceLanguage);
        _targetLanguage = BuildLanguageDropDown(_settings.TargetLanguage);
        _status = new Label { Text = "Step 1: Install Argos. Step 2: Install a language pair." };

        var installArgosButton = new Button { Text = "1) Install Argos" };
        // These async event lambdas await the install methods, which report failures through the
        // status label and the progress dialog.
        installArgosButton.Click += async (_, _) => await InstallArgosAsync();

        var installPairButton = new Button { Text = "2) Install Selected Pair" };
        installPairButton.Click += async (_, _) => await InstallSelectedPairAsync();

        var openFullDialogButton = new Button { Text = "Open Full Setup" };
        openFullDialogButton.Click += (_, _) =>
        {
            SaveSettings();
            new TranslationManagementDialog().ShowModal(RhinoEtoApp.MainWindow);
            // Reloading picks up anything persisted while the full dialog was open, and the
            // dropdowns are then re-synced to match.
            _settings = PluginStore.LoadSettings();
            TranslationDialog.SelectLanguage(_sourceLanguage, _settings.SourceLanguage);
            TranslationDialog.SelectLanguage(_targetLanguage, _settings.TargetLanguage);
        };

        var finishButton = new Button { Text = "Finish" };
        finishButton.Click += (_, _) =>
        {
            SaveSettings();
            // SaveSettings has already persisted the languages; the flag is set afterwards and the
            // settings are saved a second time.
            _settings.HasCompletedWelcomeSetup = true;
            PluginStore.SaveSettings(_settings);
            Close(true);
        };

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new Label { Text = "This setup helps you run local translations with your own dictionary + Argos fallback." },
                new Label { Text = "How it works: 1) Install Argos once. 2) Install your language pair(s). 3) Open Translate Drawing, collect + translate, review editable results, then apply to drawing." },
                new TableLayout
                {
                    Rows =
                    {
                        new TableRow(
                            new TableCell(new Label { Text = "Source" }),
                            _sourceLanguage,
                            new TableCell(new Label { Text = "Target" }),
                            _targetLanguage)
                    }
                },
                _status,
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { installArgosButton, installPairButton, openFullDialogButton, null, finishButton }
                }
            }
        };
    }

    private async Task InstallArgosAsync()
    {
        // The current dropdown choices are saved first, so the install receives the languages the
        // user actually selected.
        SaveSettings();
        var progressDialog = new ArgosOperationDialog("Install Argos");
        // A Progress<string> created on the UI thread posts each log line back through that
        // thread's synchronization context.
        var progress = new Progress<string>(line => progressDialog.AppendLog(line));
        // This call is deliberately not awaited, so the progress dialog stays open while the
        // install runs below. MarkCompleted is then called on both the success path and the
        // failure path.
        progressDialog.ShowModalAsync(RhinoEtoApp.MainWindow);
        try
        {
            var env = await ArgosLocalSetupService.InstallAsync(
                _settings,
                _settings.SourceLanguage,
                _settings.TargetLanguage,
                CancellationToken.None,
                progress).ConfigureAwait(true);

            // The resolved interpreter path and bridge script path are stored and saved for later
            // translation calls.
            _settings.PythonExecutable = env.PythonExecutable;
            _settings.ArgosBridgeScriptPath = env.ScriptPath;
            PluginStore.SaveSettings(_settings);
            _status.Text = "Argos installed. Next: install your language pair.";
            progressDialog.MarkCompleted(_status.Text);
        }
        catch (Exception ex)
        {
            _status.Text = "Argos install failed: " + ex.Message;
            RhinoApp.WriteLine("Welcome setup install Argos error: " + ex);
            progressDialog.MarkCompleted(_status.Text);
        }
    }

    private async Task InstallSelectedPairAsync()
    {
        SaveSettings();
        var progressDialog = new ArgosOperationDialog("Install Selected Pair");
        var progress = new Progress<string>(line => progressDialog.AppendLog(line));
        progressDialog.ShowModalAsync(RhinoEtoApp.MainWindow);
        try
        {
            var packages = await ArgosLocalSetupService.GetPackagesAsync(
                _settings,
                _settings.SourceLanguage,
                _settings.TargetLanguage,
                CancellationToken.None).ConfigureAwait(true);

            // A package flagged as the selected pair decides the route. With no such package,
            // InstallPairAsync resolves the pair from the two languages. If the package exists but
            // is not installed, it is installed by its code. If it is already installed, nothing
            // is installed, but the status still reports success.
            var pair = packages.FirstOrDefault(x => x.SelectedPair);
            if (pair == null)
            {
                await ArgosLocalSetupService.InstallPairAsync(
                    _settings,
                    _settings.SourceLanguage,
                    _settings.TargetLanguage,
                    CancellationToken.None,
                    progress).ConfigureAwait(true);
            }
            else if (!pair.Installed)
            {
                await ArgosLocalSetupService.InstallPackageAsync(
                    _settings,
                    pair.Code,
                    CancellationToken.None,
                    progress).ConfigureAwait(true);
            }

            _status.Text = "Installed pair: " + _settings.SourceLanguage + " -> " + _settings.TargetLanguage + ".";
            progressDialog.MarkCompleted(_status.Text);
        }
        catch (Exception ex)
        {
            _status.Text = "Pair install failed: " + ex.Message;
            RhinoApp.WriteLine("Welcome setup install pair error: " + ex);
            progressDialog.MarkCompleted(_status.Text);
        }
    }

    private void SaveSettings()
    {
        // When the dropdown yields no usable key, the previously stored language is kept.
        _settings.SourceLanguage = GetDropDownKey(_sourceLanguage, _settings.SourceLanguage);
        _settings.TargetLanguage = GetDropDownKey(_targetLanguage, _settings.TargetLanguage);
        PluginStore.SaveSettings(_settings);
    }

    internal static DropDown BuildLanguageDropDown(string selectedCode)
    {
        var items = new ListItemCollection();
        // Defaulting to 0 means a code not found in the catalog selects the first catalog
        // language.
        var selectedIndex = 0;
        for (var i = 0; i < LanguageCatalog.All.Count; i++)
        {
            var option = LanguageCatalog.All[i];
            items.Add(new ListItem { Key = option.Code, Text = option.Name });
            // With duplicate codes in the catalog, the last match wins, because the loop keeps
            // overwriting the index.
            if (option.Code == selectedCode)
                selectedIndex = i;
        }

        return new DropDown { DataStore = items, SelectedIndex = selectedIndex };
    }

    internal static string GetDropDownKey(DropDown dropDown, string fallback)
    {
        // SelectedValue may come back as a plain key string or as the ListItem itself, so both
        // shapes are checked.
        if (dropDown.SelectedValue is string keyText && !string.IsNullOrWhiteSpace(keyText))
            return keyText;

        if (dropDown.SelectedValue is ListItem listItem && !string.IsNullOrWhiteSpace(listItem.Key))
            return listItem.Key;

        // SelectedIndex is -1 when nothing is selected, so this lookup by index is skipped in that
        // case.
        if (dropDown.SelectedIndex >= 0)
        {
            if (dropDown.DataStore is ListItemCollection items && dropDown.SelectedIndex < items.Count)
            {
                var item = items[dropDown.SelectedIndex];
                if (!string.IsNullOrWhiteSpace(item.Key))
                    return item.Key;
            }
        }

        // For example, with no selection and an empty SelectedValue, the caller's existing code is
        // returned unchanged.
        return fallback;
    }
}
