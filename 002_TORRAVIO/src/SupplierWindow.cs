/*
 * Two windows let a user keep a supplier list, see the balance owed to each and record payments
 * against a supplier. The list window fills its grid from Stock and loads a row into the edit
 * fields on double-click. The chosen supplier's ID is kept in _id, and the payment and ledger
 * windows open only once it is set. The payment window shows the current amount owed, saves one
 * payment through Stock.PaySupplier and then refreshes that amount.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>Maintain suppliers, see what each is owed and record payments.</summary>
public sealed class SuppliersWindow : InvWindow
{
    readonly DataGrid _grid;
    readonly TextBox _name = new() { MaxLength = 100 }, _phone = new() { MaxLength = 30 }, _address = new() { MaxLength = 255 }, _gstin = new() { MaxLength = 20, CharacterCasing = System.Windows.Controls.CharacterCasing.Upper }, _opening = new() { Text = "0" };
    readonly CheckBox _active = new() { Content = "Active", IsChecked = true, Margin = new Thickness(2, 10, 0, 0) };
    /// <summary>
    /// ID of the supplier loaded into the fields; 0 means none is picked, and Pay and Ledger refuse
    /// to open until it is set.
    /// </summary>
    int _id;

    public SuppliersWindow() : base("SUPPLIERS", "Suppliers, amounts owed, payments and ledger", "\uE716", 1150, 720)
    {
        _grid = Grid(readOnly: true);
        var detail = new StackPanel();
        detail.Children.Add(H2("Supplier"));
        detail.Children.Add(Label("NAME")); detail.Children.Add(_name); detail.Children.Add(Label("PHONE")); detail.Children.Add(_phone);
        detail.Children.Add(Label("ADDRESS")); detail.Children.Add(_address); detail.Children.Add(Label("GSTIN (optional)")); detail.Children.Add(_gstin);
        detail.Children.Add(Label("OPENING BALANCE OWED (before using RetailKey Dine)")); detail.Children.Add(_opening); detail.Children.Add(_active);
        detail.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton"), Btn("_New", Clear), Btn("_Close", () => Close())));
        detail.Children.Add(Bar(Btn("_Pay supplier...", Pay, "SuccessButton", 150), Btn("_Ledger", Ledger, "InfoButton")));
        var list = new DockPanel();
        var list_head = H2("Suppliers and amount owed now"); DockPanel.SetDock(list_head, System.Windows.Controls.Dock.Top); list.Children.Add(list_head);
        var hint = Caption("Double-click a supplier to change it, pay it or see its ledger."); DockPanel.SetDock(hint, System.Windows.Controls.Dock.Bottom); list.Children.Add(hint);
        list.Children.Add(_grid); _grid.MouseDoubleClick += (_, _) => Pick();
        Layout(detail, Card(list), 400);
    }

    protected override void OnLoad() => Reload();

    void Reload()
    {
        var t = new DataTable();
        // ID is typed int so the (int)row["ID"] cast in Pick works, and Owed is decimal so it
        // sorts as a number, not as text.
        t.Columns.Add("ID", typeof(int)); t.Columns.Add("Supplier"); t.Columns.Add("Phone"); t.Columns.Add("GSTIN"); t.Columns.Add("Active"); t.Columns.Add("Owed", typeof(decimal));
        // Stock.SupplierBalance is called once per supplier row.
        foreach (var supplier in Stock.Suppliers(false)) t.Rows.Add(supplier.Id, supplier.Name, supplier.Phone, supplier.Gstin, supplier.Active ? "Yes" : "No", Stock.SupplierBalance(supplier.Id));
        _grid.ItemsSource = t.DefaultView;
    }

    void Pick()
    {
        if (_grid.SelectedItem is not DataRowView row) return;
        // First throws InvalidOperationException if no supplier with the row's ID is returned, for
        // example one removed since the last Reload.
        var s = Stock.Suppliers(false).First(x => x.Id == (int)row["ID"]);
        _id = s.Id; _name.Text = s.Name; _phone.Text = s.Phone; _address.Text = s.Address; _gstin.Text = s.Gstin; _opening.Text = Fmt(s.Opening); _active.IsChecked = s.Active;
    }

    /// <summary>
    /// Resetting _id to 0 detaches the fields from the last picked supplier, and the opening
    /// balance goes back to "0".
    /// </summary>
    void Clear() { _id = 0; _name.Text = _phone.Text = _address.Text = _gstin.Text = ""; _opening.Text = "0"; _active.IsChecked = true; _name.Focus(); }

    void Save()
    {
        // The result of SaveSupplier is stored in _id, so after a new supplier is saved, later
        // saves, Pay and Ledger act on it. The grid reloads only when Run returns true.
        if (Run(() => _id = Stock.SaveSupplier(new Supplier(_id, _name.Text, _phone.Text, _address.Text, _gstin.Text, Num(_opening, "Opening balance"), _active.IsChecked == true)), "Supplier saved.")) Reload();
    }

    void Pay()
    {
        if (_id == 0) { MessageBox.Show(this, "Double-click the supplier to pay first.", Title); return; }
        new SupplierPaymentWindow(_id).ShowDialog();
        // The grid reloads after the dialog closes so the Owed column shows any payment just
        // recorded.
        Reload();
    }

    void Ledger()
    {
        if (_id == 0) { MessageBox.Show(this, "Double-click the supplier first.", Title); return; }
        new InventoryReportsWindow(InventoryReportsWindow.Kind.SupplierLedger, _id).ShowDialog();
    }
}

/// <summary>Record an amount paid to a supplier.</summary>
public sealed class SupplierPaymentWindow : InvWindow
{
    readonly int _supplier;
    readonly TextBlock _due = new() { FontSize = 18, Margin = new Thickness(2, 4, 0, 0) };
    readonly TextBox _amount = new(), _note = new() { MaxLength = 200 };
    readonly ComboBox _mode = Combo(new object[] { "CASH", "UPI", "BANK TRANSFER", "CHEQUE" });
    readonly DatePicker _date = new() { SelectedDate = DateTime.Today, MinHeight = 40 };
    /// <summary>
    /// Created once per window and passed on every save attempt, so a retry after a failed save
    /// sends the same token.
    /// </summary>
    readonly string _token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Set only after a successful save and never cleared, so this window records at most one
    /// payment.
    /// </summary>
    bool _saved;

    public SupplierPaymentWindow(int supplierId) : base("SUPPLIER PAYMENT", "Pay an amount owed to a supplier", "\uE8C7", 560, 620)
    {
        _supplier = supplierId;
        SizeToContent = SizeToContent.Height;
        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        body.Children.Add(_due);
        body.Children.Add(Label("AMOUNT PAID")); body.Children.Add(_amount);
        body.Children.Add(Label("PAID BY")); body.Children.Add(_mode);
        body.Children.Add(Label("DATE")); body.Children.Add(_date);
        body.Children.Add(Label("NOTE (e.g. UTR / cheque number)")); body.Children.Add(_note);
        body.Children.Add(Bar(Btn("_Save payment", Save, "PrimaryButton", 150), Btn("_Close", () => Close())));
        Content = body;
        // Starts on the first payment mode, so SelectedItem is not null unless the user clears the
        // selection.
        _mode.SelectedIndex = 0;
    }

    protected override void OnLoad()
    {
        // Also called after a successful save, so the owed text shows the balance after the
        // payment.
        var s = Stock.Suppliers(false).First(x => x.Id == _supplier);
        _due.Text = s.Name + ": owed " + Stock.Money(Stock.SupplierBalance(_supplier));
    }

    void Save()
    {
        if (_saved) { MessageBox.Show(this, "This payment has already been saved.", Title); return; }
        // Approval is asked before anything is saved, and the save stops if Users.Approve returns
        // false.
        if (!Users.Approve(this, "Pay a supplier", "OTHER")) return;
        // A cleared date falls back to today.
        if (Run(() => Stock.PaySupplier(_supplier, Num(_amount, "Amount"), _mode.SelectedItem as string, _date.SelectedDate ?? DateTime.Today, _note.Text, _token), "Payment saved.")) { _saved = true; OnLoad(); }
    }
}
