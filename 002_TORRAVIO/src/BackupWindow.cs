/*
 * Two InvWindow dialogs: one moves or merges an open order between restaurant tables, the other
 * edits units of measure. Each builds a form on the left and a read-only grid inside a card on the
 * right, and Layout places them side by side. Reload rebuilds everything from a fresh query;
 * OnLoad calls it, and it runs again after every action that Run reports as successful.
 * MoveTablesWindow also has internal Choose, MoveNow and MergeNow methods, so code can fill it and
 * run it without clicks. UnitsWindow keeps the id of the unit being edited in _id, where 0 means a
 * new unit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>Move guests to another table, join two tables and their bills.</summary>
public sealed class MoveTablesWindow : InvWindow
{
    /// <summary>
    /// Id plus display name, bound to both combo boxes. Names in the TO list may end in " (in
    /// use)", so code that reads them has to allow for that suffix.
    /// </summary>
    private sealed record T(int Id, string Name);
    private readonly System.Windows.Controls.ComboBox _from, _to;
    private readonly System.Windows.Controls.DataGrid _list;

    public MoveTablesWindow() : base("MOVE / MERGE TABLE", "Move guests to another table, or make one bill of two tables", "", 1000, 620)
    {
        _from = new() { MinHeight = 40, DisplayMemberPath = "Name" };
        _to = new() { MinHeight = 40, DisplayMemberPath = "Name" };
        _list = InvWindow.Grid(readOnly: true);

        var left = new System.Windows.Controls.StackPanel();
        left.Children.Add(InvWindow.Label("FROM TABLE (with an open order)")); left.Children.Add(_from);
        left.Children.Add(InvWindow.Label("TO TABLE")); left.Children.Add(_to);
        left.Children.Add(new System.Windows.Controls.TextBlock
        {
            TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 10, 0, 0),
            Text = "Move: the guests change table - the target must be free. Merge: the order joins the other "
                   + "table's order - one bill for both."
        });
        left.Children.Add(InvWindow.Bar(
            InvWindow.Btn("_Move", () => Go(false), "PrimaryButton", 110),
            InvWindow.Btn("Mer_ge", () => Go(true), null, 110),
            InvWindow.Btn("_Close", Close, null, 110)));

        var dock = new System.Windows.Controls.DockPanel();
        var head = InvWindow.H2("Tables");
        System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        dock.Children.Add(head); dock.Children.Add(_list);
        Layout(left, InvWindow.Card(dock), 420);
    }

    protected override void OnLoad() => Reload();

    private void Reload()
    {
        var all = TableMoves.Tables();
        // Only occupied tables can be a source. Every table can be a target, and busy ones are
        // marked " (in use)" so the user can see the target is not free.
        _from.ItemsSource = all.Where(t => t.Occupied).Select(t => new T(t.Id, t.Name)).ToList();
        _to.ItemsSource = all.Select(t => new T(t.Id, t.Name + (t.Occupied ? " (in use)" : ""))).ToList();
        var table = new System.Data.DataTable();
        // The value column is typed decimal, so the grid sorts it as a number and not as text.
        table.Columns.Add("Table"); table.Columns.Add("Status"); table.Columns.Add("Order value", typeof(decimal));
        foreach (var t in all) table.Rows.Add(t.Name, t.Occupied ? "in use" : "free", t.Value);
        _list.ItemsSource = table.DefaultView;
    }

    private void Go(bool merge)
    {
        // Both combos need a selection. The type pattern also rejects a null SelectedItem.
        if (_from.SelectedItem is not T source || _to.SelectedItem is not T target)
        { MessageBox.Show(this, "Choose both tables.", Title); return; }
        // n is set inside the lambda to the KOT count that Move returns. It is read only when Run
        // reports success.
        int n = 0;
        if (Run(() => n = TableMoves.Move(source.Id, target.Id, merge), null))
        {
            // The target name may carry the suffix added in Reload, so it is stripped for the
            // message: "T4 (in use)" is shown as "T4".
            MessageBox.Show(this, (merge ? "Merged" : "Moved") + $": {n} KOT(s) from {source.Name} to {target.Name.Replace(" (in use)", "")}.", Title);
            // Rebuilds both combos and the grid, so occupancy and order values reflect the move or
            // merge.
            Reload();
        }
    }

    /// <summary>Select one table in FROM and the other in TO by name</summary>
    internal void Choose(string from, string to)
    {
        // The cast needs ItemsSource to hold a List<T>, so this must run after Reload (OnLoad) has
        // filled the combos. A name with no match leaves the combo with no selection.
        _from.SelectedItem = ((List<T>)_from.ItemsSource).FirstOrDefault(x => x.Name == from);
        // TO entries can be "name" or "name (in use)", so both forms are accepted.
        _to.SelectedItem = ((List<T>)_to.ItemsSource).FirstOrDefault(x => x.Name == to || x.Name == to + " (in use)");
    }
    /// <summary>
    /// Takes the same path as the buttons, including the "Choose both tables" message when a
    /// selection is missing.
    /// </summary>
    internal void MoveNow() => Go(false);
    internal void MergeNow() => Go(true);
}

/// <summary>Units: kind, what one unit is in base units.</summary>
public sealed class UnitsWindow : InvWindow
{
    /// <summary>
    /// Id of the unit loaded by double-click. 0 makes Save create a new unit.
    /// </summary>
    private int _id;
    private readonly System.Windows.Controls.DataGrid _grid = InvWindow.Grid(readOnly: true);
    private readonly System.Windows.Controls.TextBox _name = new() { MaxLength = 30 };
    private readonly System.Windows.Controls.ComboBox _kind =
        InvWindow.Combo(["count (pcs)", "weight (g)", "volume (ml)"]);
    private readonly System.Windows.Controls.TextBox _factor = new();
    private readonly System.Windows.Controls.TextBlock _hint = InvWindow.Caption("");

    public UnitsWindow() : base("UNITS", "Units of measure for raw materials, recipes and purchases", "\uE9E9", 1000, 640)
    {
        var left = new System.Windows.Controls.StackPanel();
        left.Children.Add(InvWindow.H2("Unit"));
        left.Children.Add(InvWindow.Label("NAME (e.g. kg, g, L, ml, pcs, dozen)")); left.Children.Add(_name);
        left.Children.Add(InvWindow.Label("MEASURES")); left.Children.Add(_kind);
        left.Children.Add(InvWindow.Label("SIZE: HOW MANY BASE UNITS (pcs / g / ml) IN ONE OF THIS UNIT"));
        left.Children.Add(_factor);
        left.Children.Add(_hint);
        left.Children.Add(InvWindow.Bar(
            InvWindow.Btn("_Save", Save, "PrimaryButton", 110),
            InvWindow.Btn("_New", Clear, null, 110),
            InvWindow.Btn("_Delete", Delete, "DangerButton", 110),
            InvWindow.Btn("_Close", Close, null, 110)));
        left.Children.Add(InvWindow.Caption(
            "Stock is kept in pcs, g or ml. Quantities convert only within one kind: 200 g = 0.2 kg, 1 L = 1000 ml. "
            + "A unit that is in use keeps its kind and size."));

        var dock = new System.Windows.Controls.DockPanel();
        var head = InvWindow.H2("Units");
        System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        dock.Children.Add(head);
        var foot = InvWindow.Caption("Double-click a unit to change it.");
        System.Windows.Controls.DockPanel.SetDock(foot, System.Windows.Controls.Dock.Bottom);
        dock.Children.Add(foot);
        dock.Children.Add(_grid);
        _grid.MouseDoubleClick += (_, _) => Pick();
        _name.TextChanged += (_, _) => ShowHint();
        _factor.TextChanged += (_, _) => ShowHint();
        _kind.SelectionChanged += (_, _) => ShowHint();
        Layout(left, InvWindow.Card(dock), 380);
    }

    /// <summary>
    /// Maps the kind index to a base unit. With no selection (-1) it returns "", which ShowHint
    /// treats as incomplete.
    /// </summary>
    private string BaseOf() => _kind.SelectedIndex switch { 0 => "pcs", 1 => "g", 2 => "ml", _ => "" };

    private void ShowHint()
    {
        // The text is parsed with the invariant culture, so "." is the decimal separator on any
        // machine. A failed parse leaves f at 0, which hides the hint.
        decimal.TryParse(_factor.Text.Trim(), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out decimal f);
        // Example: name "kg", kind weight and size 1000 give "1 kg = " followed by Fmt(1000) and "
        // g". If any part is missing, the hint is blank.
        _hint.Text = _name.Text.Trim() != "" && BaseOf() != "" && f > 0
            ? $"1 {_name.Text.Trim()} = {Fmt(f)} {BaseOf()}" : "";
    }

    protected override void OnLoad() => Reload();

    private void Reload()
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("ID", typeof(int)); table.Columns.Add("Unit");
        table.Columns.Add("Measures"); table.Columns.Add("Size"); table.Columns.Add("Used by");
        // A single Db is opened for the whole loop and passed to UsedBy for each row. It is
        // disposed when Reload returns.
        using var db = new Db();
        foreach (var u in Units.All())
            table.Rows.Add(u.Id, u.Name, u.Kind,
                u.Known ? $"1 {u.Name} = {Fmt(u.Factor)} {u.Base}" : "NOT SET - set it before use",
                Units.UsedBy(db, u.Name));
        _grid.ItemsSource = table.DefaultView;
    }

    private void Pick()
    {
        if (_grid.SelectedItem is not System.Data.DataRowView row) return;
        // Reads Units.All() again and matches the row's ID. First throws if the unit is no longer
        // there.
        var u = Units.All().First(x => x.Id == (int)row["ID"]);
        _id = u.Id; _name.Text = u.Name;
        // IndexOf returns -1 for a base that is not in Units.Bases, which clears the kind combo.
        _kind.SelectedIndex = Array.IndexOf(Units.Bases, u.Base);
        // An unknown size leaves the box empty, so the user has to enter one before saving.
        _factor.Text = u.Known ? Fmt(u.Factor) : "";
    }

    private void Clear()
    {
        // With _id back at 0, the next Save creates a new unit.
        _id = 0; _name.Text = ""; _kind.SelectedIndex = -1; _factor.Text = "";
        _name.Focus();
    }

    private void Save()
    {
        // Save returns the unit's id, which is kept in _id. Only on success does the list reload
        // and the form clear, and clearing resets _id to 0.
        if (Run(() => { _id = Units.Save(_id, _name.Text, BaseOf(), Num(_factor, "Size")); }, "Unit saved."))
        { Reload(); Clear(); }
    }

    private void Delete()
    {
        // Delete works only on a unit loaded by double-click. With nothing loaded it shows a
        // message and stops.
        if (_id == 0) { MessageBox.Show(this, "Double-click the unit to delete first.", Title); return; }
        if (Confirm("Delete the unit " + _name.Text + "?")
            && Run(() => Units.Delete(_id), "Unit deleted."))
        { Reload(); Clear(); }
    }
}
