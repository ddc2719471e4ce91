/*
 * Runs the EditTranslationDictionary command by showing the dictionary editor modally over Rhino's
 * main window; the dialog's boolean result maps to Success or Cancel.
 */
using Rhino;
using Rhino.Commands;
using RhinoTranslatePlugin.UI;

namespace RhinoTranslatePlugin.Commands
{
    public sealed class EditTranslationDictionaryCommand : Command
    {
        public override string EnglishName => "EditTranslationDictionary";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var dialog = new DictionaryEditorDialog();
            return dialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow) ? Result.Success : Result.Cancel;
        }
    }
}
