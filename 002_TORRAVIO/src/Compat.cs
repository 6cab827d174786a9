/*
 * Declares enums, two delegates and a padding struct under WinForms-style names, split across
 * three namespaces. None of them has any behaviour of its own.
 */
using System.Windows;

namespace TORRAVIO
{
    /// <summary>
    /// The WinForms-shaped names the forms are written against.
    /// </summary>
    public enum DialogResult { None, OK, Cancel, Abort, Retry, Ignore, Yes, No }
    public enum MessageBoxButtons { OK, OKCancel, AbortRetryIgnore, YesNoCancel, YesNo, RetryCancel }
    /// <summary>
    /// Several names share one value: Error, Hand and Stop are all 16, so Hand == Error is true and
    /// a switch can match only one of them.
    /// </summary>
    public enum MessageBoxIcon { None = 0, Error = 16, Hand = 16, Stop = 16, Question = 32, Exclamation = 48, Warning = 48, Information = 64, Asterisk = 64 }
    /// <summary>
    /// The values step by 256 (0, 256, 512), so they occupy bits apart from the icon values above.
    /// </summary>
    public enum MessageBoxDefaultButton { Button1 = 0, Button2 = 256, Button3 = 512 }
    public enum TableState { Available, Reserved, Running, BillRequested }

    public delegate void KeyPressEventHandler(object? sender, KeyPressEventArgs e);
}

namespace TORRAVIO.Controls
{
    public enum ComboBoxStyle { Simple, DropDown, DropDownList }
    public enum DataGridViewAutoSizeColumnMode { NotSet, None, AllCellsExceptHeader, AllCells, DisplayedCellsExceptHeader, DisplayedCells, ColumnHeader, Fill }
    public enum DataGridViewAutoSizeColumnsMode { None, Fill, AllCells, DisplayedCells, ColumnHeader }
    public delegate void DataGridViewCellEventHandler(object? sender, DataGridViewCellEventArgs e);
    /// <summary>
    /// Each value except NotSet is one bit, with a gap between each row of three, so positions can
    /// be combined with |. There is no [Flags], so a combination prints as a number.
    /// </summary>
    public enum DataGridViewContentAlignment { NotSet = 0, TopLeft = 1, TopCenter = 2, TopRight = 4, MiddleLeft = 16, MiddleCenter = 32, MiddleRight = 64, BottomLeft = 256, BottomCenter = 512, BottomRight = 1024 }
    public enum DataGridViewSelectionMode { CellSelect, FullRowSelect, FullColumnSelect, RowHeaderSelect, ColumnHeaderSelect }
    public enum TouchKeyboardLayout { Full, Numeric }
}

namespace System.Windows.Forms
{
    public enum FlatStyle { Flat, Popup, Standard, System }
    public enum DataGridViewColumnSortMode { NotSortable, Automatic, Programmatic }
    public enum DataGridViewElementStates { None = 0, Displayed = 1, Frozen = 2, ReadOnly = 4, Resizable = 8, ResizableSet = 16, Selected = 32, Visible = 64 }
    public enum DataGridViewImageCellLayout { NotSet, Normal, Stretch, Zoom }
    public enum DataGridViewTriState { NotSet, True, False }
    /// <summary>
    /// As a record struct it gets value equality and a positional constructor in Left, Top, Right,
    /// Bottom order. For example, new Padding(4, 0, 4, 0) pads only the sides.
    /// </summary>
    public readonly record struct Padding(int Left, int Top, int Right, int Bottom);
}
