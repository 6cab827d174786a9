/*
 * Adapts a WPF DataGrid to a WinForms-style grid API. Rows always come from a DataView: either the
 * one resolved from DataSource, or the default view of a private "Unbound" table whose
 * object-typed columns are created on demand. RebuildVisualColumns turns each model column into a
 * WPF column and records it in _visualMap, which hit tests, selection queries and style lookups
 * use to get back to the model column. Values with no table column, and per-row and per-cell
 * styles, live in weak tables keyed by DataRow, so they follow the row through sorting. Templated
 * cells bind through a MultiBinding that includes StyleVersion, so bumping StyleVersion makes them
 * re-read the model, and WPF mouse and edit events are translated into CellClick, CellDoubleClick,
 * CellEndEdit and CellValueChanged, several of them deferred through the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using WpfStyle = System.Windows.Style;

namespace TORRAVIO.Controls
{
    /// <summary>
    /// WinForms-compatible DataGridView backed by a WPF DataGrid. The grid stays in automatic
    /// model mode (ItemsSource = DataTable.DefaultView) so WPF keeps the rows virtualized; all
    /// per-cell styling, binding and selection are mapped back onto the DataGridView model API.
    /// </summary>
    [ContentProperty(nameof(Columns))]
    public class DataGridView : ContentControl
    {
        // ------------------------------------------------------------------
        // Data model
        // ------------------------------------------------------------------
        private System.Data.DataView _view;
        /// <summary>
        /// Replaced by a fresh empty table whenever DataSource is set to something that yields no
        /// table. Its columns are named by DataGridViewColumn.Key, typed object, and added lazily
        /// by EnsureInternalColumn.
        /// </summary>
        private DataTable _internal = new DataTable("Unbound");   // column host for unbound grids
        /// <summary>
        /// Null means unbound, and IsBound reads only this field. The DataSource setter resets it
        /// to null when no table can be resolved, so an unmatched DataMember or a non-table source
        /// leaves the grid unbound.
        /// </summary>
        private object _dataSource;
        /// <summary>
        /// Holds values for columns of a bound grid that have no matching table column (BoundName
        /// returns null). Keying by DataRow keeps a value with its row when the view is sorted or
        /// filtered, and the weak table drops the entry once the row is collected.
        /// </summary>
        private readonly ConditionalWeakTable<DataRow, Dictionary<string, object>> _unboundValues = new();
        /// <summary>
        /// Row-level styles created on demand by GetRowStyle. StyleForCell checks them after
        /// qualifying per-cell styles and before column defaults.
        /// </summary>
        private readonly ConditionalWeakTable<DataRow, DataGridViewCellStyle> _rowStyles = new();
        /// <summary>
        /// Per-cell styles keyed first by DataRow, then by column Key. StyleForCell only uses one
        /// that sets a back colour, a fore colour or Bold.
        /// </summary>
        private readonly ConditionalWeakTable<DataRow, Dictionary<string, DataGridViewCellStyle>> _cellStyles = new();

        /// <summary>True when the grid should generate WPF columns from the data source's columns.
        /// Defaults to true.</summary>
        public bool AutoGenerateColumns { get; set; } = true;
        /// <summary>DataTable name to pull from a DataSet. Empty string means the first table
        /// (WinForms ignores this property when the source is a DataTable/DataView).</summary>
        public string DataMember { get; set; } = "";

        /// <summary>
        /// Every templated cell binding includes this property as a source. Changing its value
        /// makes CellValueConverter run again for all realized cells without rebuilding any
        /// columns.
        /// </summary>
        public static readonly DependencyProperty StyleVersionProperty =
            DependencyProperty.Register(nameof(StyleVersion), typeof(int), typeof(DataGridView),
                new PropertyMetadata(0));

        /// <summary>
        /// Kept apart from Grid.CanUserAddRows because the effective new-row flag also depends on
        /// ReadOnly and on the bound view's AllowNew; see ShowsNewRow.
        /// </summary>
        private bool _allowUserToAddRows = true;
        /// <summary>
        /// The setter maps this value onto Grid.SelectionUnit; RowHeaderSelect and any other
        /// unmapped mode become CellOrRowHeader, which matches the constructor's initial unit.
        /// </summary>
        private DataGridViewSelectionMode _selectionMode = DataGridViewSelectionMode.RowHeaderSelect;
        /// <summary>
        /// Read by ApplyColumnProperties. Only Fill changes width handling, by turning FillWeight
        /// into star widths.
        /// </summary>
        private DataGridViewAutoSizeColumnsMode _autoSize = DataGridViewAutoSizeColumnsMode.None;

        static DataGridView()
        {
            // The host itself takes no focus; focus goes to the inner grid.
            UIElement.FocusableProperty.OverrideMetadata(typeof(DataGridView),
                new FrameworkPropertyMetadata(false));
        }

        /// <summary>
        /// The collections are created before the inner grid because the Loaded handler and
        /// RebuildVisualColumns iterate Columns. WPF column generation, row adding and row deleting
        /// start off, so columns and the new-row placeholder are controlled only through this
        /// class.
        /// </summary>
        public DataGridView()
        {
            Columns = new DataGridViewColumnCollection(this);
            Rows = new DataGridViewRowCollection(this);

            // Row virtualization stays on because the DataView may be large, and column
            // virtualization is off. CellOrRowHeader is the WPF counterpart of the default
            // RowHeaderSelect mode.
            Grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserReorderColumns = true,
                CanUserResizeRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                SelectionUnit = DataGridSelectionUnit.CellOrRowHeader,
                SelectionMode = DataGridSelectionMode.Extended,
                EnableRowVirtualization = true,
                EnableColumnVirtualization = false
            };
            // On skin change bump StyleVersion so the cell bindings re-evaluate; the handler holds
            // the grid weakly and unsubscribes itself once the grid is gone.
            Grid.SetResourceReference(StyleProperty, "LegacyGridStyle");
            // Only a weak reference is captured, so the static ThemeManager event does not keep
            // this control alive.
            var weak = new WeakReference<DataGridView>(this);
            // Declared as null first so the lambda can name itself when it unsubscribes.
            Action skinChanged = null;
            skinChanged = () =>
            {
                // The bump is posted with BeginInvoke, so StyleVersion changes on this control's
                // dispatcher thread. The first skin change after the control has been collected
                // removes the handler.
                if (weak.TryGetTarget(out var dgv))
                    dgv.Dispatcher.BeginInvoke(new Action(() => dgv.StyleVersion++));
                else
                    ThemeManager.SkinChanged -= skinChanged;
            };
            ThemeManager.SkinChanged += skinChanged;
            Content = Grid;
            // Starts on the empty unbound table so _view is never null; RowCountInternal and every
            // index lookup dereference it.
            _view = _internal.DefaultView;
            Grid.ItemsSource = _view;

            // The Preview down event tunnels from the grid towards the clicked element, so the
            // grid sees a press on a cell button before the button itself handles it.
            Grid.PreviewMouseLeftButtonDown += Grid_PreviewMouseLeftButtonDown;
            Grid.PreviewMouseLeftButtonUp += Grid_PreviewMouseLeftButtonUp;
            Grid.MouseDoubleClick += Grid_MouseDoubleClick;
            Grid.CellEditEnding += Grid_CellEditEnding;
            Grid.PreparingCellForEdit += Grid_PreparingCellForEdit;
            // CellEnter fires only when the new current cell maps to a model column and to a row
            // in the view. Clearing the current cell raises nothing.
            Grid.CurrentCellChanged += (s, e) =>
            {
                var c = CurrentCell;
                if (c != null) CellEnter?.Invoke(this, new DataGridViewCellEventArgs(c.ColumnIndex, c.RowIndex));
            };
            // Any change to the WPF cell selection raises SelectionChanged once, with empty event
            // args.
            Grid.SelectedCellsChanged += (s, e) => SelectionChanged?.Invoke(this, EventArgs.Empty);
            // Column.Visual does not exist at Columns.Add time; size headers once it becomes available.
            Grid.Loaded += (s, e) =>
            {
                // HeaderWidth returns 0 while Grid.ColumnHeaderStyle is null, so fitting again at
                // Loaded widens any fixed-width column whose header text is wider than the column.
                foreach (var c in Columns)
                    if (c.Visual != null)
                        FitHeader(c, c.Visual);
            };
            // WPF persists DisplayIndex on reorder; mirror it back so Columns order follows.
            Grid.ColumnReordered += (s, e) =>
            {
                // Copies every mapped column's DisplayIndex, not only the moved one's, because a
                // drag also shifts the indexes of the columns in between.
                foreach (var m in _visualMap)
                    m.Value.DisplayIndex = m.Key.DisplayIndex;
            };
        }

        // ------------------------------------------------------------------
        // WPF surface
        // ------------------------------------------------------------------
        public DataGrid Grid { get; }

        /// <summary>
        /// Any increment is enough. The value itself carries no meaning; it exists so bindings can
        /// depend on it by name.
        /// </summary>
        public int StyleVersion
        {
            get => (int)GetValue(StyleVersionProperty);
            set => SetValue(StyleVersionProperty, value);
        }

        // ------------------------------------------------------------------
        // WinForms-compatible properties
        // ------------------------------------------------------------------
        public DataGridViewColumnCollection Columns { get; }
        public DataGridViewRowCollection Rows { get; }
        public int RowCount => Rows.Count;
        public int ColumnCount => Columns.Count;

        // ------------------------------------------------------------------
        // Events
        // ------------------------------------------------------------------
        public event DataGridViewCellEventHandler CellClick;
        /// <summary>
        /// Raised right after CellClick, and only for data rows; a header hit (row -1) raises
        /// CellClick alone.
        /// </summary>
        public event DataGridViewCellEventHandler CellContentClick;
        public event DataGridViewCellEventHandler CellDoubleClick;
        public event DataGridViewCellEventHandler CellContentDoubleClick;
        /// <summary>
        /// Raised once the dispatcher reaches Background priority after an edit ends, whether it
        /// was committed or cancelled, and by SimulateCellEdit.
        /// </summary>
        public event DataGridViewCellEventHandler CellEndEdit;
        /// <summary>
        /// Raised by every SetCellValue and by committed in-place edits, so both programmatic
        /// writes and user edits notify.
        /// </summary>
        public event DataGridViewCellEventHandler CellValueChanged;
        public event DataGridViewCellEventHandler CellEnter;
        public event EventHandler SelectionChanged;
        public event EventHandler DoubleClick;
        /// <summary>
        /// Raised on every left-button release inside the grid, deferred to Input priority, even
        /// when the release hits no cell.
        /// </summary>
        public event EventHandler Click;
        /// <summary>
        /// Carries the WPF editing element, which is a TextBox only for text columns.
        /// </summary>
        public event EventHandler<DataGridViewEditingControlShowingEventArgs> EditingControlShowing;

        /// <summary>
        /// Setting this recomputes CanUserAddRows, because the effective flag combines it with
        /// ReadOnly and the bound view's AllowNew.
        /// </summary>
        public bool AllowUserToAddRows
        {
            get => _allowUserToAddRows;
            set { _allowUserToAddRows = value; UpdateCanAdd(); }
        }

        public bool AllowUserToDeleteRows
        {
            get => Grid.CanUserDeleteRows;
            set => Grid.CanUserDeleteRows = value;
        }

        public bool AllowUserToOrderColumns
        {
            get => Grid.CanUserReorderColumns;
            set => Grid.CanUserReorderColumns = value;
        }

        public bool AllowUserToResizeColumns
        {
            get => Grid.CanUserResizeColumns;
            set => Grid.CanUserResizeColumns = value;
        }

        public bool AllowUserToResizeRows
        {
            get => Grid.CanUserResizeRows;
            set => Grid.CanUserResizeRows = value;
        }

        /// <summary>
        /// Also hides the new-row placeholder, since ShowsNewRow requires the grid not to be
        /// read-only.
        /// </summary>
        public bool ReadOnly
        {
            get => Grid.IsReadOnly;
            set { Grid.IsReadOnly = value; UpdateCanAdd(); }
        }

        /// <summary>
        /// Reads true only for Extended. Any other WPF mode, including one set directly on Grid,
        /// reads false.
        /// </summary>
        public bool MultiSelect
        {
            get => Grid.SelectionMode == DataGridSelectionMode.Extended;
            set => Grid.SelectionMode = value ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;
        }

        /// <summary>
        /// Toggles only the Row flag, so column-header visibility is left unchanged; the
        /// constructor starts with column headers only.
        /// </summary>
        public bool RowHeadersVisible
        {
            get => Grid.HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row);
            set => Grid.HeadersVisibility = value
                ? (Grid.HeadersVisibility | DataGridHeadersVisibility.Row)
                : (Grid.HeadersVisibility & ~DataGridHeadersVisibility.Row);
        }

        public bool ColumnHeadersVisible
        {
            get => Grid.HeadersVisibility.HasFlag(DataGridHeadersVisibility.Column);
            set => Grid.HeadersVisibility = value
                ? (Grid.HeadersVisibility | DataGridHeadersVisibility.Column)
                : (Grid.HeadersVisibility & ~DataGridHeadersVisibility.Column);
        }

        /// <summary>
        /// Only FullRowSelect and CellSelect have direct WPF counterparts. SelectRow works only
        /// under the FullRow or CellOrRowHeader units, so under CellSelect it does nothing.
        /// </summary>
        public DataGridViewSelectionMode SelectionMode
        {
            get => _selectionMode;
            set
            {
                _selectionMode = value;
                Grid.SelectionUnit = value switch
                {
                    DataGridViewSelectionMode.FullRowSelect => DataGridSelectionUnit.FullRow,
                    DataGridViewSelectionMode.CellSelect => DataGridSelectionUnit.Cell,
                    _ => DataGridSelectionUnit.CellOrRowHeader
                };
            }
        }

        /// <summary>
        /// Reapplies width rules to every column. OnColumnChanged skips columns that have no WPF
        /// column yet.
        /// </summary>
        public DataGridViewAutoSizeColumnsMode AutoSizeColumnsMode
        {
            get => _autoSize;
            set { _autoSize = value; foreach (var c in Columns) OnColumnChanged(c); }
        }

        public object DataSource
        {
            get => _dataSource;
            set
            {
                // An open edit is committed against the old view first, so the pending value
                // reaches the old rows before they are detached from the grid.
                CommitPendingEdit();
                _dataSource = value;

                // Resolves a table from a DataTable, from a DataView through its Table, or from a
                // DataSet through DataMember. For example, DataMember "Orders" on a DataSet
                // without that table gives null, and the grid falls back to unbound.
                DataTable dt = value as DataTable ?? (value as System.Data.DataView)?.Table;
                if (value is DataSet ds)
                    dt = string.IsNullOrEmpty(DataMember)
                        ? (ds.Tables.Count > 0 ? ds.Tables[0] : null)
                        : ds.Tables[DataMember];

                // Drop auto-generated columns only; designer-defined columns are kept and
                // resolved by name, exactly like WinForms.
                Columns.RemoveAutoGenerated();

                // Anything that yields no table resets to a new empty unbound table, so rows added
                // while unbound are dropped along with the old _internal.
                if (dt == null)
                {
                    _dataSource = null;
                    _internal = new DataTable("Unbound");
                    _view = _internal.DefaultView;
                }
                else
                {
                    // A DataView passed in is used as is, keeping its sort and filter; otherwise
                    // the table's DefaultView is used.
                    _view = value as System.Data.DataView ?? dt.DefaultView;

                    if (AutoGenerateColumns)
                    {
                        foreach (DataColumn dc in dt.Columns)
                        {
                            // A designer column whose DataPropertyName names this table column,
                            // compared without regard to case, suppresses the generated column, so
                            // the table column is not shown twice.
                            if (Columns.Any(c => !c.IsAutoGenerated &&
                                string.Equals(c.DataPropertyName, dc.ColumnName, StringComparison.OrdinalIgnoreCase)))
                                continue;

                            // Boolean columns become check boxes. Every other type becomes a text
                            // column, and its ValueType later drives right alignment.
                            DataGridViewColumn col = dc.DataType == typeof(bool)
                                ? (DataGridViewColumn)new DataGridViewCheckBoxColumn()
                                : new DataGridViewTextBoxColumn();
                            col.Name = dc.ColumnName;
                            col.HeaderText = dc.ColumnName;
                            col.DataPropertyName = dc.ColumnName;
                            col.ValueType = dc.DataType;
                            col.IsAutoGenerated = true;
                            // The WPF columns for all generated columns are created by the single
                            // RebuildVisualColumns call below.
                            Columns.AddSilently(col);
                        }
                    }
                }

                // Columns are rebuilt after _view is set because CreateVisualColumn asks
                // BoundName, which reads _view.Table, whether each column has a table column to
                // bind to. UpdateCanAdd runs last because the new view's AllowNew may differ.
                Grid.ItemsSource = _view;
                RebuildVisualColumns();
                UpdateCanAdd();
            }
        }

        /// <summary>True when a data source is attached; rows belong to that source.</summary>
        private bool IsBound => _dataSource != null;

        /// <summary>WinForms shows the built-in "new row" placeholder whenever the user may add
        /// rows. Bound grids show it only when their DataView.AllowNew permits adding.</summary>
        internal bool ShowsNewRow => _allowUserToAddRows && !Grid.IsReadOnly && (!IsBound || _view.AllowNew);

        /// <summary>Logical row count: data rows plus the optional new-row placeholder.</summary>
        internal int RowCountInternal => _view.Count + (ShowsNewRow ? 1 : 0);

        /// <summary>
        /// The placeholder always sits one past the last data row. With 5 rows in the view, index 5
        /// is the new row when ShowsNewRow holds; when it does not, no index is.
        /// </summary>
        internal bool IsNewRowIndex(int index) => ShowsNewRow && index == _view.Count;

        /// <summary>
        /// Keeps the WPF placeholder in step with ShowsNewRow; called whenever this class changes
        /// one of its inputs.
        /// </summary>
        private void UpdateCanAdd() => Grid.CanUserAddRows = ShowsNewRow;

        /// <summary>
        /// Commits any open edit first, then bumps StyleVersion so templated cells re-read the
        /// model, and refreshes the item collection for the rest.
        /// </summary>
        public void Refresh()
        {
            CommitPendingEdit();
            StyleVersion++;      // force per-cell converters to re-evaluate
            Grid.Items.Refresh();
        }

        /// <summary>
        /// Hides the base Focus and forwards to the inner grid, since the host itself is not
        /// focusable. Select only focuses the grid and leaves the selection alone.
        /// </summary>
        public bool Focus() => Grid.Focus();
        public void Select() => Grid.Focus();

        /// <summary>
        /// Both commit the pending cell and its row through CommitPendingEdit, which does nothing
        /// when no edit is open; the context argument is ignored.
        /// </summary>
        public void EndEdit() => CommitPendingEdit();
        public void CommitEdit(object context) => CommitPendingEdit();

        /// <summary>
        /// _editingCell is not cleared here. WPF raises CellEditEnding for a cancel too, and that
        /// handler clears it.
        /// </summary>
        public void CancelEdit() => Grid.CancelEdit();

        /// <summary>True between PreparingCellForEdit and CellEditEnding.</summary>
        public bool IsCurrentCellInEditMode => _editingCell != null;
        /// <summary>
        /// Set in PreparingCellForEdit and cleared in CellEditEnding. It stays null when the edited
        /// item has no row index, and holds the index one past the last data row while the
        /// placeholder is edited.
        /// </summary>
        private DataGridViewCell _editingCell;
        /// <summary>
        /// The live editor of a text column; GetFormattedValue reads it to return text not yet
        /// committed.
        /// </summary>
        private System.Windows.Controls.TextBox _editingTextBox;

        public void ClearSelection() => Grid.UnselectAllCells();
        public void SelectAll() => Grid.SelectAll();

        public DataGridViewCell CurrentCell
        {
            get
            {
                var c = Grid.CurrentCell;
                // Returns null when WPF has no valid current cell, when its column is not mapped,
                // or when its item is no longer in the view.
                if (!c.IsValid || c.Column == null) return null;
                int row = IndexOfItem(c.Item);
                if (row < 0 || !_visualMap.TryGetValue(c.Column, out var col)) return null;
                return new DataGridViewCell(this, row, col);
            }
            set
            {
                // Passing null clears only the WPF current cell; selection is left untouched.
                if (value == null) { Grid.CurrentCell = default; return; }
                object item = ItemAt(value.RowIndex);
                var visual = value.OwningColumn.Visual;
                // Ignored when the row index is out of range or the column has no WPF column yet.
                // The new-row index resolves to the WPF placeholder item and is accepted.
                if (item == null || visual == null) return;
                Grid.CurrentCell = new DataGridCellInfo(item, visual);
                // Selection is reset to just this cell, or to its whole row under FullRow, and the
                // grid scrolls to it.
                Grid.UnselectAllCells();
                if (Grid.SelectionUnit == DataGridSelectionUnit.FullRow)
                    Grid.SelectedItem = item;
                else
                    Grid.SelectedCells.Add(new DataGridCellInfo(item, visual));
                Grid.ScrollIntoView(item, visual);
            }
        }

        public DataGridViewRow CurrentRow
        {
            get
            {
                var cell = CurrentCell;
                if (cell != null) return Rows[cell.RowIndex];
                int i = Grid.SelectedIndex;
                // Without a current cell, falls back to the grid's SelectedIndex, which is a
                // position in the item list and so lines up with row indexes. -1 or an index past
                // Rows.Count gives null.
                return (i >= 0 && i < Rows.Count) ? Rows[i] : null;
            }
        }

        public System.Drawing.Point CurrentCellAddress
        {
            get
            {
                var c = CurrentCell;
                // (-1,-1) when there is no current cell; otherwise X is the column index and Y the
                // row index.
                return c == null ? new System.Drawing.Point(-1, -1) : new System.Drawing.Point(c.ColumnIndex, c.RowIndex);
            }
        }

        public DataGridViewSelectedCellCollection SelectedCells
        {
            get
            {
                var list = new List<DataGridViewCell>();
                foreach (var info in Grid.SelectedCells.Reverse())
                {
                    // Cells whose column is not mapped or whose item has left the view are
                    // skipped. The result lists cells in the reverse of Grid.SelectedCells order.
                    if (info.Column == null || !_visualMap.TryGetValue(info.Column, out var col)) continue;
                    var row = IndexOfItem(info.Item);
                    if (row >= 0) list.Add(new DataGridViewCell(this, row, col));
                }
                // Nothing selected: fall back to the current cell.
                if (list.Count == 0)
                {
                    var cur = CurrentCell;
                    if (cur != null) list.Add(cur);
                }
                return new DataGridViewSelectedCellCollection(list);
            }
        }

        public DataGridViewSelectedRowCollection SelectedRows
        {
            get
            {
                var list = new List<DataGridViewRow>();
                // Under FullRow the selected items are used directly. Otherwise a row counts as
                // selected only when its number of selected cells is at least the number of
                // visible mapped columns: with 4 visible columns, a row with 3 selected cells is
                // left out and one with 4 is included.
                var items = Grid.SelectionUnit == DataGridSelectionUnit.FullRow
                    ? ((System.Collections.IEnumerable)Grid.SelectedItems).Cast<object>()
                    : Grid.SelectedCells.GroupBy(c => c.Item)
                          .Where(g => g.Count() >= _visualMap.Count(m => m.Key.Visibility == Visibility.Visible)).Select(g => g.Key);
                // Items that IndexOfItem cannot place, such as the placeholder while it is hidden,
                // are dropped.
                foreach (var item in items.Reverse())
                {
                    int row = IndexOfItem(item);
                    if (row >= 0) list.Add(Rows[row]);
                }
                return new DataGridViewSelectedRowCollection(list);
            }
        }

        // Virtualized display cannot report a scrolling offset; keep callers friendly.
        public int FirstDisplayedScrollingRowIndex
        {
            // The getter always reports 0. Setting scrolls the row into view, and an out-of-range
            // index is ignored because ItemAt returns null.
            get => 0;
            set { var item = ItemAt(value); if (item != null) Grid.ScrollIntoView(item); }
        }

        internal bool IsCellSelected(int row, DataGridViewColumn col)
        {
            var item = ItemAt(row);
            // Compares the exact WPF item and column by reference, so a cell only counts as
            // selected while its column has a WPF column.
            return item != null && Grid.SelectedCells.Any(c => ReferenceEquals(c.Item, item) && ReferenceEquals(c.Column, col.Visual));
        }

        internal void SelectCell(int row, DataGridViewColumn col, bool selected)
        {
            var item = ItemAt(row);
            if (item == null || col.Visual == null) return;               // placeholder row
            var info = new DataGridCellInfo(item, col.Visual);
            if (selected)
            {
                // The Contains check keeps the same cell from being added twice. A null item or
                // missing WPF column makes the whole call a no-op.
                if (!Grid.SelectedCells.Contains(info)) Grid.SelectedCells.Add(info);
            }
            else Grid.SelectedCells.Remove(info);
        }

        internal bool IsRowSelected(int row)
        {
            var item = ItemAt(row);
            // A row counts as selected if WPF lists it as a selected item or if any single cell in
            // it is selected, a looser rule than the one SelectedRows uses.
            return item != null && (Grid.SelectedItems.Contains(item)
                || Grid.SelectedCells.Any(c => ReferenceEquals(c.Item, item)));
        }

        internal void SelectRow(int row, bool selected)
        {
            var item = ItemAt(row);
            if (item == null) return;
            // Under the Cell selection unit rows cannot be selected as items, so the call does
            // nothing.
            if (Grid.SelectionUnit == DataGridSelectionUnit.FullRow || Grid.SelectionUnit == DataGridSelectionUnit.CellOrRowHeader)
            {
                if (selected)
                {
                    if (!Grid.SelectedItems.Contains(item)) Grid.SelectedItems.Add(item);
                }
                else Grid.SelectedItems.Remove(item);
            }
        }

        /// <summary>
        /// Returns only real data rows, with null for the placeholder. ItemAt below also maps the
        /// new-row index to WPF's NewItemPlaceholder.
        /// </summary>
        internal object GetRowItem(int rowIndex) => rowIndex < 0 || rowIndex >= _view.Count ? null : _view[rowIndex];
        private object ItemAt(int rowIndex) => rowIndex >= 0 && rowIndex < _view.Count ? _view[rowIndex]
            : IsNewRowIndex(rowIndex) ? CollectionView.NewItemPlaceholder : null;
        /// <summary>
        /// Compares by the underlying DataRow, so any DataRowView that wraps the same row matches.
        /// The scan is linear in the number of rows in the view.
        /// </summary>
        private int IndexOfItem(object item)
        {
            if (item is System.Data.DataRowView rv)
            {
                for (int i = 0; i < _view.Count; i++)
                    if (ReferenceEquals(_view[i].Row, rv.Row)) return i;
                return -1;
            }
            // The placeholder maps to one past the last data row only while ShowsNewRow holds; any
            // other object gives -1.
            return item == CollectionView.NewItemPlaceholder && ShowsNewRow ? _view.Count : -1;
        }

        // ------------------------------------------------------------------
        // Model access (used by rows / cells / columns)
        // ------------------------------------------------------------------
        /// <summary>Data property name to read for this column, or null for unbound columns.</summary>
        private string BoundName(DataGridViewColumn col)
        {
            // In an unbound grid every column reads its own object-typed column in _internal,
            // named by Key and created on first use, so in that mode the name is never null.
            if (!IsBound)
            {
                EnsureInternalColumn(col);
                return col.Key;
            }
            // In a bound grid a column reads from the table only when its DataPropertyName exists
            // there; otherwise its values live in _unboundValues.
            var table = _view.Table;
            if (!string.IsNullOrEmpty(col.DataPropertyName) && table.Columns.Contains(col.DataPropertyName))
                return col.DataPropertyName;
            return null;
        }

        private void EnsureInternalColumn(DataGridViewColumn col)
        {
            // Adding a column to a table that already has rows gives those rows DBNull in it,
            // which GetCellValue turns back into null for unbound grids.
            if (!_internal.Columns.Contains(col.Key))
                _internal.Columns.Add(col.Key, typeof(object));
        }

        internal object GetCellValue(int rowIndex, DataGridViewColumn col)
        {
            // Valid indexes run up to RowCountInternal - 1. The new-row index returns null without
            // touching the view.
            if (rowIndex < 0 || rowIndex >= RowCountInternal)
                throw new ArgumentOutOfRangeException(nameof(rowIndex), "Index was out of range. Must be non-negative and less than the size of the collection.");
            if (IsNewRowIndex(rowIndex)) return null;

            var drv = _view[rowIndex];

            string name = BoundName(col);
            if (name != null)
            {
                var v = drv[name];
                // Bound values are returned as stored, DBNull included. Unbound values map DBNull,
                // which the internal table holds for missing values, to null.
                return IsBound ? v : (v is DBNull ? null : v);
            }
            if (!_unboundValues.TryGetValue(drv.Row, out var dict)) return null;
            return dict.TryGetValue(col.Key, out var v2) ? v2 : null;
        }

        internal void SetCellValue(int rowIndex, DataGridViewColumn col, object value)
        {
            // Writing into the new-row placeholder first creates a real row and looks up its index
            // in the view, so the write below then lands on it.
            if (IsNewRowIndex(rowIndex))
            {
                if (IsBound)
                {
                    // AddNew followed by EndEdit commits an empty row to the bound table first.
                    // The row's index is looked up rather than assumed to be last, because a
                    // sorted view can place it anywhere.
                    var added = _view.AddNew();
                    added.EndEdit();
                    rowIndex = IndexOfRow(added.Row);
                }
                else
                    rowIndex = AddRow(Array.Empty<object>());        // materialize from the new-row placeholder
            }
            var drv = _view[rowIndex];

            string name = BoundName(col);
            if (name != null)
            {
                // Null is stored as DBNull, since DataRow columns cannot hold null.
                drv.Row[name] = value ?? DBNull.Value;
            }
            else
            {
                // The dictionary raises no change notification of its own, so templated cells only
                // see the new value through the StyleVersion bump.
                var dict = _unboundValues.GetOrCreateValue(drv.Row);
                dict[col.Key] = value;
                StyleVersion++;   // unbound cell template binds on this
            }
            // Raised on both paths, with the row index as it stands after any new-row
            // materialization.
            CellValueChanged?.Invoke(this, new DataGridViewCellEventArgs(col.Index, rowIndex));
        }

        /// <summary>Formatted display value; when <paramref name="edited"/> and this cell is the
        /// one currently being edited, returns the in-progress text instead.</summary>
        internal object GetFormattedValue(int rowIndex, DataGridViewColumn col, bool edited)
        {
            // The in-progress text is returned only for the exact row and column being edited, and
            // only when the editor is a TextBox.
            if (edited && _editingCell != null && _editingTextBox != null &&
                _editingCell.RowIndex == rowIndex && ReferenceEquals(_editingCell.OwningColumn, col))
                return _editingTextBox.Text;

            object v = GetCellValue(rowIndex, col);

            // The order matters. Check boxes always yield a bool, so null and DBNull become false
            // before the empty-value rule could turn them into "", and buttons that use column
            // text ignore the stored value.
            if (col is DataGridViewCheckBoxColumn)
                return ToBool(v);
            if (col is DataGridViewButtonColumn bc && bc.UseColumnTextForButtonValue)
                return bc.Text;
            if (v == null || v is DBNull)
                return "";
            // Format applies only to IFormattable values. For example, 1234.5 with Format "N2"
            // gives "1,234.50" under an en-US culture, while a string value ignores Format.
            if (!string.IsNullOrEmpty(col.DefaultCellStyle.Format) && v is IFormattable f)
                return f.ToString(col.DefaultCellStyle.Format, CultureInfo.CurrentCulture);
            return Convert.ToString(v, CultureInfo.CurrentCulture);
        }

        internal DataGridViewCellStyle GetRowStyle(int rowIndex)
        {
            // Out-of-range rows, the placeholder included, get a detached style that is not
            // stored, so changes to it never reach the display.
            if (rowIndex < 0 || rowIndex >= _view.Count) return new DataGridViewCellStyle();
            var key = _view[rowIndex].Row;
            if (!_rowStyles.TryGetValue(key, out var style))
            {
                style = new DataGridViewCellStyle();
                // Hooking Changed at creation means any later edit of this style bumps
                // StyleVersion and redraws the cells.
                style.Changed += () => StyleVersion++;
                _rowStyles.Add(key, style);
            }
            return style;
        }

        internal DataGridViewCellStyle GetCellStyle(int rowIndex, DataGridViewColumn col)
        {
            // Created lazily per row and column Key. As with row styles, an out-of-range index
            // gets a detached style.
            if (rowIndex < 0 || rowIndex >= _view.Count) return new DataGridViewCellStyle();
            var dict = _cellStyles.GetOrCreateValue(_view[rowIndex].Row);
            if (!dict.TryGetValue(col.Key, out var style))
            {
                style = new DataGridViewCellStyle();
                style.Changed += () => StyleVersion++;
                dict[col.Key] = style;
            }
            return style;
        }

        internal int AddRow(object[] values)
        {
            // Values are matched to columns by position. The returned index is the row's position
            // in the view, which can differ from its table position when the view is sorted.
            if (IsBound)
                throw new InvalidOperationException("Rows cannot be programmatically added to the DataGridView's rows collection when the control is data-bound.");

            var drv = NewInternalRow(values);
            _internal.Rows.Add(drv);
            return IndexOfRow(drv);
        }

        internal void InsertRow(int index, object[] values)
        {
            if (IsBound)
                throw new InvalidOperationException("Rows cannot be programmatically added to the DataGridView's rows collection when the control is data-bound.");
            var drv = NewInternalRow(values);
            // An index past the end is clamped so the row is appended. The index is a table
            // position, not a view position.
            _internal.Rows.InsertAt(drv, Math.Min(index, _internal.Rows.Count));
        }

        private DataRow NewInternalRow(object[] values)
        {
            // Every model column gets its internal column before the row is built, so positions in
            // values line up with Columns. For example, values {"a", null} with three columns set
            // the first to "a" and the second to DBNull, and leave the third at DBNull.
            foreach (var c in Columns) EnsureInternalColumn(c);
            var row = _internal.NewRow();
            for (int i = 0; i < values.Length && i < Columns.Count; i++)
                row[Columns[i].Key] = values[i] ?? DBNull.Value;
            return row;
        }

        private int IndexOfRow(DataRow row)
        {
            // Gives -1 when the row is not visible through the view, for example when a RowFilter
            // excludes it.
            for (int i = 0; i < _view.Count; i++)
                if (ReferenceEquals(_view[i].Row, row)) return i;
            return -1;
        }

        internal void RemoveRow(int index)
        {
            // The placeholder has no DataRow to delete, so removing it is refused before any edit
            // is committed.
            if (IsNewRowIndex(index))
                throw new InvalidOperationException("Uncommitted new row cannot be deleted.");
            CommitPendingEdit();
            var row = _view[index].Row;
            if (IsBound)
            {
                // Bound rows are deleted through the DataRowView so the source table records the
                // deletion. Unbound rows are simply removed from _internal.
                _view[index].Delete();
                return;
            }
            _internal.Rows.Remove(row);
        }

        internal void ClearRows()
        {
            CommitPendingEdit();
            if (IsBound)
            {
                // Deletes from the back because each Delete drops the row from the view and shifts
                // the indexes after it; walking forward would skip rows.
                for (int i = _view.Count - 1; i >= 0; i--)
                    _view[i].Delete();
            }
            else
            {
                _internal.Rows.Clear();
            }
        }

        // ------------------------------------------------------------------
        // Column mapping
        // ------------------------------------------------------------------
        private readonly Dictionary<DataGridColumn, DataGridViewColumn> _visualMap = new();

        /// <summary>
        /// Any change to the column set rebuilds every WPF column and the whole map from scratch
        /// rather than patching them.
        /// </summary>
        internal void OnColumnsChanged() => RebuildVisualColumns();

        internal void OnColumnChanged(DataGridViewColumn col)
        {
            // Property changes to a single column are applied in place. Columns without a WPF
            // column pick them up when RebuildVisualColumns runs.
            if (col.Visual == null) return;
            ApplyColumnProperties(col, col.Visual);
        }

        private void RebuildVisualColumns()
        {
            // Both the WPF columns and the map are cleared, so no stale entry can resolve a
            // removed column. Each visual is registered before ApplyColumnProperties runs on it.
            Grid.Columns.Clear();
            _visualMap.Clear();
            foreach (var col in Columns)
            {
                var visual = CreateVisualColumn(col);
                col.Visual = visual;
                _visualMap[visual] = col;
                Grid.Columns.Add(visual);
                ApplyColumnProperties(col, visual);
            }
            // Honour explicit DisplayIndex after all columns are in place.
            foreach (var col in Columns.Where(c => c.DisplayIndex != c.Index))
            {
                // Runs as a second pass because a DisplayIndex can only point at columns that have
                // already been added. The value is clamped to the last position, and a value WPF
                // rejects is ignored, leaving the column where it is.
                try { col.Visual.DisplayIndex = Math.Min(col.DisplayIndex, Grid.Columns.Count - 1); }
                catch { }
            }
        }

        private void ApplyColumnProperties(DataGridViewColumn col, DataGridColumn visual)
        {
            visual.Header = col.HeaderText;
            visual.Visibility = col.Visible ? Visibility.Visible : Visibility.Collapsed;
            // Button columns are always read-only, so clicking them never enters edit mode.
            visual.IsReadOnly = col.ReadOnly || col is DataGridViewButtonColumn;
            // MinWidth is the smaller of MinimumWidth and any explicit width, so a width below the
            // minimum is still honoured: MinimumWidth 40 with width 30 gives MinWidth 30. A NaN
            // RawWidth means there is no explicit width.
            visual.MinWidth = Math.Min(col.MinimumWidth, double.IsNaN(col.RawWidth) ? col.MinimumWidth : col.RawWidth);

            // Width precedence runs as follows. Fill mode, except for buttons, uses star widths
            // from FillWeight: weights 100 and 50 give 1* and 0.5*, so the first column gets twice
            // the space. Then comes an explicit width, then 64 for buttons, else Auto. FillWeight
            // values below 1 are raised to 1.
            if (_autoSize == DataGridViewAutoSizeColumnsMode.Fill && col is not DataGridViewButtonColumn)
                visual.Width = new DataGridLength(Math.Max(col.FillWeight, 1f) / 100.0, DataGridLengthUnitType.Star);
            else if (!double.IsNaN(col.RawWidth))
                visual.Width = new DataGridLength(col.RawWidth);
            else if (col is DataGridViewButtonColumn)
                visual.Width = new DataGridLength(64);
            else
                visual.Width = DataGridLength.Auto;

            // Applied after the width is set: a star column gets its header width as MinWidth, and
            // an absolute width narrower than the header text is widened.
            FitHeader(col, visual);

            // Numeric / date columns are right-aligned, matching WinForms.
            if (visual is DataGridBoundColumn bc && bc.ElementStyle == null && IsRightAligned(col))
            {
                var estyle = new WpfStyle(typeof(TextBlock));
                estyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                estyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
                estyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0)));
                bc.ElementStyle = estyle;
            }
        }

        private void FitHeader(DataGridViewColumn col, DataGridColumn visual)
        {
            // Auto widths are left alone, since WPF sizes Auto columns to their header as well as
            // their cells.
            double headerWidth = HeaderWidth(col.HeaderText);
            if (visual.Width.IsStar)
                visual.MinWidth = Math.Max(visual.MinWidth, headerWidth);
            else if (visual.Width.IsAbsolute && visual.Width.Value < headerWidth)
                visual.Width = new DataGridLength(headerWidth);
        }

        private double HeaderWidth(string text)
        {
            // Measures the header with the font found in the ColumnHeaderStyle chain, falling back
            // to the grid's font, then adds horizontal padding and border and rounds up. Text 62.3
            // wide with padding 4+4 and border 0+1 gives 72. With no header style or no text the
            // result is 0, which makes FitHeader a no-op.
            var style = Grid.ColumnHeaderStyle;
            if (style == null || string.IsNullOrEmpty(text)) return 0;
            Thickness pad = Lookup(System.Windows.Controls.Control.PaddingProperty, new Thickness(), style);
            Thickness bb = Lookup(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(), style);
            var ft = new FormattedText(text,
                CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(Lookup<FontFamily>(System.Windows.Controls.Control.FontFamilyProperty, Grid.FontFamily, style),
                    FontStyles.Normal, Lookup<FontWeight>(System.Windows.Controls.Control.FontWeightProperty, Grid.FontWeight, style), FontStretches.Normal),
                Lookup<double>(System.Windows.Controls.Control.FontSizeProperty, Grid.FontSize, style), System.Windows.Media.Brushes.Black,
                VisualTreeHelper.GetDpi(Grid).PixelsPerDip);
            return Math.Ceiling(ft.WidthIncludingTrailingWhitespace + pad.Left + pad.Right + bb.Left + bb.Right);
        }

        private static T Lookup<T>(DependencyProperty dp, T fallback, WpfStyle style)
        {
            // Walks the style and its BasedOn chain, and the first Setter for the property whose
            // value has type T wins, so a derived style overrides its base. Setters whose value is
            // a resource reference or another type fall through to the fallback.
            for (var s = style; s != null; s = s.BasedOn)
                foreach (var st in s.Setters.OfType<Setter>())
                    if (ReferenceEquals(st.Property, dp) && st.Value is T v)
                        return v;
            return fallback;
        }

        private bool IsRightAligned(DataGridViewColumn col)
        {
            var a = col.DefaultCellStyle.Alignment;
            // An explicit right alignment wins. Otherwise only the listed numeric types count, so
            // any other ValueType, null included, stays left-aligned, and an explicit left
            // alignment does not stop a numeric column from being right-aligned.
            if (a is DataGridViewContentAlignment.MiddleRight or DataGridViewContentAlignment.TopRight or DataGridViewContentAlignment.BottomRight)
                return true;
            Type t = col.ValueType;
            return t == typeof(double) || t == typeof(decimal) || t == typeof(float) || t == typeof(int)
                || t == typeof(long) || t == typeof(short);
        }

        /// <summary>WPF binding-path syntax: `^` escapes `^ [ ] , ( )` inside a bracket segment,
        /// so column names like `Cost[Peak]` bind correctly.</summary>
        private static string EscapePath(string name)
        {
            // For example, Cost[Peak] becomes [Cost^[Peak^]]. A name with no special characters is
            // just bracketed, so it binds as an indexer on the DataRowView.
            var sb = new System.Text.StringBuilder();
            foreach (char ch in name)
            {
                if (ch is '^' or ']' or '[' or ',' or '(' or ')') sb.Append('^');
                sb.Append(ch);
            }
            return "[" + sb + "]";
        }

        private DataGridColumn CreateVisualColumn(DataGridViewColumn col)
        {
            // The column kind decides the WPF column, checked in this order: button, check box,
            // image, combo box (only with a table column), bound text, then templated text.
            // BoundName is called first, and in an unbound grid that call also creates the
            // internal column.
            string valuePath = BoundName(col);
            string format = col.DefaultCellStyle.Format;

            if (col is DataGridViewButtonColumn bc)
            {
                var btnFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
                // Destructive-action buttons get the danger style; everything else the plain one.
                btnFactory.SetResourceReference(StyleProperty,
                    IsDangerButton(bc) ? "GridDangerButtonStyle" : "GridButtonStyle");
                btnFactory.SetValue(FocusableProperty, false);
                // Fixed column text is set as constant content. Otherwise the content goes through
                // ValueBinding, so it follows the model and StyleVersion.
                if (bc.UseColumnTextForButtonValue)
                    btnFactory.SetValue(ContentControl.ContentProperty, bc.Text);
                else
                    btnFactory.SetBinding(ContentControl.ContentProperty, ValueBinding(col, valuePath, null));
                return new DataGridTemplateColumn
                {
                    CanUserSort = false,
                    CellTemplate = new DataTemplate { VisualTree = btnFactory }
                };
            }

            if (col is DataGridViewCheckBoxColumn)
            {
                // With a value binding a plain CheckBox column gives clean two-way binding
                // and native editing; otherwise a read-only check box shows the model value.
                if (valuePath != null)
                    return new DataGridCheckBoxColumn
                    {
                        Binding = new Binding(EscapePath(valuePath))
                        {
                            Converter = BoolConverter.Instance,
                            Mode = BindingMode.TwoWay,
                            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                        }
                    };
                // This branch is reached only without a table column. The check box is disabled so
                // clicks cannot change a state that no binding would store; it only mirrors the
                // model through the converter.
                var cbFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.CheckBox));
                cbFactory.SetValue(IsEnabledProperty, false);
                cbFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                cbFactory.SetBinding(ToggleButton.IsCheckedProperty, ValueBinding(col, null, null, BoolConverter.Instance));
                return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = cbFactory } };
            }

            if (col is DataGridViewImageColumn)
            {
                // Images are 40 units high and scaled uniformly. The converter accepts an
                // ImageSource, an existing file path, or encoded bytes.
                var imgFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
                imgFactory.SetValue(System.Windows.Controls.Image.StretchProperty, System.Windows.Media.Stretch.Uniform);
                imgFactory.SetValue(FrameworkElement.HeightProperty, 40d);
                imgFactory.SetBinding(System.Windows.Controls.Image.SourceProperty, ValueBinding(col, valuePath, null, ImageValueConverter.Instance));
                return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = imgFactory } };
            }

            // Items come from the column's DataSource, a DataTable through its DefaultView, or
            // else from Items; a DataSource that is not enumerable gives no items. A combo column
            // without a table column falls through to the templated text column at the end.
            if (col is DataGridViewComboBoxColumn cc && valuePath != null)
            {
                return new DataGridComboBoxColumn
                {
                    ItemsSource = (cc.DataSource is DataTable dt ? (object)dt.DefaultView : cc.DataSource ?? cc.Items) as System.Collections.IEnumerable,
                    DisplayMemberPath = cc.DisplayMember,
                    SelectedValuePath = cc.ValueMember,
                    SelectedValueBinding = new Binding(EscapePath(valuePath))
                    {
                        Mode = BindingMode.TwoWay
                    }
                };
            }

            if (valuePath != null)
            {
                // Edits are written to the row when the editor loses focus. ValidatesOnExceptions
                // turns a conversion error raised by the DataRow, such as letters in an int
                // column, into a validation error on the cell.
                var b = new Binding(EscapePath(valuePath))
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                    ValidatesOnExceptions = true
                };
                // Format is wrapped into a composite StringFormat: "N2" becomes {0:N2}.
                if (!string.IsNullOrEmpty(format)) b.StringFormat = "{0:" + format + "}";
                return new DataGridTextColumn { Binding = b };
            }

            // Completely unbound column: mirror value from the internal table via the converter.
            var tbFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            tbFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 6, 0));
            tbFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            // The template has no editing element, so these cells are display only; their values
            // change only through the model API.
            tbFactory.SetBinding(TextBlock.TextProperty, ValueBinding(col, null, format));
            return new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = tbFactory } };
        }

        /// <summary>Destructive-action button: an explicit "Danger" appearance, or otherwise a text
        /// of X or one containing DEL / REMOVE.</summary>
        private static bool IsDangerButton(DataGridViewButtonColumn b)
        {
            // A non-empty Appearance decides on its own, so any value other than Danger gives the
            // plain style even for a text of X. Otherwise the text is trimmed and upper-cased: " x
            // " and "Delete" are danger, "Add" is not.
            if (!string.IsNullOrEmpty(b.Appearance)) return b.Appearance == "Danger";
            string t = (b.Text ?? "").Trim().ToUpperInvariant();
            return t == "X" || t.Contains("DEL") || t.Contains("REMOVE");
        }

        /// <summary>
        /// Binds the visual column to the central model rather than to the DataTable column path, so
        /// the DataGridView API and WPF rendering always read the same value.
        /// StyleVersion is part of every cell binding; Refresh and explicit cell style changes use it
        /// to reevaluate styles without rebuilding the Grid.
        /// </summary>
        private BindingBase ValueBinding(DataGridViewColumn col, string name, string format, IValueConverter extra = null)
        {
            // The first child binding passes the row item. The StyleVersion child contributes no
            // value but re-triggers conversion when bumped. The optional path binding re-triggers
            // when the table value changes, because the converter reads values through
            // ValueForItem rather than from its inputs.
            var b = new MultiBinding
            {
                Converter = new CellValueConverter(this, col, format, extra),
                Mode = BindingMode.OneWay
            };
            b.Bindings.Add(new Binding());
            b.Bindings.Add(new Binding(nameof(StyleVersion)) { Source = this });
            if (name != null) b.Bindings.Add(new Binding(EscapePath(name)));          // data-version dependency
            return b;
        }

        /// <summary>
        /// Asks the grid for a cell's value, so rendering uses the same lookup as the model API.
        /// Each instance serves one column and one format.
        /// </summary>
        private sealed class CellValueConverter : IMultiValueConverter
        {
            private readonly DataGridView _grid;
            private readonly DataGridViewColumn _col;
            private readonly string _format;
            private readonly IValueConverter _extra;

            public CellValueConverter(DataGridView grid, DataGridViewColumn col, string format, IValueConverter extra)
            {
                _grid = grid; _col = col; _format = format; _extra = extra;
            }

            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                // values[0] is the row item; the other values only trigger re-evaluation.
                object v = _grid.ValueForItem(values[0], _col);
                // An extra converter receives the raw value and skips formatting, so check box and
                // image columns get their own conversion instead of an empty string.
                if (_extra != null) return _extra.Convert(v, targetType, parameter, culture);
                // Null becomes "" only for string targets such as TextBlock.Text; other targets,
                // such as button Content, get null.
                if (v == null) return targetType == typeof(string) ? "" : null;
                if (!string.IsNullOrEmpty(_format) && v is IFormattable f)
                    return f.ToString(_format, culture);
                return targetType == typeof(string) ? System.Convert.ToString(v, culture) : v;
            }

            /// <summary>
            /// One-way only. Editable columns bind straight to the table path instead.
            /// </summary>
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
                => throw new NotSupportedException();
        }

        /// <summary>
        /// Used by both kinds of check box column. ConvertBack returns true only for a boxed true,
        /// so a null (indeterminate) check state writes false.
        /// </summary>
        internal sealed class BoolConverter : IValueConverter
        {
            public static readonly BoolConverter Instance = new();
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => ToBool(value);
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is true;
        }

        internal sealed class ImageValueConverter : IValueConverter
        {
            public static readonly ImageValueConverter Instance = new();
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                try
                {
                    if (value is ImageSource img) return img;
                    // GetFullPath resolves relative paths against the current directory. OnLoad
                    // reads the whole file during EndInit so it is not held open, and Freeze makes
                    // the bitmap usable from any thread. Path images are decoded 80 pixels high.
                    if (value is string path && File.Exists(path))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(Path.GetFullPath(path));
                        bmp.DecodePixelHeight = 80;
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                    // Byte arrays are decoded at full size; an empty array falls through to null.
                    if (value is byte[] bytes && bytes.Length > 0)
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = new MemoryStream(bytes);
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }
                }
                catch { }
                // Any other type, a missing file or a decoding failure yields null, so a bad image
                // shows as an empty cell.
                return null;
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        internal object ValueForItem(object item, DataGridViewColumn col)
        {
            // The same lookup as GetCellValue, but by item instead of index and with DBNull always
            // mapped to null. Items that are not DataRowViews, such as the placeholder, give null.
            if (!(item is System.Data.DataRowView drv)) return null;
            string name = BoundName(col);
            if (name != null)
            {
                var v = drv[name];
                return v is DBNull ? null : v;
            }
            if (!_unboundValues.TryGetValue(drv.Row, out var dict)) return null;
            return dict.TryGetValue(col.Key, out var v2) ? v2 : null;
        }

        internal DataGridViewCellStyle StyleForCell(object item, DataGridColumn visual)
        {
            if (!(item is System.Data.DataRowView drv)) return null;
            // One style is picked by precedence. First a per-cell style that sets a back colour, a
            // fore colour or Bold; then any row style, even an empty one; then the column's
            // DefaultCellStyle when it sets a colour. A null result means theme defaults, and a
            // row style with only Bold still takes precedence over a column default BackColor.
            if (visual != null && _visualMap.TryGetValue(visual, out var col)
                && _cellStyles.TryGetValue(drv.Row, out var dict)
                && dict.TryGetValue(col.Key, out var cs)
                && (!cs.BackColor.IsEmpty || !cs.ForeColor.IsEmpty || cs.Bold))
                return cs;
            if (_rowStyles.TryGetValue(drv.Row, out var rs)) return rs;
            if (visual != null && _visualMap.TryGetValue(visual, out var c2)
                && (!c2.DefaultCellStyle.BackColor.IsEmpty || !c2.DefaultCellStyle.ForeColor.IsEmpty))
                return c2.DefaultCellStyle;
            return null;
        }

        // ------------------------------------------------------------------
        // Interaction - synthesize WinForms-style events from WPF mouse input
        // ------------------------------------------------------------------
        /// <summary>Test hook: simulate a mouse click at (columnIndex,rowIndex) so applications
        /// that dispatch from CellClick/DoubleClick can be exercised without a real Win32 cursor.
        /// Fires DoubleClick + CellDoubleClick additionally when <paramref name="doubleClick"/>.</summary>
        internal void SimulateCellClick(int columnIndex, int rowIndex, bool doubleClick = false)
        {
            // Mirror real WPF navigation so CurrentCell reflects the click target.
            if (rowIndex >= 0 && columnIndex >= 0 && columnIndex < Columns.Count)
                try { CurrentCell = Rows[rowIndex].Cells[columnIndex]; } catch { }
            // Unlike real input, these events fire synchronously. Negative rows skip the
            // CurrentCell update, and a failing assignment is swallowed so the events still fire.
            Click?.Invoke(this, EventArgs.Empty);
            CellClick?.Invoke(this, new DataGridViewCellEventArgs(columnIndex, rowIndex));
            if (rowIndex >= 0)
                CellContentClick?.Invoke(this, new DataGridViewCellEventArgs(columnIndex, rowIndex));
            if (doubleClick)
            {
                DoubleClick?.Invoke(this, EventArgs.Empty);
                CellDoubleClick?.Invoke(this, new DataGridViewCellEventArgs(columnIndex, rowIndex));
                if (rowIndex >= 0)
                    CellContentDoubleClick?.Invoke(this, new DataGridViewCellEventArgs(columnIndex, rowIndex));
            }
        }

        /// <summary>Test hook: simulate an in-place edit commit. Sets the cell value (firing
        /// CellValueChanged) and then raises CellEndEdit, mirroring real edit-commit order.</summary>
        internal void SimulateCellEdit(int columnIndex, int rowIndex, object value)
        {
            // Moving the current cell is best effort; the value write and CellEndEdit happen even
            // when the move fails.
            try { CurrentCell = Rows[rowIndex].Cells[columnIndex]; } catch { }
            Rows[rowIndex].Cells[columnIndex].Value = value;
            CellEndEdit?.Invoke(this, new DataGridViewCellEventArgs(columnIndex, rowIndex));
        }

        /// <returns>row: -1 for a column header hit, -2 when nothing was hit; col: hit column, null
        /// when the point is outside any column; plus the visual element of the hit for button-column lookups.</returns>
        private (int row, DataGridViewColumn col, bool header, DependencyObject visual) HitTest(DependencyObject source)
        {
            // Walks up from the clicked element, using the visual tree for visuals and the logical
            // tree for content elements such as Run, and stops at the grid. The nearest mapped
            // header or cell wins: a header gives row -1, and a cell gives its view index, which
            // is -1 if its item has left the view.
            for (var d = source; d != null && d != Grid; d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is DataGridColumnHeader h && h.Column != null && _visualMap.TryGetValue(h.Column, out var hc))
                    return (-1, hc, true, d);
                if (d is DataGridCell cell && cell.Column != null && _visualMap.TryGetValue(cell.Column, out var cc))
                    return (IndexOfItem(cell.DataContext), cc, false, d);
            }
            return (-2, null, false, null);
        }

        private static bool IsInsideButton(DependencyObject d, DependencyObject stop)
        {
            // True only when a ButtonBase lies between the element and stop, so clicks on the cell
            // area around a button do not count as button clicks.
            for (; d != null && d != stop; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d is ButtonBase) return true;
            return false;
        }

        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var hit = HitTest(e.OriginalSource as DependencyObject);

            // Button columns: a single click on the button also selects its cell.
            if (hit.col is DataGridViewButtonColumn && hit.row >= 0
                && IsInsideButton(e.OriginalSource as DependencyObject, hit.visual)
                && ItemAt(hit.row) is { } btnItem && hit.col.Visual != null)
            {
                // Any open edit is committed before the current cell moves, so no editor is left
                // open on another cell.
                CommitPendingEdit();
                Grid.CurrentCell = new DataGridCellInfo(btnItem, hit.col.Visual);
                Grid.UnselectAllCells();
                if (Grid.SelectionUnit == DataGridSelectionUnit.FullRow)
                    Grid.SelectedItem = btnItem;
                else
                    Grid.SelectedCells.Add(Grid.CurrentCell);
            }
        }

        private void Grid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Click is posted at Input priority, so its handlers run after WPF has finished
            // processing the press and release, selection changes included. It fires for every
            // release, even outside cells.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                Click?.Invoke(this, EventArgs.Empty);
            }));

            var hit = HitTest(e.OriginalSource as DependencyObject);
            // Nothing more fires when no mapped column was hit. A header hit raises CellClick with
            // row -1 but no CellContentClick.
            if (hit.col == null || hit.row == -2) return;
            // Indexes are captured before posting, so the deferred handler reports the cell under
            // the mouse at release time.
            int colIndex = hit.col.Index;
            int rowIndex = hit.row;
            // Posted after Click at the same priority, so Click handlers run before CellClick
            // handlers.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                var args = new DataGridViewCellEventArgs(colIndex, rowIndex);
                CellClick?.Invoke(this, args);
                if (rowIndex >= 0)
                    CellContentClick?.Invoke(this, new DataGridViewCellEventArgs(colIndex, rowIndex));
            }));
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // WPF raises MouseDoubleClick on the second press, and these events fire
            // synchronously, unlike the click events. DoubleClick fires for any double press in
            // the grid; the cell events fire only for a mapped column.
            DoubleClick?.Invoke(this, EventArgs.Empty);
            var hit = HitTest(e.OriginalSource as DependencyObject);
            if (hit.col == null || hit.row == -2) return;
            var args = new DataGridViewCellEventArgs(hit.col.Index, hit.row);
            CellDoubleClick?.Invoke(this, args);
            if (hit.row >= 0)
                CellContentDoubleClick?.Invoke(this, args);
        }

        private void Grid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Columns missing from _visualMap are ignored. Otherwise the edited cell is recorded
            // so IsCurrentCellInEditMode and GetFormattedValue can see it.
            if (!_visualMap.TryGetValue(e.Column, out var col)) return;
            int row = IndexOfItem(e.Row.Item);
            _editingCell = row >= 0 ? new DataGridViewCell(this, row, col) : null;
            _editingTextBox = e.EditingElement as System.Windows.Controls.TextBox;
            // Selecting all the text means typing replaces the old value.
            if (_editingTextBox != null) _editingTextBox.SelectAll();
            // Raised for every edit of a mapped column, with whatever editing element WPF created.
            EditingControlShowing?.Invoke(this, new DataGridViewEditingControlShowingEventArgs(e.EditingElement));
        }

        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (!_visualMap.TryGetValue(e.Column, out var col)) return;
            var item = e.Row.Item;
            bool commit = e.EditAction == DataGridEditAction.Commit;
            // Edit state is cleared at once, but the event work is posted at Background priority
            // so the cell's own commit finishes before the row is committed and handlers run.
            _editingTextBox = null;
            _editingCell = null;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (commit)
                {
                    // Commit the whole row once the cell edit has ended.
                    try { Grid.CommitEdit(DataGridEditingUnit.Row, true); } catch { }
                }

                int row = IndexOfItem(item);
                // If the item is still the placeholder, no row was created and nothing fires.
                if (row < 0 && item == CollectionView.NewItemPlaceholder) return;
                if (row < 0) row = IndexOfItem(item is System.Data.DataRowView ? item : null);
                if (row < 0) return;
                // CellValueChanged fires only for committed edits, always before CellEndEdit; a
                // cancelled edit raises only CellEndEdit.
                if (commit) CellValueChanged?.Invoke(this, new DataGridViewCellEventArgs(col.Index, row));
                CellEndEdit?.Invoke(this, new DataGridViewCellEventArgs(col.Index, row));
            }));
        }

        private void CommitPendingEdit()
        {
            try
            {
                // Commits the cell and then its row, but only while an edit is open, so callers
                // may call this freely. Exceptions from WPF are swallowed.
                if (_editingCell != null)
                {
                    Grid.CommitEdit(DataGridEditingUnit.Cell, true);
                    Grid.CommitEdit(DataGridEditingUnit.Row, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Strings count as true only for "1", "true" or "yes", ignoring case, so "0", "no" and ""
        /// are false. Other convertible values are true when non-zero: 2 and 0.5 are true, 0 is
        /// false.
        /// </summary>
        internal static bool ToBool(object v) => v switch
        {
            null => false,
            DBNull => false,
            bool b => b,
            string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase),
            IConvertible c => c.ToDouble(CultureInfo.InvariantCulture) != 0,
            _ => false
        };
    }
}
