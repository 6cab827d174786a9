/*
 * Records batches of items made ahead and cancels them. It also lets an administrator switch a
 * dish between batch-made and per-order, and set the value above which approval is needed. OnLoad
 * fills both name pickers and the limit from Finished and Stock. Each action maps a typed name
 * back to an id through the cached _items or a fresh menu list. A successful save or cancellation
 * refreshes the stock line and the sixty-day production grid, and switching a dish's mode rebuilds
 * the item picker so the new batch item can be chosen.
 */
using TORRAVIO.Controls;
using TORRAVIO.Inventory;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Globalization;

namespace TORRAVIO;

/// <summary>Items made in batches (production), their finished stock, and the value above which
/// production and wastage need the administrator.</summary>
public sealed class ProductionWindow : InvWindow
{
    private readonly TypeAssistBox _item, _dish;
    private readonly TextBox _qty, _batch, _note, _limit;
    private readonly DatePicker _date;
    private readonly TextBlock _now;
    private readonly DataGrid _grid;
    /// <summary>
    /// Cached batch items used to turn the picker's name back into an id; with duplicate names the
    /// first match wins.
    /// </summary>
    private List<RawItem> _items = new();
    /// <summary>
    /// Sent with each production. A new one is made only after a successful save, so a retry after
    /// a failure sends the same token.
    /// </summary>
    private string _token = Guid.NewGuid().ToString("N");

    public ProductionWindow() : base("PRODUCTION", "Items made in batches: production, finished stock and the approval limit")
    {
        _item = new();
        _dish = new();
        _qty = new(); _batch = new() { MaxLength = 30 }; _note = new() { MaxLength = 200 }; _limit = new();
        _date = new() { SelectedDate = DateTime.Today, MinHeight = 40 };
        _now = new() { Margin = new(2, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        _grid = Grid(freezeFirst: true);
        // Choosing an item refreshes the stock and recipe line under the picker.
        _item.Committed += (_, _) => ShowStock();

        var entry = new StackPanel();
        entry.Children.Add(H2("Batch made"));
        entry.Children.Add(Label("ITEM MADE IN BATCHES"));
        entry.Children.Add(_item);
        entry.Children.Add(_now);
        entry.Children.Add(Label("QUANTITY MADE"));
        entry.Children.Add(_qty);
        entry.Children.Add(Label("DATE"));
        entry.Children.Add(_date);
        entry.Children.Add(Label("BATCH / REFERENCE (optional)"));
        entry.Children.Add(_batch);
        entry.Children.Add(Label("NOTE (optional)"));
        entry.Children.Add(_note);
        entry.Children.Add(Bar(Btn("_Save production", Save, "PrimaryButton", 160),
                               Btn("Cancel _selected", CancelSelected, null, 160),
                               Btn("_Close", () => Close(), null, 110)));
        entry.Children.Add(H2("Administrator"));
        entry.Children.Add(Label("MAKE A DISH AN ITEM MADE IN BATCHES (sold from finished stock, counted in pcs)"));
        entry.Children.Add(_dish);
        entry.Children.Add(Bar(Btn("Made in _batches", () => SetMode(true), null, 160),
                               Btn("Made per _order", () => SetMode(false), null, 160)));
        entry.Children.Add(Label("PRODUCTION AND WASTAGE ABOVE THIS VALUE NEED THE ADMINISTRATOR (Rs)"));
        entry.Children.Add(_limit);
        entry.Children.Add(Bar(Btn("Set _limit", SetLimit, null, 130)));

        var stockPanel = new DockPanel();
        var stockHead = H2("Production");
        DockPanel.SetDock(stockHead, Dock.Top);
        stockPanel.Children.Add(stockHead);
        // As the last child, the grid fills the space the docked heading leaves.
        stockPanel.Children.Add(_grid);
        Layout(entry, Card(stockPanel), 470);
    }

    protected override void OnLoad()
    {
        // Stops loading with an error when Combos reports its data is not available.
        if (!Combos.Available)
            throw new InventoryException("The database has not been updated yet (update 12). Restart the RetailKey Dine service.");
        _items = Finished.Items();
        _item.SetItems(_items.Select(i => i.Name));
        _dish.SetItems(Stock.MenuItems().Select(m => m.Name));
        // Shown with the invariant culture, so a limit of 1500.5 reads "1500.5" whatever the
        // machine's number format.
        _limit.Text = Finished.ApprovalAbove().ToString("0.##", CultureInfo.InvariantCulture);
        Reload();
    }

    private void ShowStock()
    {
        var item = _items.FirstOrDefault(x => x.Name == _item.ChosenText);
        // An unmatched name blanks the line. Otherwise 12 on hand reads "In stock now: 12" with
        // the item's unit, followed by the quantity, unit and ingredient of each recipe line.
        _now.Text = item == null ? ""
            : $"In stock now: {Combos.OnHand(item.Id):0.###} {item.UnitName}; recipe: "
              + string.Join(", ", Stock.Recipe(item.Id).Select(r => $"{r.Qty:0.###} {r.Unit} {r.RawName}"));
    }

    private void Reload()
    {
        // Shows productions from sixty days before today through today.
        _grid.ItemsSource = Finished.Productions(DateTime.Today.AddDays(-60), DateTime.Today).DefaultView;
    }

    private void Save()
    {
        var it = _items.FirstOrDefault(x => x.Name == _item.ChosenText);
        if (it == null) { MessageBox.Show(this, "Choose the item made.", Title); return; }
        // The form is cleared and reloaded only when the approved run succeeds; a failure keeps
        // the entries for another try.
        if (RunApproved(() => Finished.Produce(it.Id, Num(_qty, "Quantity"),
                        _date.SelectedDate ?? DateTime.Today, _batch.Text, _note.Text, _token), "Production saved."))
        { _token = Guid.NewGuid().ToString("N"); _qty.Text = _batch.Text = _note.Text = ""; ShowStock(); Reload(); }
    }

    private void CancelSelected()
    {
        if (_grid.SelectedItem is not System.Data.DataRowView r) { MessageBox.Show(this, "Select a production first.", Title); return; }
        var why = ReasonWindow.Ask(this, "CANCEL PRODUCTION", "Why is this production cancelled?"); if (why == null) return;
        // The reason is asked before approval; closing the reason box or refusing approval stops
        // without changes.
        if (!Users.Approve(this, "Cancel a production", "STOCK")) return;
        // The flag is raised only around this one call and lowered in finally, so an error cannot
        // leave later actions marked approved.
        Sales.ApprovedThisAction = true;
        try { if (Run(() => Finished.CancelProduction((int)r["_id"], why), "Production cancelled.")) { ShowStock(); Reload(); } }
        finally { Sales.ApprovedThisAction = false; }
    }

    private void SetMode(bool finished)
    {
        var m = Stock.MenuItems().FirstOrDefault(x => x.Name == _dish.ChosenText);
        if (m == null) { MessageBox.Show(this, "Choose the dish.", Title); return; }
        // A dish switched to batch-made is counted in pcs. On success the item list and picker are
        // rebuilt so the dish can be chosen at once.
        if (Run(() => Finished.SetFinished(m.Id, finished, "pcs"),
                finished ? m.Name + " is made in batches now: record each batch here; sales take its finished stock."
                         : m.Name + " is made per order by its recipe again."))
        { _items = Finished.Items(); _item.SetItems(_items.Select(i => i.Name)); }
    }

    private void SetLimit() =>
        Run(() => Finished.SetApprovalAbove(Num(_limit, "Limit")), "Saved.");

    // The test seams.
    internal void Fill(string item, string qty, string batch) { _item.ChooseText(item); _qty.Text = qty; _batch.Text = batch; }
    internal void SaveNow() => Save();
    /// <summary>
    /// Drives the same lookup and mode change as the administrator button.
    /// </summary>
    internal void MakeFinished(string dish) { _dish.ChooseText(dish); SetMode(true); }
    internal void Limit(string v) { _limit.Text = v; SetLimit(); }
}
