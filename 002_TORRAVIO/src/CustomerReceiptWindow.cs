using System.Data;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// Money received from a customer who took credit (20b). Search a customer by name or by mobile, see what they owe,
/// and the payment is recorded against it.
/// </summary>
public sealed class CustomerReceiptWindow : InvWindow
{
    private int _customer;
    private string _token;                              // one per opened screen, against double posting
    private readonly TypeAssistBox _who = new();
    private readonly TextBlock _due = new() { FontSize = 18, Margin = new System.Windows.Thickness(2, 8, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap };
    private readonly TextBox _amount = new();
    private readonly TextBox _note = new() { MaxLength = 200 };
    private readonly ComboBox _mode = Combo("CASH", "UPI", "CARD", "CHEQUE");   // how this receipt was paid (20b)
    private readonly DatePicker _date = new() { SelectedDate = DateTime.Today, MinHeight = 40 };
    private readonly DataGrid _bills = Grid();          // the customer's credit bills, to be paid bill by bill
    private List<Customer> _owing = [];

    public CustomerReceiptWindow(int customerId = 0) : base("CREDIT COLLECTION", "Payment received from a customer for credit bills", "\uE8C7", 980, 680)
    {
        // One token for the whole life of this screen. Every save sends it to Sales.Receive and it
        // is not renewed after a successful save. Only NewToken replaces it.
        _token = Guid.NewGuid().ToString("N");
        _customer = customerId;
        StackPanel form = new();
        form.Children.Add(H2("Receive a payment"));
        form.Children.Add(Label("CUSTOMER (type part of the name or mobile)")); form.Children.Add(_who);
        form.Children.Add(_due);
        form.Children.Add(Label("AMOUNT RECEIVED")); form.Children.Add(_amount);
        form.Children.Add(Label("PAID BY")); form.Children.Add(_mode);
        form.Children.Add(Label("DATE")); form.Children.Add(_date);
        form.Children.Add(Label("NOTE (e.g. UPI reference, cheque number)")); form.Children.Add(_note);
        form.Children.Add(Bar(Btn("_Save receipt", Save, style: "PrimaryButton", width: 150),
                              Btn("_Close", Close, width: 110)));

        // The open credit BILLS of this customer (21b): a selected bill is the one the payment goes to.
        DockPanel bills = new();
        TextBlock billsTitle = H2("Credit bills of this customer - select a bill to pay it first");
        DockPanel.SetDock(billsTitle, Dock.Top);
        bills.Children.Add(billsTitle);
        bills.Children.Add(_bills);
        Layout(form, Card(bills), 420);
        _mode.SelectedIndex = 0;
        _who.Committed += (_, _) =>
        {
            // The match is on the "Name (Mobile)" label text, and the first equal label wins. If
            // the text matches no customer, the previous customer stays chosen.
            Customer? typed = _owing.FirstOrDefault(x => Label(x) == _who.ChosenText);
            if (typed != null)
            {
                _customer = typed.Id;
                ShowCustomer();
                _amount.Focus();
            }
        };
        KeyGesture(Key.S, Save);
    }

    private static string Label(Customer c) => c.Name + " (" + c.Mobile + ")";

    protected override void OnLoad()
    {
        if (!Sales.Available)
        {
            throw new InventoryException("The database has not been updated yet (update 7). Restart the RetailKey Dine service.");
        }
        // The customer list is read once, here, with an empty filter. Customers added after the
        // screen opens are not offered.
        _owing = Sales.Customers("").ToList();
        _who.SetItems(_owing.Select(Label));
        // A customerId of 0 means nothing is preselected. An id not found leaves the box empty,
        // and ShowCustomer then returns without showing anything.
        if (_customer != 0)
        {
            Customer? c = Sales.CustomerById(_customer);
            if (c != null)
            {
                _who.ChooseText(Label(c));
            }
            ShowCustomer();
        }
    }

    private void ShowCustomer()
    {
        Customer? c = Sales.CustomerById(_customer);
        if (c == null)
        {
            return;
        }
        decimal due = Sales.Balance(_customer);
        _due.Text = c.Name + " owes " + Stock.Money(due);
        // The amount is prefilled with the whole balance in invariant format, e.g. 1250.5 becomes
        // "1250.50". A zero or negative balance leaves it empty.
        _amount.Text = due > 0 ? due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "";
        // Where the database has it, show how much is still open of each credit bill.
        if (Sales.Available28)
        {
            DataTable table = new();
            // This hidden column carries the transaction id that ChosenBills reads. The
            // CreditBills fallback table is not built here, and ChosenBills returns null when it
            // lacks this column.
            table.Columns.Add("_tran", typeof(int));
            table.Columns.Add("Bill"); table.Columns.Add("Date"); table.Columns.Add("Credit", typeof(decimal));
            table.Columns.Add("Paid", typeof(decimal)); table.Columns.Add("Due", typeof(decimal));
            foreach (Sales.OpenBill bill in Sales.OpenCreditBills(_customer))
            {
                table.Rows.Add(bill.TranId, bill.BillNo, bill.Date == DateTime.MinValue ? "" : bill.Date.ToString("dd/MM/yyyy"), bill.Credit, bill.Paid, bill.Due);
            }
            _bills.ItemsSource = table.DefaultView;
            return;
        }
        _bills.ItemsSource = Sales.CreditBills(_customer).DefaultView;
    }

    /// <summary>the chosen bill's id, when a bill row is selected</summary>
    private List<int>? ChosenBills()
    {
        // Null means no particular bill is chosen.
        if (_bills.SelectedItem is not DataRowView row || !row.Row.Table.Columns.Contains("_tran"))
        {
            return null;
        }
        return [Db.Int(row["_tran"])];
    }

    private void Save()
    {
        if (_customer == 0)
        {
            MessageBox.Show(this, "Choose the customer.", Title);
            return;
        }
        // Due and the prefilled amount are refreshed only when Run reports success.
        if (Run(() => Sales.Receive(_customer, Num(_amount, "Amount"), _mode.SelectedItem as string, _date.SelectedDate ?? DateTime.Today, _note.Text, _token, ChosenBills()), "Receipt saved."))
        {
            ShowCustomer();
        }
    }

    /// <summary>Fill in the amount received and how it was paid.</summary>
    internal void Enter(string amount, string mode)
    {
        _amount.Text = amount;
        _mode.SelectedItem = mode;
    }
    /// <summary>Select a specific bill of the customer (21b) by its bill number as shown on screen.</summary>
    internal void ChooseBill(string billNo)
    {
        foreach (DataRowView row in _bills.Items)
        {
            // Rows are matched on the displayed bill text. If several rows match, the last one
            // stays selected.
            if (Convert.ToString(row["Bill"]) == billNo)
            {
                _bills.SelectedItem = row;
            }
        }
    }
    /// <summary>Post without the button, for tests of credit collection.</summary>
    internal void SaveNow() => Save();
    /// <summary>A fresh posting token, as when the screen is opened afresh - for a test of posting twice.</summary>
    internal void NewToken() => _token = Guid.NewGuid().ToString("N");
}
