/*
 * Test helpers that give each test its own plug-in configuration under a fresh temp directory,
 * seed Argos packages and Apertium lexicon entries into it, and drive the WinForms-backed Eto UI.
 * Reset runs first: it points environment variables at that directory and the repository stubs,
 * then initializes and saves the store that InstallArgos and InstallLexicon write into. Show opens
 * a control while a timer dismisses other windows. Find, Click and SelectRow locate controls by
 * walking Descendants, and Pump runs the message loop until a condition holds or time runs out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using RhinoTranslatePlugin.Models;
using RhinoTranslatePlugin.Services;
using Xunit;
using Swf = System.Windows.Forms;

namespace RhinoTranslatePlugin.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Found once per process by walking up from the test binary folder to the one holding the
        /// solution file.
        /// </summary>
        public static readonly string RepoRoot = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public static string SamplePath => Path.Combine(RepoRoot, "stubs", "RhinoHost", "sample.json");

        // A fresh plug-in store and Argos stand-in packages folder for each test, as the README's start sets them.
        public static PluginSettings Reset(Action<PluginSettings> configure = null)
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets a folder of its
            // own.
            var root = Path.Combine(Path.GetTempPath(), "rtp-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(RepoRoot, "stubs", "python"));
            Environment.SetEnvironmentVariable("ARGOS_PACKAGE_INDEX", Path.Combine(RepoRoot, "stubs", "python", "index.json"));
            Environment.SetEnvironmentVariable("ARGOS_PACKAGES_DIR", Path.Combine(root, "packages"));
            PluginStore.Initialize();
            var settings = PluginStore.LoadSettings();
            // The caller edits the loaded settings, and they are saved so later loads in the test
            // see the changes.
            configure?.Invoke(settings);
            PluginStore.SaveSettings(settings);
            return settings;
        }

        public static void InstallArgos(PluginSettings settings, params string[] codes)
        {
            foreach (var code in codes)
            {
                // Installs run one at a time and block, with no progress callback, and any failure
                // surfaces from GetResult.
                ArgosLocalSetupService.InstallPackageAsync(settings, code, CancellationToken.None, null).GetAwaiter().GetResult();
            }
        }

        public static void InstallLexicon(string source, string target, string left, string right)
        {
            // Every call writes the same file, so a second call overwrites it before importing,
            // and left and right are inserted as raw text into the XML.
            var path = Path.Combine(PluginStore.RootDirectory, "test.dix");
            File.WriteAllText(path, $"<dictionary><section><e><p><l>{left}</l><r>{right}</r></p></e></section></dictionary>");
            ApertiumLexiconService.ImportFromFile(source, target, path);
        }

        // Shows the control in a window of its own and, while that window is open, hands each other window
        // (a dialog its buttons open) to the popup handler, or closes message boxes and finished progress dialogs.
        public static Swf.Form Show(Eto.Forms.Control control, Func<Swf.Form, bool> popup = null)
        {
            // A control that already is a form is reused, and any other control is wrapped in a
            // new form.
            var form = control.ControlObject as Swf.Form;
            if (form == null)
            {
                form = new Swf.Form();
                form.Controls.Add(control.ControlObject);
            }

            // This set ensures the popup handler sees each window only once, so on later ticks
            // only the other two rules can close it.
            var handled = new System.Collections.Generic.HashSet<Swf.Form>();
            var timer = new Swf.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                foreach (var other in Swf.Application.OpenForms.Cast<Swf.Form>().Where(x => x != form && x.Visible).ToList())
                {
                    // The handler is consulted only when one is given and the window is new, and
                    // any Form subclass or window with an enabled "Close" button is closed on
                    // every tick.
                    if ((popup != null && handled.Add(other) && popup(other))
                        || other.GetType() != typeof(Swf.Form)
                        || Descendants(other).Any(x => x is Swf.Button && x.Text == "Close" && x.Enabled))
                    {
                        other.Close();
                    }
                }
            };
            // This stops the ticks once the test's own window closes.
            form.FormClosed += (_, _) => timer.Dispose();
            timer.Start();
            form.Show();
            return form;
        }

        public static Swf.Control Find(Swf.Control root, Func<Swf.Control, bool> match)
        {
            // First throws when nothing matches, failing the test.
            return Descendants(root).First(match);
        }

        // A button is clicked as a user would; a link (Mono's LinkLabel has no PerformClick) through its OnClick.
        public static void Click(Swf.Control root, string text)
        {
            var control = Find(root, x => (x is Swf.Button || x is Swf.LinkLabel) && x.Text == text);
            if (control is Swf.Button button)
            {
                button.PerformClick();
                return;
            }

            // This invokes the protected OnClick, which raises the control's Click handlers.
            typeof(Swf.Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(control, new object[] { EventArgs.Empty });
        }

        public static void SelectRow(Swf.Control form, int column, string value)
        {
            // The form must hold exactly one grid and exactly one row with that cell value, or
            // Single throws.
            var grid = Descendants(form).OfType<Swf.DataGridView>().Single();
            grid.ClearSelection();
            grid.Rows.Cast<Swf.DataGridViewRow>().Single(x => (string)x.Cells[column].Value == value).Selected = true;
        }

        // Runs the UI thread's queued work (async continuations, timers) until the condition holds.
        public static void Pump(Func<bool> done, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // With the default of 30 seconds, this polls about every 20 ms until the deadline.
            while (!done() && DateTime.UtcNow < until)
            {
                Swf.Application.DoEvents();
                Thread.Sleep(20);
            }

            // done is checked once more so a condition met at the deadline still passes, and a
            // failure lists the Text of every control in every open form.
            Assert.True(done(), "Timed out waiting for the UI: " + string.Join(" | ", Swf.Application.OpenForms.Cast<Swf.Form>().SelectMany(Descendants).Select(x => x.Text)));
        }

        public static System.Collections.Generic.IEnumerable<Swf.Control> Descendants(Swf.Control control)
        {
            // Preorder, depth first: each child comes before its own descendants.
            return control.Controls.Cast<Swf.Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));
        }

        private static string FindRoot(string directory)
        {
            // Trimming the trailing separator makes GetDirectoryName return the parent, so "/a/b/"
            // becomes "/a".
            return File.Exists(Path.Combine(directory, "RhinoTranslatePlugin.slnx"))
                ? directory
                : FindRoot(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar)));
        }
    }
}
