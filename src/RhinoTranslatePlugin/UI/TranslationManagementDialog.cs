/*
 * Modal dialog that edits the plug-in settings and runs Argos setup steps, a test translation and
 * the other manager dialogs. Every action first copies the form into the shared settings object
 * and saves it, so the services and dialogs it calls see what is on screen. Install steps run
 * through RunStepAsync, which shows a progress dialog, collects log lines and puts the outcome
 * into the status label. Save returns true and Close returns false, but Close does not undo
 * settings already saved by earlier actions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Services;
using RhinoTranslatePlugin.Services.TranslationProviders;

namespace RhinoTranslatePlugin.UI;

public sealed class TranslationManagementDialog : Dialog<bool>
{
    /// <summary>
    /// The index in this array is the index in the mode drop-down. The constructor maps the saved
    /// mode through IndexOf, and an unknown mode gives -1, which becomes 0, the first mode.
    /// </summary>
    private static readonly string[] TranslationModes =
    {
        PluginSettings.TranslationModeOpenDictOnly,
        PluginSettings.TranslationModeHybrid,
        PluginSettings.TranslationModeArgosOnly
    };

    /// <summary>
    /// Loaded once and changed in place. The same object goes to the setup services, which may
    /// correct and save it as well.
    /// </summary>
    private readonly PluginSettings _settings;
    private readonly DropDown _sourceLanguage;
    private readonly DropDown _targetLanguage;
    private readonly DropDown _translationMode;
    private readonly CheckBox _useApertiumLexicon;
    private readonly CheckBox _useEnglishPivot;
    private readonly CheckBox _saveOverrides;
    private readonly TextBox _dictionaryPath;
    private readonly TextBox _pythonExecutable;
    private readonly TextBox _pythonUserBase;
    private readonly TextBox _bridgeScriptPath;
    private readonly TextBox _testText;
    private readonly Label _status;

    public TranslationManagementDialog()
    {
        _settings = PluginStore.LoadSettings();

        Title = "Manage Translation Setup";
        ClientSize = new Size(900, 520);
        Padding = 12;
        Resizable = true;

        _sourceLanguage = WelcomeSetupDialog.BuildLanguageDropDown(_settings.SourceLanguage);
        _targetLanguage = WelcomeSetupDialog.BuildLanguageDropDown(_settings.TargetLanguage);
        var modes = new ListItemCollection();
        foreach (var mode in TranslationModes)
        {
            modes.Add(mode);
        }

        _translationMode = new DropDown
        {
            DataStore = modes,
            SelectedIndex = Math.Max(0, Array.IndexOf(TranslationModes, _settings.TranslationMode))
        };
        _useApertiumLexicon = new CheckBox { Text = "Use Apertium lexicon", Checked = _settings.UseApertiumLexicon };
        _useEnglishPivot = new CheckBox { Text = "Use English pivot", Checked = _settings.UseEnglishPivotTranslation };
        _saveOverrides = new CheckBox { Text = "Save overrides to dictionary", Checked = _settings.SaveOverridesToDictionary };
        _dictionaryPath = new TextBox { Text = _settings.DictionaryStoragePath };
        _pythonExecutable = new TextBox { Text = _settings.PythonExecutable };
        _pythonUserBase = new TextBox { Text = _settings.PythonUserBasePath };
        _bridgeScriptPath = new TextBox { Text = _settings.ArgosBridgeScriptPath };
        _testText = new TextBox { Text = "Floor plan" };
        _status = new Label { Text = "Change the settings, run the setup steps, then Save." };

        var installArgosButton = new Button { Text = "Install Argos" };
        // Exceptions from the step are caught inside RunStepAsync, so none escape this async event
        // handler.
        installArgosButton.Click += async (_, _) => await RunStepAsync("Install Argos", InstallArgosAsync);

        var installPairButton = new Button { Text = "Install Selected Pair" };
        installPairButton.Click += async (_, _) => await RunStepAsync("Install Selected Pair", InstallSelectedPairAsync);

        var testArgosButton = new Button { Text = "Test Argos" };
        testArgosButton.Click += async (_, _) => await TestArgosAsync();

        var argosPairsButton = new Button { Text = "Argos Pairs" };
        // Saves first so the package manager gets the languages and paths currently in the form.
        argosPairsButton.Click += (_, _) =>
        {
            SaveSettings();
            new ArgosPackageManagerDialog(_settings, _settings.SourceLanguage, _settings.TargetLanguage).ShowModal(RhinoEtoApp.MainWindow);
        };

        var apertiumButton = new Button { Text = "Apertium Lexicons" };
        apertiumButton.Click += (_, _) => new ApertiumManagerDialog().ShowModal(RhinoEtoApp.MainWindow);

        var openDictButton = new Button { Text = "Open Dictionary Pairs" };
        openDictButton.Click += (_, _) => new OpenDictPairManagerDialog().ShowModal(RhinoEtoApp.MainWindow);

        var dictionaryButton = new Button { Text = "Edit Dictionary" };
        // Saves first so the stored dictionary path matches the text box before the editor opens.
        dictionaryButton.Click += (_, _) =>
        {
            SaveSettings();
            new DictionaryEditorDialog().ShowModal(RhinoEtoApp.MainWindow);
        };

        var helpButton = new Button { Text = "Help" };
        helpButton.Click += (_, _) => new HelpDialog().ShowModal(RhinoEtoApp.MainWindow);

        var saveButton = new Button { Text = "Save" };
        saveButton.Click += (_, _) =>
        {
            SaveSettings();
            // Close(true) tells the caller the user saved; Close below returns false.
            Close(true);
        };

        var closeButton = new Button { Text = "Close" };
        closeButton.Click += (_, _) => Close(false);

        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new TableLayout(
                    new TableRow(new Label { Text = "Source" }, _sourceLanguage, new Label { Text = "Target" }, _targetLanguage),
                    new TableRow(new Label { Text = "Translation mode" }, _translationMode, null, null),
                    new TableRow(_useApertiumLexicon, _useEnglishPivot, _saveOverrides, null)),
                new TableLayout(
                    new TableRow(new Label { Text = "Dictionary storage path" }, _dictionaryPath),
                    new TableRow(new Label { Text = "Python executable" }, _pythonExecutable),
                    new TableRow(new Label { Text = "Python user base path" }, _pythonUserBase),
                    new TableRow(new Label { Text = "Argos bridge script path" }, _bridgeScriptPath),
                    new TableRow(new Label { Text = "Test text" }, _testText)),
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { installArgosButton, installPairButton, testArgosButton }
                },
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { argosPairsButton, apertiumButton, openDictButton, dictionaryButton, helpButton }
                },
                _status,
                null,
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Items = { null, saveButton, closeButton }
                }
            }
        };
    }

    /// <summary>
    /// Copies every control into the settings and persists them. Text is trimmed and a null Text
    /// becomes empty. A checkbox counts as on only when Checked is true, so an indeterminate box
    /// saves as false.
    /// </summary>
    private void SaveSettings()
    {
        _settings.SourceLanguage = WelcomeSetupDialog.GetDropDownKey(_sourceLanguage, _settings.SourceLanguage);
        _settings.TargetLanguage = WelcomeSetupDialog.GetDropDownKey(_targetLanguage, _settings.TargetLanguage);
        _settings.TranslationMode = WelcomeSetupDialog.GetDropDownKey(_translationMode, _settings.TranslationMode);
        _settings.UseApertiumLexicon = _useApertiumLexicon.Checked == true;
        _settings.UseEnglishPivotTranslation = _useEnglishPivot.Checked == true;
        _settings.SaveOverridesToDictionary = _saveOverrides.Checked == true;
        _settings.DictionaryStoragePath = _dictionaryPath.Text?.Trim() ?? string.Empty;
        _settings.PythonExecutable = _pythonExecutable.Text?.Trim() ?? string.Empty;
        _settings.PythonUserBasePath = _pythonUserBase.Text?.Trim() ?? string.Empty;
        _settings.ArgosBridgeScriptPath = _bridgeScriptPath.Text?.Trim() ?? string.Empty;
        PluginStore.SaveSettings(_settings);
    }

    /// <summary>
    /// Saves the form, then shows a progress dialog without waiting for it to close. Lines from the
    /// step are forwarded to that dialog through Progress&lt;string&gt;, which posts them to the
    /// context captured here. The string the step returns becomes the status. An exception becomes
    /// "&lt;title&gt; failed: &lt;message&gt;", with the full exception on the Rhino command line.
    /// The progress dialog is marked completed with the status in both cases.
    /// </summary>
    private async Task RunStepAsync(string title, Func<IProgress<string>, Task<string>> step)
    {
        SaveSettings();
        var progressDialog = new ArgosOperationDialog(title);
        var progress = new Progress<string>(line => progressDialog.AppendLog(line));
        // The task of the progress dialog is discarded so the step runs while the dialog is open.
        _ = progressDialog.ShowModalAsync(RhinoEtoApp.MainWindow);
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, which the status
            // label needs.
            _status.Text = await step(progress).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _status.Text = title + " failed: " + ex.Message;
            RhinoApp.WriteLine(title + " error: " + ex);
        }

        progressDialog.MarkCompleted(_status.Text);
    }

    /// <summary>
    /// Runs the Python and argostranslate setup without a cancellation option. The returned paths
    /// are written into both the settings and the text boxes. This is needed because the next
    /// SaveSettings reads the text boxes and would otherwise put the old paths back.
    /// </summary>
    private async Task<string> InstallArgosAsync(IProgress<string> progress)
    {
        var env = await ArgosLocalSetupService.InstallAsync(
            _settings,
            _settings.SourceLanguage,
            _settings.TargetLanguage,
            CancellationToken.None,
            progress).ConfigureAwait(true);

        _settings.PythonExecutable = env.PythonExecutable;
        _settings.ArgosBridgeScriptPath = env.ScriptPath;
        _pythonExecutable.Text = env.PythonExecutable;
        _bridgeScriptPath.Text = env.ScriptPath;
        PluginStore.SaveSettings(_settings);
        return "Argos installed. Next: install your language pair.";
    }

    /// <summary>
    /// Uses the language pair saved just before by RunStepAsync. It fails if Argos has neither a
    /// direct package nor both English legs.
    /// </summary>
    private async Task<string> InstallSelectedPairAsync(IProgress<string> progress)
    {
        await ArgosLocalSetupService.InstallPairAsync(
            _settings,
            _settings.SourceLanguage,
            _settings.TargetLanguage,
            CancellationToken.None,
            progress).ConfigureAwait(true);

        return "Installed pair: " + _settings.SourceLanguage + " -> " + _settings.TargetLanguage + ".";
    }

    /// <summary>
    /// Translates the test text once as a check, without a progress dialog. When TranslationService
    /// asks for an English pivot, it translates source to English and then English to target. The
    /// second leg runs only if the first had no error, and its result replaces the first.
    /// </summary>
    private async Task TestArgosAsync()
    {
        SaveSettings();
        _status.Text = "Testing Argos...";
        try
        {
            var provider = new ArgosLocalTranslationProvider(_settings);
            var pivot = TranslationService.NeedsEnglishPivot(_settings);
            var result = await provider.TranslateWithDetailsAsync(
                _testText.Text ?? string.Empty,
                _settings.SourceLanguage,
                pivot ? "en" : _settings.TargetLanguage,
                CancellationToken.None).ConfigureAwait(true);
            if (pivot && string.IsNullOrWhiteSpace(result.Error))
            {
                result = await provider.TranslateWithDetailsAsync(result.TranslatedText, "en", _settings.TargetLanguage, CancellationToken.None).ConfigureAwait(true);
            }

            // Errors reported in the result and thrown exceptions both end up in the status label,
            // so the dialog stays usable either way.
            _status.Text = string.IsNullOrWhiteSpace(result.Error)
                ? "Argos test: " + result.TranslatedText
                : "Argos test failed: " + result.Error;
        }
        catch (Exception ex)
        {
            _status.Text = "Argos test failed: " + ex.Message;
        }
    }
}
