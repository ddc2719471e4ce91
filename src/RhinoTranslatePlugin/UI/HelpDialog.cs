/*
 * Shows a resizable help window with fixed usage text, returning true when its Close button is
 * pressed. The constructor stacks a heading, a read-only wrapping text area and a button row
 * vertically, and fills the text area from one static string.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RhinoTranslatePlugin.UI;

public sealed class HelpDialog : Dialog<bool>
{
    public HelpDialog()
    {
        Title = "Translation Plugin Help";
        ClientSize = new Size(700, 500);
        Padding = 12;
        Resizable = true;

        var helpText = new TextArea
        {
            ReadOnly = true,
            Wrap = true,
            Text = GetHelpContent()
        };

        var closeButton = new Button { Text = "Close" };
        // Passing true sets the dialog's result, which is what a modal show of this dialog
        // returns.
        closeButton.Click += (_, _) => Close(true);

        // Stretch alignment widens each item to the dialog's full client width.
        Content = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new Label { Text = "How to use the Translation Plugin" },
                new StackLayoutItem(helpText, expand: true),
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Items = { null, closeButton }
                }
            }
        };
    }

    private static string GetHelpContent()
    {
        // A verbatim string keeps the line breaks and indentation exactly as written.
        return @"QUICK START GUIDE
==================

1. SETUP (First Time Only)
   - Click 'Manage Settings'
   - Click 'Install Argos'
   - Click 'Install Selected Pair'
   - Click 'Test Argos'

2. TRANSLATE DRAWING
   - Select source and target language
   - Click 'Collect'
   - Click 'Translate'
   - Review translations
   - Click 'Apply To Drawing'

SUPPORT AND UPDATES
===================

For more information, tools and updates:
tools.vendor.example

Suggestions and improvements are always welcome:
info@vendor.example

Keep an eye on tools.vendor.example for smart links and new developments.

OPEN SOURCE BASE
================

Argos Translate:
https://github.com/argosopentech/argos-translate

DISCLAIMER
==========

This tool is provided free of use and remains under development.
Always review translated output before final use.";
    }
}
