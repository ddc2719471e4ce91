// Stand-in of Eto.Forms over Windows Forms for running the plug-in on Mono.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Swf = System.Windows.Forms;

namespace Eto.Forms
{
    public sealed class Binding
    {
        private Binding(Func<object, object> getter, Action<object, object> setter)
        {
            Getter = getter;
            Setter = setter;
        }

        internal Func<object, object> Getter { get; }

        internal Action<object, object> Setter { get; }

        public static Binding Property<T, TValue>(Expression<Func<T, TValue>> expression)
        {
            var read = expression.Compile();
            var property = (expression.Body as MemberExpression)?.Member as PropertyInfo;
            var settable = property != null && property.CanWrite && (expression.Body as MemberExpression).Expression == expression.Parameters[0];
            return new Binding(
                x => x is T item ? read(item) : null,
                settable ? (x, value) => property.SetValue(x, value) : (Action<object, object>)null);
        }

        internal static Binding Named(string propertyName)
        {
            PropertyInfo Find(object x) => x?.GetType().GetProperty(propertyName);
            return new Binding(
                x => Find(x)?.GetValue(x),
                (x, value) =>
                {
                    var property = Find(x);
                    if (property != null && property.CanWrite)
                    {
                        property.SetValue(x, value);
                    }
                });
        }
    }

    public class TextBoxCell
    {
        public TextBoxCell()
        {
        }

        public TextBoxCell(string propertyName)
        {
            Binding = Binding.Named(propertyName);
        }

        public Binding Binding { get; set; }
    }

    public class GridColumn
    {
        public string HeaderText { get; set; }

        public TextBoxCell DataCell { get; set; }

        public int Width { get; set; } = 100;

        public bool Editable { get; set; }
    }

    public class GridView : Control
    {
        private readonly Swf.DataGridView _grid;
        private readonly ObservableCollection<GridColumn> _columns = new ObservableCollection<GridColumn>();
        private IEnumerable _dataStore;
        private bool _filling;

        public GridView()
            : base(new Swf.DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = Swf.DataGridViewSelectionMode.FullRowSelect,
                Size = new System.Drawing.Size(200, 120)
            })
        {
            _grid = (Swf.DataGridView)ControlObject;
            _columns.CollectionChanged += (_, _) => BuildColumns();
            _grid.SelectionChanged += (_, e) =>
            {
                if (!_filling)
                {
                    SelectionChanged?.Invoke(this, e);
                }
            };
            _grid.CellValueChanged += (_, e) =>
            {
                if (_filling || e.RowIndex < 0 || e.ColumnIndex < 0)
                {
                    return;
                }

                var row = _grid.Rows[e.RowIndex];
                _columns[e.ColumnIndex].DataCell?.Binding?.Setter?.Invoke(row.Tag, row.Cells[e.ColumnIndex].Value?.ToString() ?? string.Empty);
                ReloadData(e.RowIndex);
            };
        }

        public event EventHandler<EventArgs> SelectionChanged;

        public bool ShowHeader
        {
            get => _grid.ColumnHeadersVisible;
            set => _grid.ColumnHeadersVisible = value;
        }

        public bool AllowMultipleSelection
        {
            get => _grid.MultiSelect;
            set => _grid.MultiSelect = value;
        }

        public Collection<GridColumn> Columns => _columns;

        public IEnumerable DataStore
        {
            get => _dataStore;
            // Rows are rebuilt only when this is assigned or the columns change, and changes
            // inside the collection are not followed here, while Eto updates the grid from
            // collections that raise change notifications.
            set
            {
                _dataStore = value;
                Fill();
            }
        }

        public object SelectedItem => SelectedItems.FirstOrDefault();

        public IEnumerable<object> SelectedItems => SelectedRows.Select(x => _grid.Rows[x].Tag).ToList();

        public int SelectedRow => SelectedRows.DefaultIfEmpty(-1).First();

        public IEnumerable<int> SelectedRows => _grid.SelectedRows.Cast<Swf.DataGridViewRow>().Select(x => x.Index).OrderBy(x => x).ToList();

        public void ReloadData(int row)
        {
            if (row >= 0 && row < _grid.Rows.Count)
            {
                _filling = true;
                LoadRow(_grid.Rows[row]);
                _filling = false;
            }
        }

        private void BuildColumns()
        {
            _grid.Columns.Clear();
            foreach (var column in _columns)
            {
                _grid.Columns.Add(new Swf.DataGridViewTextBoxColumn
                {
                    HeaderText = column.HeaderText,
                    Width = column.Width,
                    ReadOnly = !column.Editable || column.DataCell?.Binding?.Setter == null,
                    SortMode = Swf.DataGridViewColumnSortMode.NotSortable
                });
            }

            Fill();
        }

        private void Fill()
        {
            _filling = true;
            var hadSelection = _grid.SelectedRows.Count > 0;
            _grid.Rows.Clear();
            foreach (var item in _dataStore ?? new object[0])
            {
                var row = _grid.Rows[_grid.Rows.Add()];
                row.Tag = item;
                LoadRow(row);
            }

            _grid.ClearSelection();
            _filling = false;
            if (hadSelection)
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void LoadRow(Swf.DataGridViewRow row)
        {
            for (var c = 0; c < _columns.Count && c < row.Cells.Count; c++)
            {
                row.Cells[c].Value = _columns[c].DataCell?.Binding?.Getter(row.Tag)?.ToString() ?? string.Empty;
            }
        }
    }
}
