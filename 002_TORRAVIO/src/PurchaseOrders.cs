/*
 * A purchase-order window keeps one order in memory (_po), and each action edits it or reloads it
 * from StockPlus before calling ShowPo to push it back into the controls. ShowPo also rebuilds the
 * per-line receive rows, so what Receive sends depends on the order's status when it was last
 * shown. OnLoad has to fill the supplier list and item names before any order is shown, because
 * ShowPo and AddLine look up suppliers and items in those lists. EditLine is a separate bindable
 * line model: its Amount is computed from the quantity and rate text, and Dec parses a number or
 * throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// Purchasing: open an order on a supplier, lines with quantity, unit, rate
/// and tax; saved as a draft, sent to the supplier, and received against the
/// order with the supplier's invoice number and the lot data.
/// </summary>
public sealed class PurchaseOrdersWindow : InvWindow
{
    private readonly ComboBox _supplier;
    private readonly DatePicker _expected;
    private readonly TextBox _notes;
    private readonly TextBox _qty, _rate, _tax, _invoice;
    private readonly Controls.TypeAssistBox _item, _unit;
    private readonly DataGrid _lines, _list;
    private readonly TextBlock _state;
    /// <summary>
    /// The order on screen. Show and New replace it, and AddLine and RemoveLine change its lines in
    /// memory only, until Save writes it.
    /// </summary>
    private PurchaseOrder _po = new();
    /// <summary>
    /// Raw and finished items together. The item box is matched against these by exact name.
    /// </summary>
    private List<RawItem> _items = new();
    // Received-now overrides per order line, by line id.
    private readonly Dictionary<int, (TextBox qty, TextBox batch, DatePicker expiry)> _receive =
        new();
    private readonly StackPanel _receivePanel;

    public PurchaseOrdersWindow() : base("PURCHASE ORDERS",
        "Order from suppliers and receive the goods against the order", "", 1280, 820)
    {
        _supplier = new ComboBox { MinHeight = 40, DisplayMemberPath = "Name" };
        _expected = new DatePicker { MinHeight = 40, SelectedDate = DateTime.Today.AddDays(1) };
        _notes = new TextBox { MaxLength = 200 };
        _qty = new TextBox();
        _rate = new TextBox();
        _tax = new TextBox { Text = "0" };
        _invoice = new TextBox { MaxLength = 50 };
        _item = new Controls.TypeAssistBox();
        _unit = new Controls.TypeAssistBox();
        _lines = Grid(true);
        _list = Grid(true);
        _state = new TextBlock { FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
        _receivePanel = new StackPanel();

        // Picking a row in the list reloads that order by its ID column, which discards any
        // unsaved edits to the current one.
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedItem is System.Data.DataRowView r)
                Show(Db.Int(r["ID"]));
        };
        // Once an item is chosen, its own unit is put into the unit box; the box can still be
        // changed afterwards.
        _item.Committed += (_, _) =>
        {
            var it = _items.FirstOrDefault(x => x.Name == _item.ChosenText);
            if (it != null) _unit.ChooseText(it.UnitName);
        };

        var side = new DockPanel();
        var linesHead = H2("Lines of this order");
        DockPanel.SetDock(linesHead, Dock.Top);
        side.Children.Add(linesHead);
        DockPanel.SetDock(_lines, Dock.Top);
        _lines.MinHeight = 180;
        _lines.MaxHeight = 280;
        side.Children.Add(_lines);
        var listHead = H2("Purchase orders");
        listHead.Margin = new Thickness(0, 12, 0, 6);
        DockPanel.SetDock(listHead, Dock.Top);
        side.Children.Add(listHead);
        side.Children.Add(_list);

        Layout(new ScrollViewer
        {
            Content = new StackPanel
            {
                Children =
                {
                    _state,
                    Label("SUPPLIER"), _supplier,
                    Label("EXPECTED ON"), _expected,
                    Label("NOTES"), _notes,
                    Section("Line"),
                    Label("ITEM"), _item,
                    Label("QUANTITY"), _qty,
                    Label("UNIT"), _unit,
                    Label("RATE (per unit, before tax)"), _rate,
                    Label("TAX %"), _tax,
                    Bar(Btn("_Add line", AddLine, null, 120),
                        Btn("_Remove line", RemoveLine, null, 140)),
                    Bar(Btn("_Save draft", Save, "PrimaryButton", 130),
                        Btn("_New order", New, null, 130)),
                    Bar(Btn("S_end", () => SetStatus("SENT"), null, 100),
                        Btn("Cance_l order", () => SetStatus("CANCELLED"), null, 150),
                        Btn("_Close", Close, null, 110)),
                    Section("Receive goods"),
                    Label("SUPPLIER'S INVOICE NO."), _invoice,
                    _receivePanel,
                    Bar(Btn("_Receive", Receive, "PrimaryButton", 130)),
                }
            },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        }, Card(side), 480);
    }

    protected override void OnLoad()
    {
        // The window refuses to open with an error when StockPlus reports it is not available.
        if (StockPlus.Available == false)
            throw new InventoryException(
                "The database has not been updated yet (update 19). Restart the RetailKey Dine service.");
        // This has to come before ShowPo, which finds the selected supplier by casting this source
        // to a list of suppliers.
        _supplier.ItemsSource = Stock.Suppliers(true);
        _items = Stock.RawItems().Concat(Finished.Items()).ToList();
        _item.SetItems(_items.Select(i => i.Name));
        _unit.SetItems(Units.All().Where(u => u.Known).Select(u => u.Name));
        ReloadList();
        ShowPo();
    }

    private void ReloadList()
    {
        _list.ItemsSource = StockPlus.PoList().DefaultView;
    }

    private void Show(int id)
    {
        // If no order is found for the id, the form falls back to a blank order.
        _po = StockPlus.LoadPo(id) ?? new PurchaseOrder();
        ShowPo();
    }

    private void New()
    {
        _po = new PurchaseOrder();
        ShowPo();
    }

    private void ShowPo()
    {
        // If the supplier list is not set yet, or no supplier has the order's id, the selection is
        // cleared.
        _supplier.SelectedItem = ((List<Supplier>?)_supplier.ItemsSource)
            ?.FirstOrDefault(s => s.Id == _po.SupplierId);
        _expected.SelectedDate = _po.Expected;
        _notes.Text = _po.Notes;
        // For example "PO-12: sent, 3 line(s), …" for a saved order; an order with Id 0 only shows
        // the draft text.
        _state.Text = _po.Id == 0
            ? "New order (draft)"
            : $"{_po.PoNo}: {_po.Status.ToLowerInvariant()}, {_po.Lines.Count} line(s), " +
              $"{Stock.Money(_po.Total)} with tax";

        // A fresh table is built each time with rows in the same order as _po.Lines, so a grid row
        // index is also a list index, which RemoveLine relies on.
        var t = new System.Data.DataTable();
        t.Columns.Add("Item"); t.Columns.Add("Qty", typeof(decimal));
        t.Columns.Add("Unit"); t.Columns.Add("Rate", typeof(decimal));
        t.Columns.Add("Tax %", typeof(decimal)); t.Columns.Add("Received", typeof(decimal));
        t.Columns.Add("Still due", typeof(decimal));
        foreach (var l in _po.Lines)
            t.Rows.Add(l.Item, l.Qty, l.Unit, l.Rate, l.TaxPercent, l.Received, l.Left);
        _lines.ItemsSource = t.DefaultView;

        // Lines not yet fully received get a receive row (qty pre-filled
        // with what is left; batch and expiry optional).
        _receivePanel.Children.Clear();
        _receive.Clear();
        // Only sent or partly received orders get receive rows, and only for lines with something
        // still due. A line of 10 with 4 received shows a row pre-filled with 6.
        if (_po.Status is "SENT" or "PARTIAL")
            foreach (var l in _po.Lines.Where(x => x.Left > 0))
            {
                // "0.###" in invariant culture turns 2.5 into "2.5" and 3 into "3", so the
                // pre-filled text parses back to the same number.
                var qty = new TextBox { Width = 90, Text = l.Left.ToString("0.###", CultureInfo.InvariantCulture) };
                var batch = new TextBox { Width = 110, MaxLength = 30 };
                var expiry = new DatePicker { MinHeight = 34, Width = 140 };
                var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(new TextBlock { Text = l.Item + " (" + l.Unit + ")", Width = 160,
                    VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(qty);
                row.Children.Add(new TextBlock { Text = " batch ", VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(batch);
                row.Children.Add(new TextBlock { Text = " expires ", VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(expiry);
                // Keyed by line id, so Receive and Got can tie each row back to its order line.
                _receive[l.Id] = (qty, batch, expiry);
                _receivePanel.Children.Add(row);
            }
    }

    private void AddLine()
    {
        var it = _items.FirstOrDefault(x => x.Name == _item.ChosenText);
        if (it == null) { MessageBox.Show(this, "Choose the item.", Title); return; }
        // The item is checked before the status, so choosing nothing is reported first.
        if (_po.Status != "DRAFT")
        { MessageBox.Show(this, "Only a draft order can be changed.", Title); return; }
        Run(() =>
        {
            // The whole line is built before the list is touched, so if any Num call throws, the
            // order and the input fields are left as they were.
            var l = new PoLine
            {
                ItemId = it.Id, Item = it.Name,
                Qty = Num(_qty, "Quantity"),
                Unit = _unit.ChosenText,
                Rate = Num(_rate, "Rate"),
                TaxPercent = Num(_tax, "Tax"),
            };
            // An order holds one line per item: adding an item that is already on it replaces that
            // line.
            _po.Lines.RemoveAll(x => x.ItemId == it.Id);
            _po.Lines.Add(l);
            _item.ChooseText("");
            _qty.Text = _rate.Text = "";
            _tax.Text = "0";
            ShowPo();
        });
    }

    private void RemoveLine()
    {
        // The selected index must fall inside the line list, since it is used directly as a
        // position in _po.Lines.
        if (_lines.SelectedIndex < 0 || _lines.SelectedIndex >= _po.Lines.Count)
        { MessageBox.Show(this, "Select the line.", Title); return; }
        if (_po.Status != "DRAFT")
        { MessageBox.Show(this, "Only a draft order can be changed.", Title); return; }
        _po.Lines.RemoveAt(_lines.SelectedIndex);
        ShowPo();
    }

    private void Save()
    {
        // With no supplier selected, 0 is sent as the supplier id.
        _po.SupplierId = (_supplier.SelectedItem as Supplier)?.Id ?? 0;
        _po.Expected = _expected.SelectedDate;
        _po.Notes = _notes.Text;
        var id = 0;
        // On success the saved order is read back by its returned id, so its number, status and
        // totals come from the store.
        if (Run(() => id = StockPlus.SavePo(_po), "Saved as a draft."))
        {
            ReloadList();
            Show(id);
        }
    }

    private void SetStatus(string status)
    {
        // An order that has never been saved still has Id 0 and cannot change status.
        if (_po.Id == 0)
        { MessageBox.Show(this, "Save the order first.", Title); return; }
        if (Run(() => StockPlus.SetPoStatus(_po.Id, status),
            status == "SENT" ? "Sent: the order can no longer be changed." : "Cancelled."))
        {
            ReloadList();
            Show(_po.Id);
        }
    }

    private void Receive()
    {
        // An empty receive set means the order was not sent or partly received when last shown, or
        // it had nothing left due.
        if (_po.Id == 0 || _receive.Count == 0)
        {
            MessageBox.Show(this, "Choose a sent order with goods still due.", Title);
            return;
        }
        if (Run(() =>
        {
            // One receipt is built for every receive row, including rows left at their pre-filled
            // quantity; a blank or bad quantity is parsed by Num.
            var lines = _receive.Select(kv => new PoReceipt(kv.Key,
                    Num(kv.Value.qty, "Quantity"), kv.Value.batch.Text, kv.Value.expiry.SelectedDate))
                .ToList();
            // The receipt is dated today.
            StockPlus.Receive(_po.Id, lines, _invoice.Text, DateTime.Today, true);
        }, "Received: the purchase is posted (stock in, supplier owed)."))
        {
            // The invoice box is cleared only after a successful receipt; the order is then
            // reloaded so received and still-due amounts refresh.
            _invoice.Text = "";
            ReloadList();
            Show(_po.Id);
        }
    }

    // ---- Entry points for driving the window from code. ----
    internal void Open(int id) => Show(id);
    internal void SendNow() => SetStatus("SENT");
    /// <summary>
    /// Fills a receive row as a user would. First throws if no line has that item name, and the
    /// dictionary indexer throws if that line has no receive row.
    /// </summary>
    internal void Got(string item, string qty, string batch = "", DateTime? expiry = null)
    {
        var l = _po.Lines.First(x => x.Item == item);
        var r = _receive[l.Id];
        r.qty.Text = qty;
        r.batch.Text = batch;
        r.expiry.SelectedDate = expiry;
    }
    /// <summary>
    /// Sets the invoice and then takes the same path as the Receive button.
    /// </summary>
    internal void ReceiveNow(string invoice)
    {
        _invoice.Text = invoice;
        Receive();
    }
    /// <summary>
    /// Returns the live order object, not a copy.
    /// </summary>
    internal PurchaseOrder? Current => _po;
}

/// <summary>An order line being entered (rate and tax per line).</summary>
public sealed class EditLine : INotifyPropertyChanged
{
    private string _item = "";
    private string _unit = "";
    private string _qty = "", _rate = "", _tax = "0";

    public string Item { get => _item; set { _item = value; Changed(nameof(Item)); } }
    public string Qty
    {
        get => _qty;
        // Qty and Rate also announce Amount, which is derived from them. Tax does not, because
        // Amount leaves tax out.
        set { _qty = value; Changed(nameof(Qty)); Changed(nameof(Amount)); }
    }
    public string Unit { get => _unit; set { _unit = value; Changed(nameof(Unit)); } }
    public string Rate
    {
        get => _rate;
        set { _rate = value; Changed(nameof(Rate)); Changed(nameof(Amount)); }
    }
    public string TaxPercent { get => _tax; set { _tax = value; Changed(nameof(TaxPercent)); } }
    public string Amount
    {
        get
        {
            // Both values parse in invariant culture; if either fails, Amount is empty. For
            // example "2.5" × "3.333" = 8.3325, which shows as "8.33", and 1 × 0.125 rounds away
            // from zero to "0.13".
            if (!decimal.TryParse(_qty, NumberStyles.Number, CultureInfo.InvariantCulture, out var q) ||
                !decimal.TryParse(_rate, NumberStyles.Number, CultureInfo.InvariantCulture, out var r))
                return "";
            return Math.Round(q * r, 2, MidpointRounding.AwayFromZero)
                .ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// Null counts as empty and the text is trimmed before parsing. Input like "abc" throws an
    /// InventoryException naming the field and quoting the text as given.
    /// </summary>
    internal static decimal Dec(string? s, string what) =>
        decimal.TryParse((s ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d
            : throw new InventoryException(what + ": \"" + s + "\" is not a number.");
}
