/*
 * A WinForms-style grid object model sits on top of a WPF grid. Column, row and cell objects hold
 * little data of their own and forward value, style and selection calls to the owning
 * DataGridView. Column and cell-style setters notify that owner through OnColumnChanged or
 * OnColumnsChanged so it can react to the edit. Row and cell objects are built fresh on each
 * access and capture a row index when they are created. A multi-value converter walks up from a
 * WPF DataGridCell to its grid and turns the resolved cell style into a brush or a font weight.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TORRAVIO.Controls
{
    /// <summary>Resolves a cell's DataGridViewCellStyle from its grid into a background, foreground or font weight.</summary>
    public sealed class LegacyCellStyleConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Selects what Convert produces: "Background", "Foreground" or "FontWeight". The match is
        /// exact and case-sensitive, and any other string yields UnsetValue.
        /// </summary>
        public string Part { get; set; } = "Background";
        public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Only values[0] is read here, but a call with fewer than two values still returns
            // UnsetValue. UnsetValue lets the binding fall back to its fallback or default value.
            if (values.Length < 2 || values[0] is not System.Windows.Controls.DataGridCell cell)
                return System.Windows.DependencyProperty.UnsetValue;
            // The row item (the cell's DataContext) and the WPF column are handed to the grid. The
            // style stays null when no grid ancestor exists or when StyleForCell returns null.
            DataGridViewCellStyle? st = FindGrid(cell)?.StyleForCell(cell.DataContext!, cell.Column);
            // With no style, the foreground still resolves the "TextBrush" resource so text keeps
            // its themed colour, while the other parts stay unset.
            if (st == null)
                return Part == "Foreground"
                    ? (cell.TryFindResource("TextBrush") ?? System.Windows.DependencyProperty.UnsetValue)
                    : System.Windows.DependencyProperty.UnsetValue;
            // An empty System.Drawing.Color counts as "not set", so for example a default
            // BackColor gives UnsetValue. FontWeight only forces Bold and never forces Normal.
            return Part switch
            {
                "Background" => st.BackColor.IsEmpty ? System.Windows.DependencyProperty.UnsetValue : ThemeColors.Resolve(st.BackColor, false),
                "Foreground" => st.ForeColor.IsEmpty ? (cell.TryFindResource("TextBrush") ?? System.Windows.DependencyProperty.UnsetValue) : ThemeColors.Resolve(st.ForeColor, true),
                "FontWeight" => st.Bold ? System.Windows.FontWeights.Bold : System.Windows.DependencyProperty.UnsetValue,
                _ => System.Windows.DependencyProperty.UnsetValue
            };
        }
        /// <summary>
        /// The converter is one-way; any attempt to push a value back throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();

        /// <summary>
        /// Starts at d itself and follows visual parents. It returns the nearest DataGridView, or
        /// null once the root is passed.
        /// </summary>
        internal static DataGridView? FindGrid(System.Windows.DependencyObject? d)
        {
            while (d != null) { if (d is DataGridView g) return g; d = System.Windows.Media.VisualTreeHelper.GetParent(d); }
            return null;
        }
    }

    /// <summary>
    /// Passes the value through unchanged in both directions.
    /// </summary>
    public sealed class StyleVersionSource : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value;
        public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value;
    }

    public class DataGridViewCellEventArgs : EventArgs
    {
        public DataGridViewCellEventArgs(int columnIndex, int rowIndex) { ColumnIndex = columnIndex; RowIndex = rowIndex; }
        public int ColumnIndex { get; }
        public int RowIndex { get; }
    }

    public class DataGridViewEditingControlShowingEventArgs : EventArgs
    {
        public DataGridViewEditingControlShowingEventArgs(System.Windows.FrameworkElement control) { Control = control; }
        public System.Windows.FrameworkElement Control { get; }
    }

    /// <summary>
    /// Mutable style bag. Seven of its setters raise Changed on every assignment, even when the
    /// value is unchanged, while NullValue, Padding and WrapMode raise nothing.
    /// </summary>
    public class DataGridViewCellStyle
    {
        /// <summary>
        /// Each DataGridViewColumn subscribes to its own DefaultCellStyle's event in its
        /// constructor and forwards it to the owner.
        /// </summary>
        internal event Action? Changed;
        private System.Drawing.Color _back, _fore, _selBack, _selFore;
        private DataGridViewContentAlignment _alignment;
        private string? _format;
        private bool _bold;
        public System.Drawing.Color BackColor { get => _back; set { _back = value; Changed?.Invoke(); } }
        public System.Drawing.Color ForeColor { get => _fore; set { _fore = value; Changed?.Invoke(); } }
        public System.Drawing.Color SelectionBackColor { get => _selBack; set { _selBack = value; Changed?.Invoke(); } }
        public System.Drawing.Color SelectionForeColor { get => _selFore; set { _selFore = value; Changed?.Invoke(); } }
        public DataGridViewContentAlignment Alignment { get => _alignment; set { _alignment = value; Changed?.Invoke(); } }
        public string? Format { get => _format; set { _format = value; Changed?.Invoke(); } }
        public bool Bold { get => _bold; set { _bold = value; Changed?.Invoke(); } }
        public object? NullValue { get; set; }
        public System.Windows.Forms.Padding Padding { get; set; }
        public System.Windows.Forms.DataGridViewTriState WrapMode { get; set; }
    }

    /// <summary>
    /// Lets a XAML x:Name set the Name property.
    /// </summary>
    [System.Windows.Markup.RuntimeNameProperty(nameof(Name))]
    public class DataGridViewColumn
    {
        /// <summary>
        /// Shared by every column instance across all grids. With Interlocked, each Key is unique
        /// even under concurrent construction: the first column gets "c1", the next "c2", and keys
        /// are never reused.
        /// </summary>
        private static int _seq;
        internal string Key { get; } = "c" + System.Threading.Interlocked.Increment(ref _seq);
        /// <summary>
        /// Set by the collection on Insert or AddSilently and cleared on removal. While it is null,
        /// setters store their value without notifying anything.
        /// </summary>
        internal DataGridView? Owner { get; set; }
        internal bool IsAutoGenerated { get; set; }
        internal System.Windows.Controls.DataGridColumn? Visual { get; set; }

        private string? _header;
        /// <summary>
        /// Falls back to Name until a header is assigned, and assigning null brings that fallback
        /// back.
        /// </summary>
        public string HeaderText { get => _header ?? Name; set { _header = value; Owner?.OnColumnChanged(this); } }
        public string Name { get; set; } = "";
        public string DataPropertyName { get; set; } = "";
        private bool _visible = true;
        public bool Visible { get => _visible; set { _visible = value; Owner?.OnColumnChanged(this); } }
        private bool _readOnly;
        public bool ReadOnly { get => _readOnly; set { _readOnly = value; Owner?.OnColumnChanged(this); } }
        /// <summary>
        /// NaN marks "no width set". Width then reports 100 while RawWidth still exposes NaN. For
        /// example, a new column shows Width 100 and RawWidth NaN, and after Width = 80 both are
        /// 80.
        /// </summary>
        private double _width = double.NaN;
        public int Width { get => double.IsNaN(_width) ? 100 : (int)_width; set { _width = value; Owner?.OnColumnChanged(this); } }
        internal double RawWidth => _width;
        public int MinimumWidth { get; set; } = 40;
        private bool _frozen;
        /// <summary>
        /// Unlike Visible, ReadOnly and Width, this setter does not notify the owner, and neither
        /// do MinimumWidth, FillWeight and the plain auto-properties.
        /// </summary>
        public bool Frozen { get => _frozen; set => _frozen = value; }
        public float FillWeight { get; set; } = 100;
        /// <summary>
        /// -1 means "not set". DisplayIndex then mirrors the column's current list position: a
        /// column at position 2 reports 2, but after DisplayIndex = 0 it reports 0 wherever it
        /// sits.
        /// </summary>
        private int _displayIndex = -1;
        public int DisplayIndex { get => _displayIndex < 0 ? Index : _displayIndex; set { _displayIndex = value; Owner?.OnColumnChanged(this); } }
        /// <summary>
        /// Linear search on each read. It is -1 for a column that belongs to no grid.
        /// </summary>
        public int Index => Owner?.Columns.IndexOf(this) ?? -1;
        public bool Selected { get; set; }
        public object? Tag { get; set; }
        public Type? ValueType { get; set; }
        public DataGridViewAutoSizeColumnMode AutoSizeMode { get; set; }
        public System.Windows.Forms.DataGridViewColumnSortMode SortMode { get; set; }
        public DataGridViewCellStyle DefaultCellStyle { get; } = new DataGridViewCellStyle();
        /// <summary>
        /// Same object as DefaultCellStyle, so a header style edit also changes the cell style.
        /// </summary>
        public DataGridViewCellStyle HeaderCellStyle => DefaultCellStyle;
        /// <summary>
        /// The lambda reads Owner when the event fires, so style edits made before the column is
        /// attached notify nothing.
        /// </summary>
        public DataGridViewColumn() { DefaultCellStyle.Changed += () => Owner?.OnColumnChanged(this); }
        public override string ToString() => $"{GetType().Name} {{ Name={Name}, Index={Index} }}";
    }

    public class DataGridViewTextBoxColumn : DataGridViewColumn
    {
        public int MaxInputLength { get; set; } = 32767;
    }

    public class DataGridViewButtonColumn : DataGridViewColumn
    {
        private string _text = "";
        /// <summary>
        /// Null becomes "". These two setters call OnColumnsChanged for the whole set rather than
        /// OnColumnChanged for this column.
        /// </summary>
        public string Text { get => _text; set { _text = value ?? ""; Owner?.OnColumnsChanged(); } }
        private bool _useText;
        public bool UseColumnTextForButtonValue { get => _useText; set { _useText = value; Owner?.OnColumnsChanged(); } }
        public string? Appearance { get; set; }
        public System.Windows.Forms.FlatStyle FlatStyle { get; set; }
    }

    public class DataGridViewCheckBoxColumn : DataGridViewColumn
    {
        public object TrueValue { get; set; } = true;
        public object FalseValue { get; set; } = false;
    }

    public class DataGridViewImageColumn : DataGridViewColumn
    {
        public System.Windows.Forms.DataGridViewImageCellLayout ImageLayout { get; set; }
    }

    public class DataGridViewComboBoxColumn : DataGridViewColumn
    {
        public object? DataSource { get; set; }
        public string DisplayMember { get; set; } = "";
        public string ValueMember { get; set; } = "";
        public IList Items { get; } = new List<object>();
    }

    /// <summary>
    /// Ties each column to one owner at a time and notifies the grid on public Add, Insert, Remove
    /// and Clear.
    /// </summary>
    public class DataGridViewColumnCollection : IList, IEnumerable<DataGridViewColumn>
    {
        private readonly DataGridView _owner;
        private readonly List<DataGridViewColumn> _items = new List<DataGridViewColumn>();

        internal DataGridViewColumnCollection(DataGridView owner) { _owner = owner; }

        public int Count => _items.Count;

        public DataGridViewColumn this[int index] => _items[index];
        /// <summary>
        /// Name lookup ignores case. With duplicate names the first match wins, and an unknown name
        /// gives null.
        /// </summary>
        public DataGridViewColumn? this[string name] => _items.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public int Add(DataGridViewColumn column)
        {
            // Insert appends at Count, so the index returned is the new last position.
            Insert(_items.Count, column);
            return _items.Count - 1;
        }
        public int Add(string columnName, string headerText)
            => Add(new DataGridViewTextBoxColumn { Name = columnName, HeaderText = headerText });
        public void AddRange(params DataGridViewColumn[] columns) { foreach (var c in columns) Add(c); }
        public void Insert(int index, DataGridViewColumn column)
        {
            // Also throws when the column already belongs to this same grid, so a column must be
            // removed before it can be added again.
            if (column.Owner != null) throw new InvalidOperationException("Provided column already belongs to the DataGridView control.");
            column.Owner = _owner;
            // An index past the end is clamped to an append, for example Insert(10, c) on three
            // columns puts c at index 3. A negative index still throws from List.Insert.
            _items.Insert(Math.Min(index, _items.Count), column);
            _owner.OnColumnsChanged();
        }
        public void Remove(DataGridViewColumn? column)
        {
            // Removing null or a column that is not in the list does nothing and sends no
            // notification.
            if (column != null && _items.Remove(column)) { column.Owner = null; _owner.OnColumnsChanged(); }
        }
        public void Remove(string columnName) => Remove(this[columnName]);
        /// <summary>
        /// An out-of-range index throws from the list indexer before Remove runs.
        /// </summary>
        public void RemoveAt(int index) => Remove(_items[index]);
        public void Clear()
        {
            // Every column is detached first so each can be added to another grid afterwards. The
            // grid is notified even when the list was already empty.
            foreach (var c in _items) c.Owner = null;
            _items.Clear();
            _owner.OnColumnsChanged();
        }
        public bool Contains(string columnName) => this[columnName] != null;
        public bool Contains(DataGridViewColumn column) => _items.Contains(column);
        public int IndexOf(DataGridViewColumn column) => _items.IndexOf(column);
        /// <summary>
        /// Only the exact Visible flag counts visible columns. Any other value, including Visible
        /// combined with other flags, returns the total.
        /// </summary>
        public int GetColumnCount(System.Windows.Forms.DataGridViewElementStates states)
            => states == System.Windows.Forms.DataGridViewElementStates.Visible
                ? _items.Count(c => c.Visible) : _items.Count;

        /// <summary>
        /// This and AddSilently change the list without calling OnColumnsChanged, so the caller
        /// must refresh the grid itself. ToList takes a snapshot because removing from _items while
        /// Where enumerates it would throw.
        /// </summary>
        internal void RemoveAutoGenerated()
        {
            foreach (var c in _items.Where(c => c.IsAutoGenerated).ToList())
            { _items.Remove(c); c.Owner = null; }
        }
        /// <summary>
        /// Unlike Insert, this does not check whether the column already has an owner.
        /// </summary>
        internal void AddSilently(DataGridViewColumn column)
        {
            column.Owner = _owner;
            _items.Add(column);
        }

        public IEnumerator<DataGridViewColumn> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        /// <summary>
        /// A value that is not a DataGridViewColumn throws InvalidCastException, while Contains,
        /// IndexOf and Remove treat it as null.
        /// </summary>
        int IList.Add(object? value) => Add((DataGridViewColumn)value!);
        bool IList.Contains(object? value) => _items.Contains(value as DataGridViewColumn);
        int IList.IndexOf(object? value) => _items.IndexOf(value as DataGridViewColumn);
        void IList.Insert(int index, object? value) => Insert(index, (DataGridViewColumn)value!);
        void IList.Remove(object? value) => Remove(value as DataGridViewColumn);
        bool IList.IsFixedSize => false;
        bool IList.IsReadOnly => false;
        /// <summary>
        /// Columns can be read by position through IList but not replaced.
        /// </summary>
        object? IList.this[int index] { get => _items[index]; set => throw new NotSupportedException(); }
        void ICollection.CopyTo(Array array, int index) => ((IList)_items).CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
    }

    /// <summary>
    /// Lightweight handle made of a grid, a row index and a column. Value, formatting, style and
    /// selection go to the grid on each access. RowIndex is fixed at creation, while ColumnIndex
    /// follows the column's current position.
    /// </summary>
    public class DataGridViewCell
    {
        public string ErrorText { get; set; } = "";
        public string ToolTipText { get; set; } = "";
        internal DataGridViewCell(DataGridView grid, int rowIndex, DataGridViewColumn column)
        { Grid = grid; RowIndex = rowIndex; OwningColumn = column; }

        internal DataGridView Grid { get; }
        public int RowIndex { get; }
        public int ColumnIndex => OwningColumn.Index;
        public DataGridViewColumn OwningColumn { get; }
        public DataGridViewRow OwningRow => Grid.Rows[RowIndex];
        public object? Value { get => Grid.GetCellValue(RowIndex, OwningColumn); set => Grid.SetCellValue(RowIndex, OwningColumn, value); }
        public object? FormattedValue => Grid.GetFormattedValue(RowIndex, OwningColumn, false);
        public object? EditedFormattedValue => Grid.GetFormattedValue(RowIndex, OwningColumn, true);
        public DataGridViewCellStyle Style => Grid.GetCellStyle(RowIndex, OwningColumn);
        /// <summary>
        /// The setter discards its value because read-only is tracked per column.
        /// </summary>
        public bool ReadOnly { get => OwningColumn.ReadOnly; set { /* per-column model */ } }
        public bool Selected { get => Grid.IsCellSelected(RowIndex, OwningColumn); set => Grid.SelectCell(RowIndex, OwningColumn, value); }
        public bool Visible => OwningColumn.Visible;
        public object? Tag { get; set; }
    }

    public class DataGridViewCellCollection : IEnumerable<DataGridViewCell>
    {
        private readonly DataGridViewRow _row;
        internal DataGridViewCellCollection(DataGridViewRow row) { _row = row; }
        public int Count => _row.Grid.Columns.Count;
        /// <summary>
        /// Builds a new cell on each read, so two reads of the same cell return distinct objects.
        /// </summary>
        public DataGridViewCell this[int index] => new DataGridViewCell(_row.Grid, _row.Index, _row.Grid.Columns[index]);
        public DataGridViewCell this[string columnName]
        {
            // An unknown name throws ArgumentException here, whereas Columns[string] returns null.
            get { var col = _row.Grid.Columns[columnName] ?? throw new ArgumentException($"Column named {columnName} cannot be found.", nameof(columnName)); return new DataGridViewCell(_row.Grid, _row.Index, col); }
        }
        /// <summary>
        /// Count is re-read each step, so column changes made during enumeration take effect.
        /// </summary>
        public IEnumerator<DataGridViewCell> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Index-based handle. ReadOnly, Height, Tag, Visible and ErrorText live only on this instance
    /// and do not carry over to the object a later Rows[i] returns.
    /// </summary>
    public class DataGridViewRow
    {
        internal DataGridViewRow(DataGridView grid, int index) { Grid = grid; Index = index; Cells = new DataGridViewCellCollection(this); }
        internal DataGridView Grid { get; }
        public int Index { get; }
        public DataGridViewCellCollection Cells { get; }
        public bool IsNewRow => Grid.IsNewRowIndex(Index);
        public DataGridViewCellStyle DefaultCellStyle => Grid.GetRowStyle(Index);
        public object? DataBoundItem => Grid.GetRowItem(Index);
        public bool ReadOnly { get; set; }
        public int Height { get; set; }
        public object? Tag { get; set; }
        public bool Selected { get => Grid.IsRowSelected(Index); set => Grid.SelectRow(Index, value); }
        public bool Visible { get; set; } = true;
        public string ErrorText { get; set; } = "";
    }

    public class DataGridViewRowCollection : IEnumerable<DataGridViewRow>
    {
        private readonly DataGridView _grid;
        internal DataGridViewRowCollection(DataGridView grid) { _grid = grid; }
        public int Count => _grid.RowCountInternal;
        /// <summary>
        /// Checks the range against the grid's live row count and then builds a new row object.
        /// </summary>
        public DataGridViewRow this[int index] { get { if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index), "Index was out of range. Must be non-negative and less than the size of the collection."); return new DataGridViewRow(_grid, index); } }
        public int Add() => _grid.AddRow(System.Array.Empty<object?>());
        public int Add(params object?[] values) => _grid.AddRow(values ?? System.Array.Empty<object?>());
        /// <summary>
        /// Returns the index of the last row added, or -1 when count is zero or negative.
        /// </summary>
        public int Add(int count) { int last = -1; for (int i = 0; i < count; i++) last = _grid.AddRow(System.Array.Empty<object?>()); return last; }
        public void Insert(int rowIndex, params object?[] values) => _grid.InsertRow(rowIndex, values ?? System.Array.Empty<object?>());
        public void RemoveAt(int index) => _grid.RemoveRow(index);
        public void Remove(DataGridViewRow row) => _grid.RemoveRow(row.Index);
        public void Clear() => _grid.ClearRows();
        /// <summary>
        /// The states argument is ignored, so this always returns the full row count.
        /// </summary>
        public int GetRowCount(System.Windows.Forms.DataGridViewElementStates states) => Count;
        /// <summary>
        /// The count is captured once at the start, so rows added during enumeration are not
        /// yielded.
        /// </summary>
        public IEnumerator<DataGridViewRow> GetEnumerator() { for (int i = 0, n = Count; i < n; i++) yield return new DataGridViewRow(_grid, i); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Wraps the list it is given without copying it, and the same holds for the row variant below.
    /// </summary>
    public class DataGridViewSelectedCellCollection : IEnumerable<DataGridViewCell>
    {
        private readonly List<DataGridViewCell> _cells;
        internal DataGridViewSelectedCellCollection(List<DataGridViewCell> cells) { _cells = cells; }
        public int Count => _cells.Count;
        public DataGridViewCell this[int index] => _cells[index];
        public IEnumerator<DataGridViewCell> GetEnumerator() => _cells.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _cells.GetEnumerator();
    }

    public class DataGridViewSelectedRowCollection : IEnumerable<DataGridViewRow>
    {
        private readonly List<DataGridViewRow> _rows;
        internal DataGridViewSelectedRowCollection(List<DataGridViewRow> rows) { _rows = rows; }
        public int Count => _rows.Count;
        public DataGridViewRow this[int index] => _rows[index];
        public IEnumerator<DataGridViewRow> GetEnumerator() => _rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _rows.GetEnumerator();
    }
}
