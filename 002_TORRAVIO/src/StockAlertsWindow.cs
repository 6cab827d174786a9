/*
 * A window for setting an item's minimum stock, reorder quantity and usual supplier, making draft
 * purchase orders from low items, recording perishable batches and writing them off. Reload pulls
 * the par levels and batches from StockPlus into two grids and the item pickers. Every save, order
 * or write-off goes through Run or RunApproved, and only a true result triggers a reload or
 * updates state. The internal methods fill the same fields and call the same handlers as the
 * buttons do.
 */
namespace TORRAVIO;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;
using TextBox = System.Windows.Controls.TextBox;
using VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;

/// <summary>Minimum stock, reorder levels, ordering what is low, and the expiry screen.</summary>
public sealed class StockAlertsWindow : InvWindow
{
    private readonly Controls.TypeAssistBox _item = new();
    private readonly Controls.TypeAssistBox _batchItem = new();
    private readonly TextBox _min = new();
    private readonly TextBox _reorder = new();
    private readonly TextBox _batch = new() { MaxLength = 30 };
    private readonly TextBox _batchQty = new();
    private readonly ComboBox _supplier = new() { MinHeight = 40, DisplayMemberPath = "Name" };
    private readonly ComboBox _poSupplier = new() { MinHeight = 40, DisplayMemberPath = "Name" };
    private readonly DatePicker _expiry = new() { MinHeight = 40, SelectedDate = DateTime.Today.AddDays(7) };
    private readonly CheckBox _onlyLow = new() { Content = "Only items below the minimum", IsChecked = true, Margin = new Thickness(0, 6, 0, 6) };
    private readonly DataGrid _pars = Grid();
    private readonly DataGrid _batches = Grid();
    /// <summary>
    /// Passed with each write-off and replaced only after one returns true, so a write-off that
    /// does not go through reuses the same value.
    /// </summary>
    private string _token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Par levels from the last Reload. Item lookups match the chosen text exactly against Item,
    /// and the first match wins.
    /// </summary>
    private List<ParLevel> _all = new();

    public StockAlertsWindow()
        : base("STOCK ALERTS", "Items below their minimum, purchase orders from them, batches and expiry", width: 1240, height: 800)
    {
        StackPanel side = new();
        side.Children.Add(H2("Minimum stock of an item"));
        side.Children.Add(Label("ITEM KEPT IN STOCK"));
        side.Children.Add(_item);
        side.Children.Add(Label("MINIMUM (its stock unit; 0 = no alert)"));
        side.Children.Add(_min);
        side.Children.Add(Label("REORDER QUANTITY"));
        side.Children.Add(_reorder);
        side.Children.Add(Label("USUAL SUPPLIER"));
        side.Children.Add(_supplier);
        side.Children.Add(Bar(Btn("_Save minimum", SavePar, "PrimaryButton", 150)));
        side.Children.Add(Section("Order what is low"));
        side.Children.Add(Label("SUPPLIER"));
        side.Children.Add(_poSupplier);
        side.Children.Add(Bar(Btn("_Make purchase order", MakePo, null, 190)));
        side.Children.Add(Section("Batch and expiry (perishables)"));
        side.Children.Add(Label("ITEM"));
        side.Children.Add(_batchItem);
        side.Children.Add(Label("BATCH / LOT"));
        side.Children.Add(_batch);
        side.Children.Add(Label("QUANTITY (its stock unit)"));
        side.Children.Add(_batchQty);
        side.Children.Add(Label("EXPIRES ON"));
        side.Children.Add(_expiry);
        side.Children.Add(Bar(
            Btn("_Record batch", RecordBatch, width: 150),
            Btn("_Write off selected", WriteOff, width: 180)));
        side.Children.Add(Bar(Btn("_Close", Close, width: 110)));
        DockPanel content = new();
        TextBlock sh = H2("Stock and minimum");
        DockPanel.SetDock(sh, Dock.Top);
        content.Children.Add(sh);
        DockPanel.SetDock(_onlyLow, Dock.Top);
        content.Children.Add(_onlyLow);
        DockPanel.SetDock(_pars, Dock.Top);
        _pars.MinHeight = 200;
        _pars.MaxHeight = 300;
        content.Children.Add(_pars);
        TextBlock bh = H2("Batches (oldest used first; what is left)");
        bh.Margin = new Thickness(0, 12, 0, 6);
        DockPanel.SetDock(bh, Dock.Top);
        content.Children.Add(bh);
        content.Children.Add(_batches);
        Layout(new ScrollViewer { Content = side, VerticalScrollBarVisibility = VerticalScrollBarVisibility.Auto }, Card(content), 460);
        // Reapplies the low-only filter to the cached list without going back to the database.
        _onlyLow.Click += (_, _) => ShowPars();
        _item.Committed += (_, _) =>
        {
            ParLevel? p = _all.FirstOrDefault(x => x.Item == _item.ChosenText);
            if (p != null)
            {
                // Formats with at most three decimals in invariant culture: 2.5 shows as "2.5", 10
                // as "10" and 1.23456 as "1.235".
                _min.Text = p.Min.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                _reorder.Text = p.Reorder.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                // If no supplier has the item's SupplierId, this clears the selection.
                _supplier.SelectedItem = ((List<Supplier>)_supplier.ItemsSource).FirstOrDefault(s => s.Id == p.SupplierId);
            }
        };
    }

    protected override void OnLoad()
    {
        // Fails before any control is filled if StockPlus reports it is not available.
        if (!StockPlus.Available)
        {
            throw new InventoryException("The database has not been updated yet (update 19). Restart the RetailKey Dine service.");
        }

        // Both combo boxes share one supplier list instance.
        List<Supplier> suppliers = Stock.Suppliers(true);
        _supplier.ItemsSource = suppliers;
        _poSupplier.ItemsSource = suppliers;
        Reload();
    }

    private void Reload()
    {
        _all = StockPlus.ParLevels();
        _item.SetItems(_all.Select(p => p.Item));
        _batchItem.SetItems(_all.Select(p => p.Item));
        ShowPars();

        DataTable bt = new();
        bt.Columns.Add("ID", typeof(int));
        bt.Columns.Add("Item");
        bt.Columns.Add("Batch");
        bt.Columns.Add("Expires");
        bt.Columns.Add("Days left");
        bt.Columns.Add("Received", typeof(decimal));
        bt.Columns.Add("Left", typeof(decimal));
        bt.Columns.Add("Unit");
        bt.Columns.Add("Value", typeof(decimal));
        // A negative DaysLeft shows "EXPIRED" (for example -2), a missing one shows blank, and
        // otherwise the number shows (5 becomes "5"). A missing expiry date also shows blank.
        foreach (BatchRow batch in StockPlus.Batches())
        {
            bt.Rows.Add(batch.Id, batch.Item, batch.Batch, batch.Expiry?.ToString("dd/MM/yyyy") ?? "",
                batch.DaysLeft is < 0 ? "EXPIRED" : batch.DaysLeft?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                batch.Received, batch.Left, batch.Unit, batch.Value);
        }

        _batches.ItemsSource = bt.DefaultView;
    }

    private void ShowPars()
    {
        DataTable t = new();
        t.Columns.Add("Item");
        t.Columns.Add("In stock", typeof(decimal));
        t.Columns.Add("Unit");
        t.Columns.Add("Minimum", typeof(decimal));
        t.Columns.Add("Reorder", typeof(decimal));
        t.Columns.Add("To order", typeof(decimal));
        t.Columns.Add("Supplier");
        t.Columns.Add("Status");
        // An unchecked box shows every item, and a checked one shows only those flagged Below.
        foreach (ParLevel p in _all.Where(p => _onlyLow.IsChecked != true || p.Below))
        {
            // Status is "LOW" when below the minimum, "ok" when a minimum above zero is met, and
            // blank when the minimum is 0, which means no alert.
            t.Rows.Add(p.Item, p.OnHand, p.Unit, p.Min, p.Reorder, p.ToOrder, p.Supplier, p.Below ? "LOW" : (p.Min > 0 ? "ok" : ""));
        }

        _pars.ItemsSource = t.DefaultView;
    }

    private void SavePar()
    {
        ParLevel? p = _all.FirstOrDefault(x => x.Item == _item.ChosenText);
        if (p == null)
        {
            MessageBox.Show(this, "Choose the item.", Title);
            return;
        }

        if (Run(() => StockPlus.SetPar(p.ItemId, Num(_min, "Minimum"), Num(_reorder, "Reorder quantity"),
                _supplier.SelectedItem is Supplier s ? s.Id : 0), "Saved."))
        {
            Reload();
        }
    }

    /// <summary>A draft purchase order from this supplier's items below their minimum.</summary>
    private void MakePo()
    {
        if (_poSupplier.SelectedItem is not Supplier s)
        {
            MessageBox.Show(this, "Choose the supplier.", Title);
            return;
        }

        int id = 0;
        // Id is captured from inside the lambda, and LastPo changes only when Run returns true.
        if (Run(() =>
        {
            PurchaseOrder po = StockPlus.FromLowStock(s.Id)
                ?? throw new InventoryException("Nothing from " + s.Name + " is below its minimum.");
            id = StockPlus.SavePo(po);
        }, "A draft purchase order is made: check it in PURCHASE ORDERS and send it."))
        {
            LastPo = id;
        }
    }

    private void RecordBatch()
    {
        ParLevel? p = _all.FirstOrDefault(x => x.Item == _batchItem.ChosenText);
        if (p == null)
        {
            MessageBox.Show(this, "Choose the item.", Title);
            return;
        }

        // Uses today as the expiry when no date is picked, and always uses today as the received
        // date. The item's own stock unit is passed as the unit.
        if (Run(() => StockPlus.RecordBatch(p.ItemId, _batch.Text, _expiry.SelectedDate ?? DateTime.Today,
                Num(_batchQty, "Quantity"), p.Unit, DateTime.Today), "Recorded."))
        {
            // The batch and quantity fields are cleared only when Run returns true. The item and
            // expiry fields are kept for the next entry.
            _batch.Text = _batchQty.Text = "";
            Reload();
        }
    }

    private void WriteOff()
    {
        if (_batches.SelectedItem is not DataRowView r)
        {
            MessageBox.Show(this, "Select the batch.", Title);
            return;
        }

        // The hidden ID column of the selected batch row identifies the batch to write off.
        int id = Db.Int(r["ID"]);
        if (RunApproved(() => StockPlus.WriteOffBatch(id, _token), "Written off."))
        {
            _token = Guid.NewGuid().ToString("N");
            Reload();
        }
    }

    internal int LastPo { get; private set; }

    /// <summary>
    /// Fills the minimum form from text and saves it through SavePar. A supplier name with no match
    /// leaves no selection, so 0 is sent as the supplier id.
    /// </summary>
    internal void Par(string item, string min, string reorder, string supplier)
    {
        _item.ChooseText(item);
        _min.Text = min;
        _reorder.Text = reorder;
        _supplier.SelectedItem = ((List<Supplier>)_supplier.ItemsSource).FirstOrDefault(x => x.Name == supplier);
        SavePar();
    }

    /// <summary>
    /// An unknown supplier name leaves the selection empty, so MakePo only shows "Choose the
    /// supplier."
    /// </summary>
    internal void OrderLow(string supplier)
    {
        _poSupplier.SelectedItem = ((List<Supplier>)_poSupplier.ItemsSource).FirstOrDefault(x => x.Name == supplier);
        MakePo();
    }

    /// <summary>
    /// Fills the batch form and records it through RecordBatch. The item is matched by its chosen
    /// text against the cached par levels.
    /// </summary>
    internal void Batch(string item, string batch, string qty, DateTime expiry)
    {
        _batchItem.ChooseText(item);
        _batch.Text = batch;
        _batchQty.Text = qty;
        _expiry.SelectedDate = expiry;
        RecordBatch();
    }

    internal void WriteOffBatch(string item, string batch)
    {
        // Finds the row by item and batch text in the grid as last loaded. First throws
        // InvalidOperationException when no row matches.
        _batches.SelectedItem = _batches.ItemsSource.Cast<DataRowView>().First(r => Db.Str(r["Item"]) == item && Db.Str(r["Batch"]) == batch);
        WriteOff();
    }

    /// <summary>
    /// Counts the items below their minimum in the cached list, so the count reflects the last
    /// Reload.
    /// </summary>
    internal int LowCount => _all.Count(p => p.Below);
}
