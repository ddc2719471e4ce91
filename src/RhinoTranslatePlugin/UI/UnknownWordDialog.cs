/*
 * Modal prompt that shows an untranslated word and asks the user for its translation. Use closes
 * it with true and Skip closes it with false. After it closes, the caller reads Translation and
 * StoreToDictionary.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoTranslatePlugin.UI;

public sealed class UnknownWordDialog : Dialog<bool>
{
    private readonly TextBox _translationText;
    private readonly CheckBox _storeCheck;

    /// <summary>
    /// The text is trimmed, and a null text becomes an empty string, so callers never get null.
    /// </summary>
    public string Translation => _translationText.Text?.Trim() ?? string.Empty;
    /// <summary>
    /// Checked is a nullable bool, so only an explicit true counts; null or false means do not
    /// store.
    /// </summary>
    public bool StoreToDictionary => _storeCheck.Checked == true;

    public UnknownWordDialog(string sourceWord)
    {
        Title = "Unknown Word";
        ClientSize = new Size(440, 170);
        Padding = 12;
        Resizable = false;

        _translationText = new TextBox();
        _storeCheck = new CheckBox { Text = "Store in dictionary", Checked = true };

        var useBtn = new Button { Text = "Use" };
        useBtn.Click += (_, _) => Close(true);

        var skipBtn = new Button { Text = "Skip" };
        skipBtn.Click += (_, _) => Close(false);

        Content = new StackLayout
        {
            Spacing = 8,
            Items =
            {
                new Label { Text = "Unknown word:" },
                new Label { Text = sourceWord },
                new Label { Text = "Translation:" },
                _translationText,
                _storeCheck,
                new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, Items = { useBtn, skipBtn } }
            }
        };
    }
}
