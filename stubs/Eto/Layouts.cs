// Stand-in of Eto.Forms over Windows Forms for running the plug-in on Mono.
using System.Collections.ObjectModel;
using System.Linq;
using Swf = System.Windows.Forms;

namespace Eto.Forms
{
    public enum Orientation
    {
        Horizontal,
        Vertical
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom
    }

    /// <summary>
    /// Unlike Eto's StackLayoutItem, this one has no per-item alignment, so only the layout's
    /// HorizontalContentAlignment places items, and only in vertical stacks.
    /// </summary>
    public class StackLayoutItem
    {
        public StackLayoutItem(Control control, bool expand = false)
        {
            Control = control;
            Expand = expand;
        }

        internal Control Control { get; }

        internal bool Expand { get; }

        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
    }

    public class StackLayout : Control
    {
        private readonly Swf.TableLayoutPanel _table;
        private Orientation _orientation = Orientation.Vertical;
        private int _spacing;
        private Eto.Drawing.Padding _padding;
        private HorizontalAlignment _horizontalContentAlignment;

        public StackLayout()
            : base(new Swf.TableLayoutPanel { AutoSize = true, AutoSizeMode = Swf.AutoSizeMode.GrowAndShrink })
        {
            _table = (Swf.TableLayoutPanel)ControlObject;
            var items = new ObservableCollection<StackLayoutItem>();
            items.CollectionChanged += (_, _) => Rebuild();
            Items = items;
        }

        public Collection<StackLayoutItem> Items { get; }

        public Orientation Orientation
        {
            get => _orientation;
            set
            {
                _orientation = value;
                Rebuild();
            }
        }

        public int Spacing
        {
            get => _spacing;
            set
            {
                _spacing = value;
                Rebuild();
            }
        }

        public Eto.Drawing.Padding Padding
        {
            get => _padding;
            set
            {
                _padding = value;
                _table.Padding = value.ToSwf();
            }
        }

        public HorizontalAlignment HorizontalContentAlignment
        {
            get => _horizontalContentAlignment;
            set
            {
                _horizontalContentAlignment = value;
                Rebuild();
            }
        }

        private void Rebuild()
        {
            var vertical = _orientation == Orientation.Vertical;
            var filler = !Items.Any(x => x?.Control == null || x.Expand);
            var count = Items.Count + (filler ? 1 : 0);
            _table.SuspendLayout();
            _table.Controls.Clear();
            _table.RowStyles.Clear();
            _table.ColumnStyles.Clear();
            _table.RowCount = vertical ? count : 1;
            _table.ColumnCount = vertical ? 1 : count;
            if (vertical)
            {
                _table.ColumnStyles.Add(new Swf.ColumnStyle(Swf.SizeType.Percent, 100));
            }
            else
            {
                _table.RowStyles.Add(new Swf.RowStyle(Swf.SizeType.AutoSize));
            }

            for (var i = 0; i < count; i++)
            {
                var item = i < Items.Count ? Items[i] : null;
                var fill = item?.Control == null || item.Expand;
                var sizeType = fill ? Swf.SizeType.Percent : Swf.SizeType.AutoSize;
                if (vertical)
                {
                    _table.RowStyles.Add(new Swf.RowStyle(sizeType, 100));
                }
                else
                {
                    _table.ColumnStyles.Add(new Swf.ColumnStyle(sizeType, 100));
                }

                if (item?.Control == null)
                {
                    continue;
                }

                var control = item.Control.ControlObject;
                var gap = i == 0 ? 0 : _spacing;
                control.Margin = vertical ? new Swf.Padding(0, gap, 0, 0) : new Swf.Padding(gap, 0, 0, 0);
                // Eto's StackLayout also has VerticalContentAlignment; this stub has none, so
                // items in a horizontal stack always sit at the top left.
                control.Anchor = !vertical || _horizontalContentAlignment == HorizontalAlignment.Left
                    ? Swf.AnchorStyles.Top | Swf.AnchorStyles.Left
                    : _horizontalContentAlignment == HorizontalAlignment.Right
                        ? Swf.AnchorStyles.Top | Swf.AnchorStyles.Right
                        : _horizontalContentAlignment == HorizontalAlignment.Center
                            ? Swf.AnchorStyles.Top
                            : Swf.AnchorStyles.Top | Swf.AnchorStyles.Left | Swf.AnchorStyles.Right;
                control.Dock = item.Expand ? Swf.DockStyle.Fill : Swf.DockStyle.None;
                _table.Controls.Add(control, vertical ? 0 : i, vertical ? i : 0);
            }

            _table.ResumeLayout();
        }
    }

    /// <summary>
    /// Unlike Eto's TableCell, there is no ScaleWidth here, so only the last column takes spare
    /// width, as TableLayout.Rebuild sets it.
    /// </summary>
    public class TableCell
    {
        public TableCell(Control control)
        {
            Control = control;
        }

        internal Control Control { get; }

        public static implicit operator TableCell(Control control) => new TableCell(control);
    }

    /// <summary>
    /// Unlike Eto's TableRow, there is no ScaleHeight here, so every row keeps its natural height.
    /// </summary>
    public class TableRow
    {
        public TableRow(params TableCell[] cells)
        {
            Cells = cells ?? new TableCell[0];
        }

        internal TableCell[] Cells { get; }
    }

    public class TableLayout : Control
    {
        private readonly Swf.TableLayoutPanel _table;

        public TableLayout(params TableRow[] rows)
            : base(new Swf.TableLayoutPanel { AutoSize = true, AutoSizeMode = Swf.AutoSizeMode.GrowAndShrink })
        {
            _table = (Swf.TableLayoutPanel)ControlObject;
            var collection = new ObservableCollection<TableRow>(rows ?? new TableRow[0]);
            collection.CollectionChanged += (_, _) => Rebuild();
            Rows = collection;
            Rebuild();
        }

        public Collection<TableRow> Rows { get; }

        private void Rebuild()
        {
            var columns = Rows.Count == 0 ? 0 : Rows.Max(x => x.Cells.Length);
            _table.SuspendLayout();
            _table.Controls.Clear();
            _table.RowStyles.Clear();
            _table.ColumnStyles.Clear();
            _table.RowCount = Rows.Count;
            _table.ColumnCount = columns;
            for (var c = 0; c < columns; c++)
            {
                _table.ColumnStyles.Add(c == columns - 1 ? new Swf.ColumnStyle(Swf.SizeType.Percent, 100) : new Swf.ColumnStyle(Swf.SizeType.AutoSize));
            }

            for (var r = 0; r < Rows.Count; r++)
            {
                _table.RowStyles.Add(new Swf.RowStyle(Swf.SizeType.AutoSize));
                for (var c = 0; c < Rows[r].Cells.Length; c++)
                {
                    var control = Rows[r].Cells[c]?.Control?.ControlObject;
                    if (control != null)
                    {
                        control.Dock = Swf.DockStyle.Fill;
                        control.Margin = new Swf.Padding(2);
                        _table.Controls.Add(control, c, r);
                    }
                }
            }

            _table.ResumeLayout();
        }
    }
}
