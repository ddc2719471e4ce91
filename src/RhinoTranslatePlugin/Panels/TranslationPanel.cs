/*
 * Provides a dockable Rhino panel with buttons that open the translation, welcome setup,
 * management and help dialogs modally over the main window.
 */
using System.Runtime.InteropServices;
using Eto.Forms;
using Rhino.UI;
using RhinoTranslatePlugin.UI;

namespace RhinoTranslatePlugin.Panels
{
    /// <summary>
    /// A fixed Guid gives the panel class a stable identity in Rhino's panel system.
    /// </summary>
    [Guid("A6D49365-2921-4D8D-8E4A-97FF0F255907")]
    public class TranslationPanel : Panel
    {
        public TranslationPanel()
        {
            var translateButton = new Button { Text = "Open Translation Dialog" };
            var welcomeButton = new Button { Text = "Welcome Setup" };
            var manageButton = new Button { Text = "Manage Settings" };
            var helpButton = new Button { Text = "Help" };

            translateButton.Click += (_, _) => OpenMainDialog();
            welcomeButton.Click += (_, _) => new WelcomeSetupDialog().ShowModal(RhinoEtoApp.MainWindow);
            manageButton.Click += (_, _) => new TranslationManagementDialog().ShowModal(RhinoEtoApp.MainWindow);
            helpButton.Click += (_, _) => new HelpDialog().ShowModal(RhinoEtoApp.MainWindow);

            Content = new StackLayout
            {
                Spacing = 8,
                Padding = 10,
                Items =
                {
                    new Label { Text = "Translation" },
                    translateButton,
                    welcomeButton,
                    manageButton,
                    helpButton
                }
            };
        }

        /// <summary>
        /// Uses the document that is active at click time, not one captured at construction, and
        /// opens the translation dialog directly, without the welcome setup check that
        /// TranslateDrawingCommand makes.
        /// </summary>
        private static void OpenMainDialog()
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            // With no open document it writes a message to the command line and returns.
            if (doc is null)
            {
                Rhino.RhinoApp.WriteLine("No active document.");
                return;
            }

            var dialog = new TranslationDialog(doc);
            dialog.ShowModal(RhinoEtoApp.MainWindow);
        }
    }
}
