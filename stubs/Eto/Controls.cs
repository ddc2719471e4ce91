// Stand-in of Eto.Forms over Windows Forms for running the plug-in on Mono.
using System;
using System.Collections.ObjectModel;
using System.Threading;
using Eto.Drawing;
using Swf = System.Windows.Forms;

namespace Eto.Forms
{
    public class Control
    {
        private Color _backgroundColor;

        internal Control(Swf.Control control)
        {
            ControlObject = control;
            control.LostFocus += (_, e) => LostFocus?.Invoke(this, e);
        }

        public Swf.Control ControlObject { get; }

        public event EventHandler<EventArgs> LostFocus;

        public bool Visible
        {
            get => ControlObject.Visible;
            set => ControlObject.Visible = value;
        }

        public bool Enabled
        {
            get => ControlObject.Enabled;
            set => ControlObject.Enabled = value;
        }

        public int Height
        {
            get => ControlObject.Height;
            set => ControlObject.Height = value;
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                _backgroundColor = value;
                ControlObject.BackColor = value.ToSd();
            }
        }

        internal static void EnsureSyncContext()
        {
            if (!(SynchronizationContext.Current is Swf.WindowsFormsSynchronizationContext))
            {
                SynchronizationContext.SetSynchronizationContext(new Swf.WindowsFormsSynchronizationContext());
            }
        }
    }

    public class Panel : Control
    {
        private Control _content;

        public Panel()
            : this(new Swf.Panel())
        {
        }

        internal Panel(Swf.Control control)
            : base(control)
        {
        }

        public Control Content
        {
            get => _content;
            set
            {
                if (_content != null)
                {
                    ControlObject.Controls.Remove(_content.ControlObject);
                }

                _content = value;
                if (value != null)
                {
                    value.ControlObject.Dock = Swf.DockStyle.Fill;
                    ControlObject.Controls.Add(value.ControlObject);
                }
            }
        }

        public Padding Padding
        {
            // Padding is read back through Windows Forms Padding.All, which is -1 when the four
            // sides differ, so an uneven padding does not come back as it was set. Eto's Panel
            // returns the sides it was given.
            get => new Padding(ControlObject.Padding.All);
            set => ControlObject.Padding = value.ToSwf();
        }
    }

    public class Window : Panel
    {
        public Window()
            : base(new Swf.Form { StartPosition = Swf.FormStartPosition.CenterScreen })
        {
            EnsureSyncContext();
            Form.Shown += (_, e) => Shown?.Invoke(this, e);
            Form.Load += (_, _) =>
            {
                var needed = (Content?.ControlObject.GetPreferredSize(System.Drawing.Size.Empty).Height ?? 0) + Form.Padding.Vertical;
                if (needed > Form.ClientSize.Height)
                {
                    Form.ClientSize = new System.Drawing.Size(Form.ClientSize.Width, needed);
                }
            };
        }

        public event EventHandler<EventArgs> Shown;

        internal Swf.Form Form => (Swf.Form)ControlObject;

        public string Title
        {
            get => Form.Text;
            set => Form.Text = value;
        }

        public Size ClientSize
        {
            get => new Size(Form.ClientSize.Width, Form.ClientSize.Height);
            set => Form.ClientSize = new System.Drawing.Size(value.Width, value.Height);
        }

        public bool Resizable
        {
            get => Form.FormBorderStyle == Swf.FormBorderStyle.Sizable;
            set
            {
                Form.FormBorderStyle = value ? Swf.FormBorderStyle.Sizable : Swf.FormBorderStyle.FixedDialog;
                Form.MaximizeBox = value;
            }
        }
    }

    // The text that a button, link, label, text box or check box shows.
    public class TextControl : Control
    {
        internal TextControl(Swf.Control control)
            : base(control)
        {
        }

        public string Text
        {
            get => ControlObject.Text;
            set => ControlObject.Text = value;
        }
    }

    public class Button : TextControl
    {
        public Button()
            : base(new Swf.Button { AutoSize = true })
        {
            ControlObject.Click += (_, e) => Click?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> Click;
    }

    public class LinkButton : TextControl
    {
        public LinkButton()
            : base(new Swf.LinkLabel { AutoSize = true })
        {
            ControlObject.Click += (_, e) => Click?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> Click;
    }

    public class Label : TextControl
    {
        private VerticalAlignment _verticalAlignment;

        public Label()
            : base(new Swf.Label { AutoSize = true })
        {
        }

        public VerticalAlignment VerticalAlignment
        {
            get => _verticalAlignment;
            set
            {
                // Text is always left-aligned here, and only the vertical placement follows the
                // value. Eto's Label also has a TextAlignment for the horizontal side, which this
                // stub does not have.
                _verticalAlignment = value;
                ((Swf.Label)ControlObject).TextAlign = value == VerticalAlignment.Center
                    ? System.Drawing.ContentAlignment.MiddleLeft
                    : value == VerticalAlignment.Bottom ? System.Drawing.ContentAlignment.BottomLeft : System.Drawing.ContentAlignment.TopLeft;
            }
        }
    }

    public class TextBox : TextControl
    {
        public TextBox()
            : base(new Swf.TextBox())
        {
        }
    }

    public class TextArea : Control
    {
        private readonly Swf.TextBox _textBox;

        public TextArea()
            : base(new Swf.TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = Swf.ScrollBars.Vertical, WordWrap = true })
        {
            _textBox = (Swf.TextBox)ControlObject;
            _textBox.TextChanged += (_, e) => TextChanged?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> TextChanged;

        public string Text
        {
            get => _textBox.Text;
            set
            {
                _textBox.Text = value;
                _textBox.Select(0, 0);
            }
        }

        public bool ReadOnly
        {
            get => _textBox.ReadOnly;
            set => _textBox.ReadOnly = value;
        }

        public bool Wrap
        {
            get => _textBox.WordWrap;
            set
            {
                _textBox.WordWrap = value;
                _textBox.ScrollBars = value ? Swf.ScrollBars.Vertical : Swf.ScrollBars.Both;
            }
        }

        public int CaretIndex
        {
            get => _textBox.SelectionStart;
            set
            {
                _textBox.SelectionStart = value;
                _textBox.SelectionLength = 0;
                _textBox.ScrollToCaret();
            }
        }
    }

    public class CheckBox : TextControl
    {
        private readonly Swf.CheckBox _checkBox;

        public CheckBox()
            : base(new Swf.CheckBox { AutoSize = true })
        {
            _checkBox = (Swf.CheckBox)ControlObject;
        }

        public bool? Checked
        {
            // The getter never returns null, and setting null clears the box. Eto's CheckBox can
            // hold the indeterminate null state when ThreeState is on.
            get => _checkBox.Checked;
            set => _checkBox.Checked = value == true;
        }
    }

    public class ListItem
    {
        public string Key { get; set; }

        public string Text { get; set; }

        public override string ToString()
        {
            return Text ?? Key ?? string.Empty;
        }
    }

    public class ListItemCollection : Collection<ListItem>
    {
        public void Add(string text)
        {
            Add(new ListItem { Key = text, Text = text });
        }
    }

    public class DropDown : Control
    {
        private readonly Swf.ComboBox _comboBox;
        private ListItemCollection _dataStore;

        public DropDown()
            : base(new Swf.ComboBox { DropDownStyle = Swf.ComboBoxStyle.DropDownList, Width = 160 })
        {
            _comboBox = (Swf.ComboBox)ControlObject;
            _comboBox.SelectedIndexChanged += (_, e) => SelectedIndexChanged?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> SelectedIndexChanged;

        public ListItemCollection DataStore
        {
            get => _dataStore;
            set
            {
                _dataStore = value;
                _comboBox.Items.Clear();
                foreach (var item in value ?? new ListItemCollection())
                {
                    _comboBox.Items.Add(item.Text ?? item.Key ?? string.Empty);
                }
            }
        }

        public int SelectedIndex
        {
            get => _comboBox.SelectedIndex;
            set => _comboBox.SelectedIndex = value;
        }

        public object SelectedValue
        {
            get
            {
                var index = _comboBox.SelectedIndex;
                return _dataStore != null && index >= 0 && index < _dataStore.Count ? _dataStore[index] : null;
            }
        }
    }
}
