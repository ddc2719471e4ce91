// Stand-in of Rhino (the host) for running the plug-in here: loads it, shows its panel and runs its commands on a JSON drawing.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    internal static class Program
    {
        private static TextBox _contents;
        private static TextBox _history;
        private static Command[] _commands = new Command[0];
        private static SplitContainer _split;

        [STAThread]
        private static void Main(string[] args)
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => RhinoApp.WriteLine("Error: " + e.Exception);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            RhinoDoc.ActiveDoc = args.Length > 0 ? RhinoDoc.Open(args[0]) : new RhinoDoc();
            var window = new Eto.Forms.Window { Title = "Rhino stand-in", ClientSize = new Eto.Drawing.Size(1100, 700) };
            RhinoEtoApp.MainWindow = window;
            var form = (Form)window.ControlObject;
            form.StartPosition = FormStartPosition.CenterScreen;
            BuildLayout(form);
            RhinoApp.LineWritten += ShowLine;

            LoadPlugIn();
            var tabs = new TabControl { Dock = DockStyle.Fill };
            foreach (var panel in Panels.Registered)
            {
                var page = new TabPage(panel.Caption);
                try
                {
                    var control = ((Eto.Forms.Control)Activator.CreateInstance(panel.PanelType)).ControlObject;
                    control.Dock = DockStyle.Fill;
                    page.Controls.Add(control);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Panel \"{panel.Caption}\" could not be created: {ex}");
                }

                tabs.TabPages.Add(page);
            }

            _split.Panel1.Controls.Add(tabs);
            RhinoApp.WriteLine("Commands: " + string.Join(", ", _commands.Select(x => x.EnglishName).Concat(new[] { "Save [file]" })));
            ShowContents();
            Rhino.DocObjects.Tables.ViewTable.Redrawn += ShowContents;
            Application.Run(form);
        }

        private static void LoadPlugIn()
        {
            var assembly = Assembly.Load("RhinoTranslatePlugin");
            foreach (var type in assembly.GetTypes().Where(x => typeof(PlugIn).IsAssignableFrom(x) && !x.IsAbstract))
            {
                var message = string.Empty;
                LoadReturnCode code;
                try
                {
                    code = ((PlugIn)Activator.CreateInstance(type)).Load(ref message);
                }
                catch (Exception ex)
                {
                    code = LoadReturnCode.ErrorShowDialog;
                    message = ex.ToString();
                }

                if (code != LoadReturnCode.Success)
                {
                    RhinoApp.WriteLine($"Plug-in {type.FullName} failed to load: {message}");
                    if (code == LoadReturnCode.ErrorShowDialog)
                    {
                        MessageBox.Show(message, "Plug-in failed to load", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                    return;
                }
            }

            _commands = assembly.GetTypes()
                .Where(x => typeof(Command).IsAssignableFrom(x) && !x.IsAbstract && x.GetConstructor(Type.EmptyTypes) != null)
                .Select(x => (Command)Activator.CreateInstance(x))
                .ToArray();
        }

        private static void BuildLayout(Form form)
        {
            _split = new SplitContainer { Dock = DockStyle.Fill };
            var font = new Font(FontFamily.GenericMonospace, 9);
            _contents = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = font };
            _history = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 160, Font = font };
            var prompt = new TextBox { Dock = DockStyle.Fill, Font = font };
            var bar = new Panel { Dock = DockStyle.Bottom, Height = prompt.PreferredHeight + 6, Padding = new Padding(3) };
            bar.Controls.Add(prompt);
            bar.Controls.Add(new Label { Text = "Command:", Dock = DockStyle.Left, Width = 80, TextAlign = ContentAlignment.MiddleLeft });
            prompt.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    RunCommand(prompt.Text.Trim());
                    prompt.Clear();
                }
            };
            _split.Panel2.Controls.Add(_contents);
            _split.Panel2.Controls.Add(_history);
            _split.Panel2.Controls.Add(bar);
            form.Controls.Add(_split);
            form.Shown += (_, _) =>
            {
                _split.SplitterDistance = 320;
                prompt.Focus();
            };
        }

        private static void RunCommand(string line)
        {
            var name = line.Split(' ')[0];
            if (name.Length == 0)
            {
                return;
            }

            RhinoApp.WriteLine("Command: " + line);
            var doc = RhinoDoc.ActiveDoc;
            var command = _commands.FirstOrDefault(x => string.Equals(x.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            try
            {
                var path = line.Substring(name.Length).Trim();
                if (string.Equals(name, "Save", StringComparison.OrdinalIgnoreCase) && path.Length == 0 && doc.Path == null)
                {
                    RhinoApp.WriteLine("The drawing has no file yet: type Save <file>");
                }
                else if (string.Equals(name, "Save", StringComparison.OrdinalIgnoreCase))
                {
                    doc.Save(path.Length > 0 ? path : null);
                    RhinoApp.WriteLine("Saved " + doc.Path);
                }
                else if (command != null)
                {
                    // The mode is always Interactive and text after the name is not passed on,
                    // while Rhino feeds the rest of a typed line to the command's prompts.
                    RhinoApp.WriteLine($"{command.EnglishName}: {command.Run(doc, RunMode.Interactive)}");
                }
                else
                {
                    RhinoApp.WriteLine($"Unknown command: {name}");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"{name} failed: {ex}");
            }

            ShowContents();
        }

        private static void ShowContents()
        {
            var doc = RhinoDoc.ActiveDoc;
            ((Form)RhinoEtoApp.MainWindow.ControlObject).Text = "Rhino stand-in - " + (doc.Path ?? "untitled");
            var text = doc.Describe().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            if (_contents.Text != text)
            {
                _contents.Text = text;
            }
        }

        private static void ShowLine(string line)
        {
            if (_history.InvokeRequired)
            {
                _history.BeginInvoke(new Action(() => ShowLine(line)));
                return;
            }

            _history.AppendText(line.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) + Environment.NewLine);
        }
    }
}
