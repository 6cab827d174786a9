/*
 * Maintains raw materials with a form for the name and stock unit and a grid of current stock.
 * OnLoad fills the unit picker with units whose size is known, then fills the grid from
 * Stock.Closing. Double-clicking a row loads it into the form and sets _id. Save creates (_id 0)
 * or updates through Stock.SaveRawItem. A new name that matches an existing item is refused if
 * that item is already raw or has its own recipe; any other menu item can be converted after
 * confirmation.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using TORRAVIO.Inventory;
using TORRAVIO.Controls;

namespace TORRAVIO;

/// <summary>Raw materials: ingredients purchased and used by recipes.</summary>
public sealed class RawMaterialsWindow : InvWindow
{
    /// <summary>
    /// Id of the raw material being edited. 0 means Save creates a new one.
    /// </summary>
    private int _id;
    private readonly System.Windows.Controls.DataGrid _grid = InvWindow.Grid(readOnly: true);
    private readonly System.Windows.Controls.TextBox _name = new() { MaxLength = 100 };
    private readonly TypeAssistBox _unit = new();

    public RawMaterialsWindow() : base("RAW MATERIALS", "Ingredients that are purchased and used by recipes", "\uE7B8", 1100, 680)
    {
        var left = new System.Windows.Controls.StackPanel();
        left.Children.Add(H2("Raw material"));
        left.Children.Add(Label("NAME"));
        left.Children.Add(_name);
        left.Children.Add(Label("STOCK UNIT (stock and reports are shown in it)"));
        var ukrow = new System.Windows.Controls.DockPanel();
        // ShowDialog blocks until UnitsWindow closes. FillUnits then refreshes the picker so new
        // or edited units appear.
        var umgr = Btn("_Units...", () => { new UnitsWindow().ShowDialog(); FillUnits(); }, null, 110);
        umgr.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        System.Windows.Controls.DockPanel.SetDock(umgr, System.Windows.Controls.Dock.Right);
        ukrow.Children.Add(umgr);
        ukrow.Children.Add(_unit);
        left.Children.Add(ukrow);
        left.Children.Add(Bar(
            Btn("_Save", Save, "PrimaryButton", 110),
            Btn("_New", Clear, null, 110),
            Btn("_Close", Close, null, 110)));
        left.Children.Add(Caption(
            "Raw materials are kept in the item group RAW MATERIAL and are not shown on the billing screens. "
            + "Stock changes only through purchases (PURCHASE) and the recipes of the items sold."));

        var dock = new System.Windows.Controls.DockPanel();
        var head = H2("Raw materials and stock now");
        System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        dock.Children.Add(head);
        var foot = Caption("Double-click a raw material to change it.");
        System.Windows.Controls.DockPanel.SetDock(foot, System.Windows.Controls.Dock.Bottom);
        dock.Children.Add(foot);
        dock.Children.Add(_grid);
        _grid.MouseDoubleClick += (_, _) => Pick();
        Layout(left, Card(dock), 400);
    }

    protected override void OnLoad()
    {
        FillUnits();
        Reload();
    }

    /// <summary>
    /// Units whose size is not set are left out, matching the NOT SET rows in UnitsWindow.
    /// </summary>
    private void FillUnits() => _unit.SetItems(Units.All().Where(x => x.Known).Select(x => x.Name));

    private void Reload()
    {
        var table = new DataTable();
        table.Columns.Add("ID", typeof(int)); table.Columns.Add("Raw material"); table.Columns.Add("Unit");
        table.Columns.Add("In stock", typeof(decimal)); table.Columns.Add("Stock value", typeof(decimal));
        // Closing is asked for a date 50 years ahead, so the figures include all dated entries up
        // to then. The heading calls this stock now.
        foreach (var r in Stock.Closing(DateTime.Today.AddYears(50)))
            table.Rows.Add(r.ItemId, r.Name, r.Unit, r.Qty, r.Value);
        _grid.ItemsSource = table.DefaultView;
    }

    private void Pick()
    {
        if (_grid.SelectedItem is not DataRowView row) return;
        _id = (int)row["ID"];
        _name.Text = (string)row["Raw material"];
        // The row's unit text is looked up through Units.Find. The ?. passes null when no unit
        // matches.
        _unit.ChooseText(Units.Find((string)row["Unit"])?.Name);
    }

    private void Clear()
    {
        _id = 0; _name.Text = ""; _unit.Choose(null);
        _name.Focus();
    }

    private void Save()
    {
        // A new name already used by a menu item: offer to reuse that item as the raw material instead.
        if (_id == 0 && Stock.ItemByName(_name.Text) is { } hit)
        {
            // An existing raw material is not created twice. The user is sent to edit it from the
            // list.
            if (hit.IsRaw) { MessageBox.Show(this, _name.Text.Trim() + " is already a raw material; double-click it in the list to change it.", Title); return; }
            // An item with its own recipe is refused as a raw material.
            if (hit.RecipeCount > 0)
            {
                MessageBox.Show(this,
                    $"\"{_name.Text.Trim()}\" is a MENU item (group {hit.Group}) with a recipe of its own, so it cannot become a raw material. "
                    + "Use another name, or remove its recipe in RECIPES first.", Title);
                return;
            }
            // Converting needs explicit confirmation. The message mentions any bill lines, which
            // are left as they are.
            if (!Confirm($"\"{_name.Text.Trim()}\" already exists as a MENU item (group {hit.Group}, rate {Stock.Money(hit.Rate)})"
                         + (hit.SaleCount > 0 ? $" and is on {hit.SaleCount} bill line(s), which stay as they are" : "")
                         + ".\n\nMake it a raw material? It will move to the group RAW MATERIAL and no longer appear on the billing screens."))
                return;
            // Passes the existing item's id, so SaveRawItem changes that item instead of adding a
            // second one with the same name.
            if (Run(() => { _id = Stock.SaveRawItem(hit.Id, _name.Text, _unit.ChosenText); }, "Raw material saved."))
            { Reload(); Clear(); }
            // Returns here so the general save below does not also run.
            return;
        }
        // The usual path: _id is 0 for a new entry or the loaded id for an edit. Edits skip the
        // name check above because _id is not 0.
        if (Run(() => { _id = Stock.SaveRawItem(_id, _name.Text, _unit.ChosenText); }, "Raw material saved."))
        { Reload(); Clear(); }
    }
}
