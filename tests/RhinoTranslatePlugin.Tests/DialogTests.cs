/*
 * Drives the plug-in's Windows Forms dialogs and panel through TestEnvironment. Each test resets
 * the plug-in store, shows a dialog, clicks buttons by caption, and pumps messages until
 * asynchronous work shows a status text. It then checks the saved settings, dictionary, installed
 * pairs or document. Dialogs opened from inside a dialog reach the callback passed to
 * TestEnvironment.Show, where the test fills them in and presses Save or Open. Controls are found
 * by caption, by type, or by position among combo boxes and grid columns, so renaming a caption or
 * reordering controls in a dialog breaks these tests.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Panels;
using RhinoTranslatePlugin.Services;
using RhinoTranslatePlugin.UI;
using Xunit;
using Swf = System.Windows.Forms;

namespace RhinoTranslatePlugin.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Returns true when any control under root has text that starts with the prefix, compared
        /// ordinally. This lets status lines be matched without their variable tail.
        /// </summary>
        private static bool HasText(Swf.Control root, string start)
        {
            return TestEnvironment.Descendants(root).Any(x => x.Text.StartsWith(start, System.StringComparison.Ordinal));
        }

        [Fact]
        public void PluginLoadCreatesTheStoreAndRegistersTheTranslationPanel()
        {
            TestEnvironment.Reset();
            // Deletes the store folder that Reset prepared, so Load has to create the settings,
            // the dictionary and the bridge script itself.
            Directory.Delete(PluginStore.RootDirectory, true);
            var error = string.Empty;

            // global:: is needed because the plug-in class has the same name as its namespace.
            var result = new global::RhinoTranslatePlugin.RhinoTranslatePlugin().Load(ref error);

            Assert.Equal(LoadReturnCode.Success, result);
            Assert.All(new[] { "settings.json", "dictionary.json", "argos_bridge.py" }, x => Assert.True(File.Exists(Path.Combine(PluginStore.RootDirectory, x))));
            Assert.Contains(Rhino.UI.Panels.Registered, x => x.PanelType == typeof(TranslationPanel) && x.Caption == "Translation");
            // The trailing comma after the last member makes the file invalid JSON. Loading must
            // then fail with ErrorShowDialog and name settings.json in the message.
            File.WriteAllText(PluginStore.SettingsPath, "{ \"SourceLanguage\": \"de\", }");
            Assert.Equal(LoadReturnCode.ErrorShowDialog, new global::RhinoTranslatePlugin.RhinoTranslatePlugin().Load(ref error));
            Assert.Contains("settings.json", error);
        }

        [Fact]
        public void PanelReportsThatThereIsNoActiveDocument()
        {
            TestEnvironment.Reset();
            RhinoDoc.ActiveDoc = null;
            var lines = new System.Collections.Generic.List<string>();
            // LineWritten is a static event, so the handler is removed again afterwards. Otherwise
            // later tests would keep adding lines to this list.
            RhinoApp.LineWritten += lines.Add;
            var form = TestEnvironment.Show(new TranslationPanel());

            TestEnvironment.Click(form, "Open Translation Dialog");
            form.Close();
            RhinoApp.LineWritten -= lines.Add;

            Assert.Contains("No active document.", lines);
        }

        [Fact]
        public void TranslationDialogTranslatesTheDrawingAndAppliesIt()
        {
            var settings = TestEnvironment.Reset();
            TestEnvironment.InstallArgos(settings, "en_de");
            var doc = RhinoDoc.Open(TestEnvironment.SamplePath);
            var form = TestEnvironment.Show(new TranslationDialog(doc));
            // Target languages load asynchronously. The second combo box is the target list, and
            // the test waits until it offers German.
            TestEnvironment.Pump(() => TestEnvironment.Descendants(form).OfType<Swf.ComboBox>().ElementAt(1).Items.Contains("German"));

            TestEnvironment.Click(form, "Collect + Translate");
            TestEnvironment.Pump(() => HasText(form, "Translated "));
            TestEnvironment.Click(form, "Apply To Drawing");
            form.Close();

            // The translated text must be in the document's own objects after Apply, not only in
            // the dialog.
            Assert.Contains(doc.Objects, x => x.Geometry is TextEntity t && t.PlainText == "Fenster");
        }

        [Fact]
        public void TranslationDialogShowsThePairsAndSettingsSavedInManageSettings()
        {
            var settings = TestEnvironment.Reset();
            TestEnvironment.InstallArgos(settings, "en_de");
            var dialog = new TranslationDialog(RhinoDoc.Open(TestEnvironment.SamplePath));
            var popups = 0;
            var form = TestEnvironment.Show(dialog, popup =>
            {
                // Manage Settings installs a pair and picks it; the setup hint link then changes the mode.
                var combos = TestEnvironment.Descendants(popup).OfType<Swf.ComboBox>();
                // On the first popup, French is chosen in the second combo box, which can only
                // offer French once en_fr has been installed. On the second popup, the mode is set
                // in the third combo box.
                if (popups++ == 0)
                {
                    TestEnvironment.InstallArgos(settings, "en_fr");
                    combos.ElementAt(1).SelectedItem = "French";
                }
                else
                {
                    combos.ElementAt(2).SelectedItem = PluginSettings.TranslationModeArgosOnly;
                }

                TestEnvironment.Click(popup, "Save");
                return false;
            });
            var targets = TestEnvironment.Descendants(form).OfType<Swf.ComboBox>().ElementAt(1);
            // The target list first holds German alone. It must hold two entries after Manage
            // Settings installs en_fr, so the dialog has to reload its pairs when the popup
            // closes.
            TestEnvironment.Pump(() => targets.Items.Count == 1);

            TestEnvironment.Click(form, "Manage Settings");
            TestEnvironment.Pump(() => targets.Items.Count == 2);
            // The hint link is found by the start of its caption, and its full text is then used
            // to click it.
            TestEnvironment.Click(form, TestEnvironment.Find(form, x => x is Swf.LinkLabel && x.Text.StartsWith("No own dictionary terms", System.StringComparison.Ordinal)).Text);
            TestEnvironment.Click(form, "Collect + Translate");
            TestEnvironment.Pump(() => HasText(form, "Translated "));
            form.Close();

            // Both the dialog's target choice and the stored settings must reflect what the popups
            // saved.
            Assert.Equal("French", targets.SelectedItem);
            settings = PluginStore.LoadSettings();
            Assert.Equal("fr", settings.TargetLanguage);
            Assert.Equal(PluginSettings.TranslationModeArgosOnly, settings.TranslationMode);
        }

        [Fact]
        public void WelcomeSetupInstallsThePairAndFinishEndsTheFirstRunPrompt()
        {
            TestEnvironment.Reset();
            var form = TestEnvironment.Show(new WelcomeSetupDialog(), popup =>
            {
                // Only the full setup popup has the pivot check box, so any other popup is left
                // untouched.
                if (HasText(popup, "Use English pivot"))
                {
                    ((Swf.CheckBox)TestEnvironment.Find(popup, x => x.Text == "Use English pivot")).Checked = true;
                    TestEnvironment.Descendants(popup).OfType<Swf.ComboBox>().ElementAt(1).SelectedItem = "French";
                    TestEnvironment.Click(popup, "Save");
                }

                return false;
            });

            // Step 2 installs the default en -> de pair. Open Full Setup then raises the popup
            // above, which turns on the pivot and saves French, before Finish is clicked.
            TestEnvironment.Click(form, "2) Install Selected Pair");
            TestEnvironment.Pump(() => HasText(form, "Installed pair: en -> de."));
            TestEnvironment.Click(form, "Open Full Setup");
            TestEnvironment.Click(form, "Finish");

            var settings = PluginStore.LoadSettings();
            // Finish must store the first-run flag without undoing what the full setup saved. The
            // pair installed in step 2 must also show as the selected, installed en -> de package.
            Assert.True(settings.HasCompletedWelcomeSetup);
            Assert.True(settings.UseEnglishPivotTranslation);
            Assert.Equal("fr", settings.TargetLanguage);
            Assert.Contains(ArgosLocalSetupService.GetPackagesAsync(settings, "en", "de", CancellationToken.None).Result, x => x.SelectedPair && x.Installed);
        }

        [Fact]
        public void DictionaryEditorAddsCollectsImportsAndSaves()
        {
            TestEnvironment.Reset();
            RhinoDoc.ActiveDoc = RhinoDoc.Open(TestEnvironment.SamplePath);
            var csv = Path.Combine(PluginStore.RootDirectory, "export.csv");
            // A header row and one data row holding a quoted comma and doubled quotes. The import
            // must unquote the row to Door, front and Tür, "vorne", and must not take the header
            // as an entry.
            File.WriteAllText(csv, "source,target\n\"Door, front\",\"Tür, \"\"vorne\"\"\"\n");
            var form = TestEnvironment.Show(new DictionaryEditorDialog(), popup =>
            {
                // Mono's file dialog: the file name goes into its empty combo box, then Open.
                if (HasText(popup, "Open"))
                {
                    TestEnvironment.Descendants(popup).OfType<Swf.ComboBox>().First(x => x.Text.Length == 0).Text = csv;
                    TestEnvironment.Click(popup, "Open");
                }

                return false;
            });
            var grid = TestEnvironment.Descendants(form).OfType<Swf.DataGridView>().Single();

            TestEnvironment.Click(form, "Add Entry");
            // Rows are counted right after Add Entry, before anything is collected or imported, so
            // the count of 1 covers only the added blank entry.
            var added = grid.Rows.Count;
            TestEnvironment.Click(form, "Collect From Drawing");
            TestEnvironment.Click(form, "Import CSV/TSV");
            TestEnvironment.Click(form, "Save");

            Assert.Equal(1, added);
            var entries = PluginStore.LoadDictionary().Entries;
            // Collecting must add drawing texts with empty targets and leave out the number 2500.
            Assert.Contains(entries, x => x.Source == "Window" && x.Target == string.Empty);
            Assert.Contains(entries, x => x.Source == "Ground floor plan");
            Assert.DoesNotContain(entries, x => x.Source == "2500");
            Assert.DoesNotContain(entries, x => x.Source == "source");
            Assert.Contains(entries, x => x.Source == "Door, front" && x.Target == "Tür, \"vorne\"");
        }

        [Fact]
        public void ManagementDialogSavesTheSettingsThatTranslationAndTheArgosTestRead()
        {
            var settings = TestEnvironment.Reset(x =>
            {
                x.SourceLanguage = "de";
                x.TargetLanguage = "fr";
            });
            // Only de_en and en_fr are installed, so de -> fr can only work through English.
            TestEnvironment.InstallArgos(settings, "de_en", "en_fr");
            var form = TestEnvironment.Show(new TranslationManagementDialog());
            // Replaces Floor plan in the text box that shows it with Grundriss, for the de -> fr
            // Argos test below.
            TestEnvironment.Find(form, x => x.Text == "Floor plan").Text = "Grundriss";

            TestEnvironment.Click(form, "Test Argos");
            // Without the pivot, the test must report that de -> fr is not installed. After Use
            // English pivot is ticked, the same button must succeed through the two installed
            // packages.
            TestEnvironment.Pump(() => HasText(form, "Argos test failed: The Argos language pair de -> fr is not installed"));
            ((Swf.CheckBox)TestEnvironment.Find(form, x => x.Text == "Use English pivot")).Checked = true;
            TestEnvironment.Click(form, "Test Argos");
            TestEnvironment.Pump(() => HasText(form, "Argos test: Plan d'étage"));
            // The mode combo box is picked as the only one whose items include the OpenDict-only
            // mode.
            var mode = TestEnvironment.Descendants(form).OfType<Swf.ComboBox>().Single(x => x.Items.Contains(PluginSettings.TranslationModeOpenDictOnly));
            mode.SelectedIndex = mode.Items.IndexOf(PluginSettings.TranslationModeOpenDictOnly);
            TestEnvironment.Click(form, "Save");

            settings = PluginStore.LoadSettings();
            var items = new System.Collections.Generic.List<TranslationItem> { new() { SourceText = "Door" } };
            // Runs a translation with the saved settings and dictionary. With the OpenDict-only
            // mode saved and no Apertium pair imported by this test, Door must come back marked
            // Needs input.
            new TranslationService(settings, PluginStore.LoadDictionary()).TranslateAsync(items, CancellationToken.None).Wait();
            Assert.True(settings.UseEnglishPivotTranslation);
            Assert.Equal("Needs input", items[0].DictionaryHit);
        }

        [Fact]
        public void ArgosPairsDialogInstallsAndRemovesTheSelectedPackage()
        {
            var settings = TestEnvironment.Reset();
            var form = TestEnvironment.Show(new ArgosPackageManagerDialog(settings, "en", "de"));
            var grid = TestEnvironment.Descendants(form).OfType<Swf.DataGridView>().Single();
            // The package list loads asynchronously, so the grid is pumped until it shows four
            // packages.
            TestEnvironment.Pump(() => grid.Rows.Count == 4);

            // Selects the row whose column 1 holds en_de before each button press. The status line
            // then says whether the selected pair is installed.
            TestEnvironment.SelectRow(form, 1, "en_de");
            TestEnvironment.Click(form, "Install Selected");
            TestEnvironment.Pump(() => HasText(form, "Loaded 4 packages. Selected language pair is installed."));
            TestEnvironment.SelectRow(form, 1, "en_de");
            TestEnvironment.Click(form, "Remove Selected");
            TestEnvironment.Pump(() => HasText(form, "Loaded 4 packages. Selected language pair is not installed yet."));
            form.Close();
        }

        [Fact]
        public void OpenDictionaryPairsListsThePreferredPairsAndRemovesOne()
        {
            TestEnvironment.Reset();
            TestEnvironment.InstallLexicon("en", "de", "Door", "Tür");
            var form = TestEnvironment.Show(new OpenDictPairManagerDialog());
            var grid = TestEnvironment.Descendants(form).OfType<Swf.DataGridView>().Single();
            // Column 2 holds the pair key and column 3 its installed state. The en-de row must
            // read Yes after InstallLexicon.
            var installed = (string)grid.Rows.Cast<Swf.DataGridViewRow>().Single(x => (string)x.Cells[2].Value == "en-de").Cells[3].Value;
            var rows = grid.Rows.Count;

            TestEnvironment.SelectRow(form, 2, "en-de");
            TestEnvironment.Click(form, "Remove Selected");
            form.Close();

            // Six pairs are listed, and removing the selected en-de row uninstalls that lexicon
            // pair.
            Assert.Equal(6, rows);
            Assert.Equal("Yes", installed);
            Assert.False(ApertiumLexiconService.HasInstalledPair("en", "de"));
        }

        [Fact]
        public void HelpNamesTheSetupSteps()
        {
            var form = TestEnvironment.Show(new HelpDialog());

            // Reads the help dialog's first text box, whose text must name the Install Argos and
            // Test Argos buttons in quotes.
            var text = TestEnvironment.Find(form, x => x is Swf.TextBox).Text;
            form.Close();

            Assert.Contains("'Install Argos'", text);
            Assert.Contains("'Test Argos'", text);
        }
    }
}
