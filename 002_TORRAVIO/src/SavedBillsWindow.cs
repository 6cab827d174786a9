/*
 * Lists saved counter and table bills (TranType 2 and 3), either by date range or by bill number,
 * and runs per-bill actions on the selected row. Reload rebuilds the grid's DataTable from
 * tblTranMaster and tblRefund. Each action takes the selected bill's ID through Picked, checks for
 * a refusal reason and an approval where needed, opens a dialog, then reloads and usually
 * reselects the same bill. Change, Refund and RefundStatus set Sales.ApprovedThisAction only while
 * their dialog is open and clear it in a finally block.
 */
namespace TORRAVIO;

using System.Data;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

/// <summary>Saved bills of a date range or a bill number - duplicate copy, reprint-free change, refund - MAS-MENU-A22.</summary>
public sealed class SavedBillsWindow : InvWindow
{
    private readonly DatePicker _from = new() { SelectedDate = DateTime.Today, MinHeight = 40 };
    private readonly DatePicker _to = new() { SelectedDate = DateTime.Today, MinHeight = 40 };
    private readonly TextBox _billNo = new();
    private readonly DataGrid _grid = Grid(true);
    private readonly TextBlock _rule = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    public SavedBillsWindow() : base("SAVED BILLS", "Duplicate copy, change or refund a saved bill", "\uE7C3", 1200, 720)
    {
        var root = new DockPanel { Margin = new Thickness(20) };
        var top = new WrapPanel();
        top.Children.Add(new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        top.Children.Add(_from);
        top.Children.Add(new TextBlock { Text = "to", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 6, 0) });
        top.Children.Add(_to);
        top.Children.Add(new TextBlock { Text = "Bill no", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) });
        _billNo.MinWidth = 110;
        top.Children.Add(_billNo);
        top.Children.Add(Btn("_Show", Reload, "PrimaryButton", 110));
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bar = Bar(Btn("_Duplicate copy", Duplicate, null, 150), Btn("_Payments", Payments, null, 120), Btn("_Change bill", Change, null, 140), Btn("_Refund", Refund, null, 120), Btn("Refund s_tatus", RefundStatus, null, 150), Btn("_Close", Close, null, 110));
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        _rule.Text = "Change: administrator, only on the bill's own day and before the day is closed, with a reason - the bill before and after is kept. Older bills: refund (administrator, reason). A duplicate copy changes nothing and is marked DUPLICATE.";
        DockPanel.SetDock(_rule, Dock.Bottom);
        root.Children.Add(_rule);
        // Added last, so the DockPanel gives the grid card all the space left between the top row
        // and the bottom bar and rule text.
        root.Children.Add(Card(_grid, new Thickness(0, 12, 0, 0)));
        Content = root;
        _billNo.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Reload(); };
    }

    protected override void OnLoad()
    {
        if (!Sales.Available) throw new InventoryException("The database has not been updated yet (update 7).");
        Reload();
    }

    private void Reload()
    {
        // The _id column holds tblTranMaster.ID, so the actions can find the bill; the other
        // columns are display text.
        var t = new DataTable();
        t.Columns.Add("_id", typeof(int));
        t.Columns.Add("Bill no");
        t.Columns.Add("Date");
        t.Columns.Add("Type");
        t.Columns.Add("Table");
        t.Columns.Add("Payment");
        t.Columns.Add("Customer");
        t.Columns.Add("Total", typeof(decimal));
        t.Columns.Add("Copies", typeof(int));
        t.Columns.Add("State");
        var number = _billNo.Text.Trim();
        // A typed bill number overrides the dates. Otherwise the range starts at the beginning of
        // the From day and stops just before midnight after the To day, so From and To both set to
        // today cover all of today. An empty picker counts as today.
        var rows = number != ""
            ? Db.Read("SELECT * FROM tblTranMaster WHERE TranType IN (2,3) AND BillNo=? ORDER BY ID DESC", number)
            : Db.Read("SELECT * FROM tblTranMaster WHERE TranType IN (2,3) AND BillDate>=? AND BillDate<? ORDER BY ID DESC",
                (_from.SelectedDate ?? DateTime.Today).Date, (_to.SelectedDate ?? DateTime.Today.Date).Date.AddDays(1));
        // All refunded TranIDs are read once into a set, so each row's check is a lookup. Refunded
        // wins over Changed, and a bill with neither shows an empty state.
        var ids = new HashSet<int>(Db.Read("SELECT TranID FROM tblRefund").Rows.Cast<DataRow>().Select(r => Db.Int(r["TranID"])));
        foreach (DataRow r in rows.Rows)
        {
            var id = Db.Int(r["ID"]);
            var note = ids.Contains(id) ? "Refunded" : r["ModifiedAt"] == DBNull.Value ? "" : "Changed " + Convert.ToDateTime(r["ModifiedAt"]).ToString("HH:mm");
            // TranType 3 shows as Table and anything else as Counter. The table name costs one
            // extra query per row, and the customer cell joins name and number, then trims the
            // result.
            t.Rows.Add(id, Db.Str(r["BillNo"]), Convert.ToDateTime(r["BillDate"]).ToString("dd/MM/yyyy"),
                Db.Int(r["TranType"]) == 3 ? "Table" : "Counter",
                Db.Str(Db.ReadScalar("SELECT TOP 1 TableName FROM tblTableName WHERE ID=?", Db.Int(r["TableIDNo"]))),
                Sales.PayName(Db.Str(r["PaymentMode"])), (Db.Str(r["customer_name"]) + " " + Db.Str(r["customer_no"])).Trim(),
                Db.Dec(r["GrandTotal"]), Db.Int(r["PrintCount"]), note);
        }
        _grid.ItemsSource = t.DefaultView;
    }

    /// <summary>
    /// 0 means no row is selected; every action except RefundStatus answers it with "Select a bill
    /// first".
    /// </summary>
    private int Picked() => _grid.SelectedItem is DataRowView row ? (int)row["_id"] : 0;

    // The payments taken for this bill (and any split) - LOY-INFO.
    private void Payments()
    {
        var id = Picked();
        if (id == 0) { MessageBox.Show(this, "Select a bill first.", Title); return; }
        new BillPaymentsWindow(id) { Owner = this }.ShowDialog();
    }

    private void Duplicate()
    {
        var id = Picked();
        if (id == 0) { MessageBox.Show(this, "Select a bill first.", Title); return; }
        // The grid is reloaded and the bill reselected only when Run returns true.
        if (Run(() => Sales.PrintDuplicate(id)))
        {
            Reload();
            Reselect(id);
        }
    }

    // Put the cursor back on the row that was just acted on, after the grid is refreshed - MAS-MENU-A22.
    private void Reselect(int id)
    {
        // The rows are scanned one by one; if the bill is not in the reloaded list, the selection
        // is left as the reload set it.
        for (var i = 0; i < _grid.Items.Count; i++)
            if (_grid.Items[i] is DataRowView row && (int)row["_id"] == id)
            {
                _grid.SelectedIndex = i;
                _grid.ScrollIntoView(row);
                return;
            }
    }

    private void Change()
    {
        var id = Picked();
        if (id == 0) { MessageBox.Show(this, "Select a bill first.", Title); return; }
        // WhyLocked returns a reason string when the bill cannot be changed and null when it can;
        // a reason is shown and nothing else happens.
        var locked = Sales.WhyLocked(id);
        if (locked is not null) { MessageBox.Show(this, locked, Title); return; }
        if (!Users.Approve(this, "Change saved bill " + Db.Str(Db.ReadScalar("SELECT BillNo FROM tblTranMaster WHERE ID=?", id)), "BILLCHANGE")) return;
        // The permission was just approved - let the window act on it (Sales.ApprovedThisAction).
        Sales.ApprovedThisAction = true;
        // The finally clears the flag even if the dialog throws, so the approval cannot carry over
        // to a later action. The grid reloads whether or not the bill changed.
        try { new BillChangeWindow(id).ShowDialog(); }
        finally { Sales.ApprovedThisAction = false; }
        Reload();
        Reselect(id);
    }

    // Give up, retry or write off a refund - SHFT-LC6.
    private void RefundStatus()
    {
        if (!Sales.Available30) { MessageBox.Show(this, "The database has not been updated yet (update 11).", Title); return; }
        if (!Users.Approve(this, "Refund status", "REFUND")) return;
        Sales.ApprovedThisAction = true;
        // This passes Picked() without a selection check, so 0 goes to RefundStatusWindow when no
        // row is selected.
        try { new RefundStatusWindow(Picked()).ShowDialog(); }
        finally { Sales.ApprovedThisAction = false; }
        Reload();
    }

    private void Refund()
    {
        var id = Picked();
        if (id == 0) { MessageBox.Show(this, "Select a bill first.", Title); return; }
        // Refund follows the same order as Change: approval for REFUND is asked only after
        // WhyNoRefund returns null.
        var refused = Sales.WhyNoRefund(id);
        if (refused is not null) { MessageBox.Show(this, refused, Title); return; }
        if (!Users.Approve(this, "Refund bill " + Db.Str(Db.ReadScalar("SELECT BillNo FROM tblTranMaster WHERE ID=?", id)), "REFUND")) return;
        Sales.ApprovedThisAction = true;
        try
        {
            // The refund window (partial / full, how the money goes back, stock back) - LOY-REFUND.
            // On an older schema the old single screen stays.
            if (Sales.Available30) new RefundWindow(id).ShowDialog();
            else new LegacyRefundWindow(id).ShowDialog();
        }
        finally { Sales.ApprovedThisAction = false; }
        Reload();
        Reselect(id);
    }

    /// <summary>
    /// The bill-number search ignores the date pickers. Rows come newest first, so index 0 is the
    /// highest ID with that number.
    /// </summary>
    internal void Select(string billNo)
    {
        _billNo.Text = billNo;
        Reload();
        if (_grid.Items.Count > 0) _grid.SelectedIndex = 0;
    }
}
