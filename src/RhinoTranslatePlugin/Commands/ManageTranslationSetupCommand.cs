/*
 * Runs the ManageTranslationSetup command by showing the translation management dialog modally
 * over Rhino's main window, reporting Success when it returns true and Cancel otherwise.
 */
using Rhino;
using Rhino.Commands;
using RhinoTranslatePlugin.UI;

namespace RhinoTranslatePlugin.Commands
{
    public sealed class ManageTranslationSetupCommand : Command
    {
        public override string EnglishName => "ManageTranslationSetup";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var dialog = new TranslationManagementDialog();
            return dialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow) ? Result.Success : Result.Cancel;
        }
    }
}
