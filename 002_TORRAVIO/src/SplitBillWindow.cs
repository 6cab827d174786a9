/*
 * Splits a running table's open order into separate bills. Choosing a table loads its order lines
 * and a new token. Split then builds the bills for the chosen mode: EQUAL keeps one invoice for
 * the whole order in _made and its shares in _shares, TAX fills _made directly, and ITEM builds an
 * allocation grid that MakeNow turns into bills. Payments and loyalty plans are attached to each
 * bill or share, and a change of points clears any payment whose charge moved. Finalise hands the
 * table, mode, order, bills, shares and token to SplitBills.Finalize and keeps the returned ids in
 * Saved. The internal methods drive the same steps without clicks.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;
using TORRAVIO.Printing;

namespace TORRAVIO;

/// <summary>
/// Splits the open order of a table: equally in shares, item-wise by quantity, or by tax category.
/// Every bill (or share) takes its own customer, points and payment; FINALISE writes them all at once.
/// </summary>
public sealed class SplitBillWindow : InvWindow
{
    /// <summary>
    /// Starts empty; OnLoad fills it with TableRow items, shown by Name.
    /// </summary>
    private readonly ComboBox _table = Combo(Enumerable.Empty<object>(), "Name");
    /// <summary>
    /// These strings are compared literally in Split, Parts, Charges and Show; any mode other than
    /// EQUAL or TAX takes the item-wise branch.
    /// </summary>
    private readonly ComboBox _mode = Combo("EQUAL", "ITEM", "TAX");
    private readonly TextBox _count = new() { Text = "2", Width = 60 };
    private readonly DataGrid _alloc = Grid();
    private readonly DataGrid _bills = Grid(true);
    private readonly TextBlock _info = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// A 32-hex-digit GUID without hyphens, renewed on every Load and passed to SplitBills.Finalize
    /// with the split.
    /// </summary>
    private string _token = NewToken();
    /// <summary>
    /// 0 means no table is loaded: Split refuses and Show leaves the info line blank.
    /// </summary>
    private int _tableId;
    /// <summary>
    /// The mode the current split was made with, "" until Split runs; this field, not the combo's
    /// current selection, decides how Parts, Charges and Show read the lists.
    /// </summary>
    private string _split = "";
    private int _n;
    private List<SplitItem> _order = new();
    /// <summary>
    /// For EQUAL this holds exactly one invoice for the whole order, and the shares go to _shares;
    /// the other modes leave _shares empty.
    /// </summary>
    private List<SplitBill> _made = new();
    private List<SplitBill> _shares = new();
    /// <summary>
    /// Null except after an item-wise split; Make relies on this to refuse.
    /// </summary>
    private DataTable _allocTable;

    /// <summary>The ids of the bills the last FINALISE saved.</summary>
    public List<int> Saved { get; private set; } = new();

    public SplitBillWindow() : base("SPLIT BILL", "Split a table's order: equally, item-wise or by tax, each bill with its own payment", "", 1200, 760)
    {
        var left = new StackPanel();
        left.Children.Add(Label("TABLE"));
        left.Children.Add(_table);
        left.Children.Add(Label("SPLIT"));
        left.Children.Add(_mode);
        left.Children.Add(Label("BILLS / SHARES"));
        left.Children.Add(_count);
        AmountOnly(_count);
        left.Children.Add(Bar(Btn("_Split", () => Run(Split), "PrimaryButton", 110), Btn("_Make bills", MakeNow, null, 130)));
        left.Children.Add(Caption("Item-wise: give each quantity of the order to a bill in the grid, then Make bills."));
        left.Children.Add(Card(_alloc, new Thickness(0, 8, 0, 0)));

        var right = new DockPanel();
        var bar = Bar(Btn("_Payment", Payment, null, 120), Btn("_Customers / points", Customers, null, 180),
            Btn("_FINALISE", Finalise, "PrimaryButton", 130), Btn("_Close", Close, null, 110));
        DockPanel.SetDock(bar, Dock.Bottom);
        right.Children.Add(bar);
        DockPanel.SetDock(_info, Dock.Bottom);
        right.Children.Add(_info);
        right.Children.Add(Card(_bills));
        Layout(left, right, 460);

        // Picking a table reloads it, which throws away any split in progress.
        _table.SelectionChanged += (_, _) => { if (_table.SelectedItem is TableRow t) Run(() => Load(t.Id)); };
    }

    private sealed record TableRow(int Id, string Name);

    private static string NewToken() => System.Guid.NewGuid().ToString("N");

    protected override void OnLoad()
    {
        // Checked before the table list is read, so an older database stops the window here.
        if (!Sales.Available26) throw new InventoryException("The database has not been updated yet (update 8).");
        _table.ItemsSource = SplitBills.RunningTables().Rows.Cast<DataRow>()
            .Select(r => new TableRow(Db.Int(r["ID"]), Db.Str(r["TableName"]))).ToList();
    }

    /// <summary>Picks the running table by its name, as a tap on the list does.</summary>
    internal void Choose(string table)
    {
        // Choose can be called before the window has loaded; filling the list first gives the
        // lookup something to search.
        if (_table.Items.Count == 0) OnLoad();
        // The first running table whose name matches exactly is selected, which raises
        // SelectionChanged and loads it.
        _table.SelectedItem = _table.Items.Cast<TableRow>().FirstOrDefault(t => t.Name == table)
            ?? throw new InventoryException("Table " + table + " has no open order.");
    }

    /// <summary>
    /// Resets every piece of split state and the token, so bills of the previous table never carry
    /// over.
    /// </summary>
    private void Load(int tableId)
    {
        _tableId = tableId;
        _token = NewToken();
        _order = SplitBills.Order(tableId);
        _split = "";
        _made = new();
        _shares = new();
        _allocTable = null;
        _alloc.ItemsSource = null;
        Show();
    }

    /// <summary>Splits the table's order in the given way into n bills or shares.</summary>
    internal void Mode(string mode, int n)
    {
        _mode.SelectedItem = mode;
        _count.Text = n.ToString(CultureInfo.InvariantCulture);
        Split();
    }

    private void Split()
    {
        if (_tableId == 0) throw new InventoryException("Choose the table.");
        // A null selection casts to null, so the ?? throws.
        _split = (string)_mode.SelectedItem ?? throw new InventoryException("Choose how the bill is split.");
        // For EQUAL and TAX no range is checked here, and the TAX branch does not use _n.
        _n = (int)Num(_count, "Bills");
        _made = new();
        _shares = new();
        _allocTable = null;
        if (_split == "EQUAL")
        {
            var (invoice, shares) = SplitBills.Equal(_order, _n);
            _made = new List<SplitBill> { invoice };
            _shares = shares;
        }
        else if (_split == "TAX")
        {
            _made = SplitBills.ByTaxCategory(_order);
        }
        else
        {
            // Only the item-wise split is limited to 2 to 10 bills, because each bill becomes a
            // grid column.
            if (_n < 2 || _n > 10) throw new InventoryException("Split into 2 to 10 bills.");
            _allocTable = new DataTable();
            _allocTable.Columns.Add("_id", typeof(int));
            _allocTable.Columns.Add("Item");
            _allocTable.Columns.Add("Qty", typeof(int));
            // With _n = 3 the columns are _id, Item, Qty, Bill 1, Bill 2 and Bill 3.
            for (int b = 1; b <= _n; b++) _allocTable.Columns.Add("Bill " + b, typeof(int));
            foreach (var i in _order)
            {
                // One row per order line, keyed by DetailId; two lines with the same name get
                // separate rows.
                var row = _allocTable.Rows.Add(i.DetailId, i.Name, i.Qty);
                for (int b = 1; b <= _n; b++) row["Bill " + b] = 0;
            }
            // Item and Qty are fixed; the user edits only the Bill columns.
            _allocTable.Columns["Item"].ReadOnly = true;
            _allocTable.Columns["Qty"].ReadOnly = true;
        }
        // For EQUAL and TAX this is null, which empties the allocation grid.
        _alloc.ItemsSource = _allocTable?.DefaultView;
        Show();
    }

    /// <summary>Gives a quantity of an ordered item to a bill of an item-wise split.</summary>
    internal void Allocate(string item, int bill, int qty)
    {
        // Needs an item-wise split; the first row with that item name is used, and the bill must
        // be 1 to _n because only those columns exist.
        var row = _allocTable?.Rows.Cast<DataRow>().FirstOrDefault(r => Db.Str(r["Item"]) == item)
            ?? throw new InventoryException(item + " is not on the order of an item-wise split.");
        row["Bill " + bill] = qty;
    }

    /// <summary>What the last Make bills showed: why the bills were refused, or "" when they were made.</summary>
    internal string Info { get; private set; } = "";

    /// <summary>
    /// Info is cleared first and set to the message before the rethrow, so Run still reports the
    /// error and a caller can read why the bills were refused.
    /// </summary>
    internal void MakeNow()
    {
        Info = "";
        Run(() =>
        {
            try { Make(); }
            catch (System.Exception e) { Info = e.Message; throw; }
        });
    }

    /// <summary>
    /// Builds the item-wise bills from the grid. A bill made again keeps its customer and points,
    /// and its payment while its amount stays the same.
    /// </summary>
    private void Make()
    {
        if (_allocTable == null) throw new InventoryException("Choose an item-wise split first.");
        // Commits a cell still being edited, so a value the user has just typed counts.
        _alloc.CommitEdit(DataGridEditingUnit.Row, true);
        // Maps each DetailId to n quantities, with index 0 for Bill 1: a row with Bill 1 = 3 and
        // Bill 2 = 1 gives [3, 1]. A cell that is not an int counts as 0.
        var alloc = _allocTable.Rows.Cast<DataRow>().ToDictionary(r => (int)r["_id"],
            r => Enumerable.Range(1, _n).Select(b => r["Bill " + b] is int q ? q : 0).ToArray());
        var made = SplitBills.ItemWise(_order, _n, alloc);
        foreach (var b in made)
        {
            // Bills are matched by number, so bill 2 made again inherits from the old bill 2.
            var old = _made.FirstOrDefault(x => x.No == b.No);
            if (old == null) continue;
            b.Loyalty = old.Loyalty;
            b.Customer = old.Customer;
            // The payment is kept only on an exact amount match: a bill that stays at 450.00 keeps
            // it, while one moving to 460.00 keeps the payment fields ItemWise gave it.
            if (old.Payable == b.Payable)
            {
                b.Payments = old.Payments;
                b.Tendered = old.Tendered;
                b.Change = old.Change;
                b.CreditCustomer = old.CreditCustomer;
            }
        }
        _made = made;
        Show();
    }

    /// <summary>The bills of the split, or the shares of an equal split.</summary>
    private List<SplitBill> Parts() => _split == "EQUAL" ? _shares : _made;

    /// <summary>The bill (or share) numbered n, from 1.</summary>
    internal SplitBill Bill(int n) => Parts()[n - 1];

    /// <summary>What bill (or share) n charges, after the points used on it.</summary>
    internal decimal Amount(int n) => Charges()[n - 1];

    /// <summary>
    /// Index i matches Parts()[i]. An equal split takes its amounts from ShareAmounts over the
    /// invoice and the shares, or an empty list before any split; the other modes use each bill's
    /// Payable.
    /// </summary>
    private List<decimal> Charges() => _split == "EQUAL"
        ? (_shares.Count == 0 ? new List<decimal>() : SplitBills.ShareAmounts(_made[0], _shares))
        : _made.Select(b => b.Payable).ToList();

    /// <summary>
    /// Replaces the payment parts and zeroes tendered and change; CreditCustomer is left as it was.
    /// </summary>
    internal void SetPayment(int n, params PayPart[] parts)
    {
        var b = Bill(n);
        b.Payments = parts.ToList();
        b.Tendered = 0;
        b.Change = 0;
        Show();
    }

    /// <summary>
    /// An empty plan counts as no plan, and the customer is looked up from the plan's primary line;
    /// WithCharges then clears payments that no longer fit.
    /// </summary>
    internal void SetLoyalty(int n, LoyaltyPlan plan)
    {
        WithCharges(() =>
        {
            var b = Bill(n);
            b.Loyalty = plan == null || plan.Lines.Count == 0 ? null : plan;
            b.Customer = b.Loyalty?.Primary == null ? null : Sales.CustomerById(b.Loyalty.Primary.CustomerId);
        });
    }

    /// <summary>A change of points changes what bills charge; a payment no longer matching its bill is cleared.</summary>
    private void WithCharges(System.Action change)
    {
        // Snapshots are compared index by index, so any part whose charge moved loses its payment,
        // not only the bill that changed: if ShareAmounts spreads a discount, every share that
        // shifts is cleared.
        var before = Charges();
        change();
        var after = Charges();
        for (int i = 0; i < Parts().Count; i++)
        {
            if (before[i] == after[i]) continue;
            // A null payment list is shown as "Cash (full)".
            Parts()[i].Payments = null;
            Parts()[i].Tendered = Parts()[i].Change = 0;
        }
        Show();
    }

    private int Picked()
    {
        // The upper bound also catches a selection left over from a grid that has since been
        // rebuilt.
        if (_bills.SelectedIndex < 0 || _bills.SelectedIndex >= Parts().Count)
        {
            MessageBox.Show(this, "Select a bill first.", Title);
            return 0;
        }
        return _bills.SelectedIndex + 1;
    }

    private void Payment()
    {
        int n = Picked();
        if (n == 0) return;
        var b = Bill(n);
        // The window is given the charge after points, not the bill's raw amount.
        var w = new SplitPaymentWindow(Amount(n), b.Customer, "", 0m, 0m) { Owner = this };
        if (w.ShowDialog() != DialogResult.OK) return;
        b.Payments = w.Parts;
        b.Tendered = w.Tendered;
        b.Change = w.Change;
        // The credit customer is kept only when some part has mode 2; otherwise it is cleared.
        b.CreditCustomer = w.Parts.Any(p => p.Mode == 2) ? w.CreditCustomer : null;
        Show();
    }

    private void Customers()
    {
        int n = Picked();
        if (n == 0) return;
        var b = Bill(n);
        // Points the same customers use on the other bills of the split.
        var otherUse = new Dictionary<int, decimal>();
        // Sums points per customer over every other part: customer 7 using 100 on bill 1 and 50 on
        // bill 3 gives otherUse[7] = 150 when bill 2 is picked.
        foreach (var other in Parts().Where(x => x != b))
            foreach (var l in other.Loyalty?.Lines ?? new List<LoyaltyLine>())
                otherUse[l.CustomerId] = (otherUse.TryGetValue(l.CustomerId, out var u) ? u : 0) + l.PointsUsed;
        // A share's amounts are the invoice's divided by the share count, so 1000 over 4 shares
        // gives 250, rounded by R2 before it is passed on.
        decimal exact = _split == "EQUAL" ? _made[0].Exact / _shares.Count : b.Exact;
        decimal beforeTax = _split == "EQUAL" ? _made[0].BeforeTax / _shares.Count : b.BeforeTax;
        var w = new LoyaltyWindow(Sales.R2(exact), Sales.R2(beforeTax), b.Loyalty, otherUse, (_split == "EQUAL" ? "share " : "bill ") + n) { Owner = this };
        if (w.ShowDialog() != DialogResult.OK) return;
        SetLoyalty(n, w.Plan);
    }

    internal void FinaliseNow() => Finalise();

    /// <summary>How many bills (or shares) the split has made so far.</summary>
    internal int Results => Parts().Count;

    private void Finalise()
    {
        // With nothing split there is nothing to save.
        if (Parts().Count == 0) { MessageBox.Show(this, "Split the order first.", Title); return; }
        List<int> ids = null;
        // Run returns false when the save throws, and Saved then keeps its previous ids.
        if (!Run(() => ids = SplitBills.Finalize(_tableId, _split, _order, _made, _shares, _token))) return;
        Saved = ids;
        MessageBox.Show(this, "Saved: " + ids.Count + " bill(s).", Title);
        // Receipts follow only when AfterSave is enabled.
        if (AfterSave.Enabled) AfterSave.Receipts(this, ids);
    }

    /// <summary>Sets the widths of the allocation grid's columns: "50*0 150*1" gives column 0 fifty
    /// and column 1 a hundred and fifty star parts.</summary>
    internal static void DriveGrid(SplitBillWindow w, string widths)
    {
        // Each space-separated entry is "width*column"; a column beyond the grid is skipped, and
        // an entry without '*' or with text that is not a number throws.
        foreach (var part in widths.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var p = part.Split('*');
            int column = int.Parse(p[1], CultureInfo.InvariantCulture);
            if (column < w._alloc.Columns.Count)
                w._alloc.Columns[column].Width = new DataGridLength(double.Parse(p[0], CultureInfo.InvariantCulture), DataGridLengthUnitType.Star);
        }
    }

    private void Show()
    {
        var t = new DataTable();
        // The first column is headed Share for an equal split and Bill otherwise.
        t.Columns.Add(_split == "EQUAL" ? "Share" : "Bill", typeof(int));
        t.Columns.Add("Items");
        t.Columns.Add("Amount", typeof(decimal));
        t.Columns.Add("Customer");
        t.Columns.Add("Points used", typeof(decimal));
        t.Columns.Add("Payment");
        var charges = Charges();
        for (int i = 0; i < Parts().Count; i++)
        {
            var b = Parts()[i];
            // Shares list no items, only their fraction, such as "1/3 of the bill".
            var lines = _split == "EQUAL" ? "1/" + _shares.Count + " of the bill" : string.Join(", ", b.Lines.Select(l => $"{l.Qty} x {l.Item.Name}"));
            var pay = b.Payments == null ? "Cash (full)" : string.Join(" + ", b.Payments.Select(p => Sales.PayName(p.Mode.ToString(CultureInfo.InvariantCulture)) + " " + Fmt(p.Amount)));
            // charges[i] is used rather than Payable, so shares show their share amount and bills
            // show their amount after points.
            t.Rows.Add(b.No, lines, charges[i], b.Customer?.Name ?? "", b.Loyalty?.PointsUsed ?? 0, pay);
        }
        _bills.ItemsSource = t.DefaultView;
        // Totals every open line at its full quantity through SplitLine and rounds with R2.
        _info.Text = _tableId == 0 ? "" : _order.Count + " open line(s), total " + Stock.Money(Sales.R2((decimal)_order.Sum(i => new SplitLine(i, i.Qty).Total)));
    }
}
