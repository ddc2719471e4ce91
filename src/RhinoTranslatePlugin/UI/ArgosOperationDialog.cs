/*
 * Shows progress for a long-running operation: callers update the status label with SetStatus, add
 * output lines to a read-only log with AppendLog, and finish with MarkCompleted, which enables the
 * otherwise disabled Close button so the dialog can return true.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoTranslatePlugin.UI
{
    public sealed class ArgosOperationDialog : Dialog<bool>
    {
        private readonly Label _status;
        private readonly TextArea _log;
        private readonly Button _closeButton;

        public ArgosOperationDialog(string title)
        {
            Title = title;
            ClientSize = new Size(820, 460);
            Padding = 12;
            Resizable = true;

            _status = new Label { Text = "Starting..." };
            _log = new TextArea { ReadOnly = true, Wrap = false };
            _closeButton = new Button { Text = "Close", Enabled = false };
            // Close is disabled until MarkCompleted runs, so this is the one path that ends the
            // dialog with a true result.
            _closeButton.Click += (_, _) => Close(true);

            // The log is added with its expand flag, so it takes the extra height when the dialog
            // is resized.
            Content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    _status,
                    new StackLayoutItem(_log, true),
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Items = { null, _closeButton }
                    }
                }
            };
        }

        public void SetStatus(string message)
        {
            _status.Text = message;
        }

        public void AppendLog(string line)
        {
            // Empty or whitespace-only lines are dropped, so they never add blank rows.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            // Trailing whitespace is trimmed, so each entry is separated by exactly one newline
            // and the first entry has no leading separator.
            _log.Text = string.IsNullOrEmpty(_log.Text)
                ? line.TrimEnd()
                : _log.Text + System.Environment.NewLine + line.TrimEnd();
            // Moving the caret to the end keeps it after the newest line.
            _log.CaretIndex = _log.Text.Length;
        }

        public void MarkCompleted(string message)
        {
            SetStatus(message);
            _closeButton.Enabled = true;
        }
    }
}
