/*
 * Runs the TranslateDrawing command: until welcome setup has been completed it first shows the
 * welcome setup dialog, then it opens the translation dialog for the current document.
 */
using Rhino;
using Rhino.Commands;
using RhinoTranslatePlugin.Services;
using RhinoTranslatePlugin.UI;

namespace RhinoTranslatePlugin.Commands
{
    public sealed class TranslateDrawingCommand : Command
    {
        public override string EnglishName => "TranslateDrawing";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The welcome dialog's result is ignored, so the translation dialog opens whether or
            // not setup was finished.
            if (!PluginStore.LoadSettings().HasCompletedWelcomeSetup)
            {
                var welcome = new WelcomeSetupDialog();
                welcome.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);
            }

            var dialog = new TranslationDialog(doc);
            if (!dialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow))
                return Result.Cancel;

            return Result.Success;
        }
    }
}
