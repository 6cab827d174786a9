/*
 * Edits customers and lists them with their credit position. The constructor builds a form beside
 * a searchable grid. Typing in the search box rebuilds the grid through Reload, and
 * double-clicking a row loads that customer into the form through Pick and Show, which set _id.
 * Save, Receive and Ledger all work on _id, so a customer must be shown or saved first. After Save
 * and Receive, the grid and the form are refreshed so balances and points reflect the new posting.
 */
using System.Data;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// Customers, and credit. The customer is kept by mobile number, with what they owe, their points and spending;
/// from here a payment for credit bills is received and the customer's ledger is opened.
/// </summary>
public sealed class CustomersWindow : InvWindow
{
    /// <summary>
    /// 0 means the form holds a new, unsaved customer. Save stores the id that Sales.SaveCustomer
    /// returns here, and Receive and Ledger refuse to open while it is 0.
    /// </summary>
    private int _id;
    private readonly TextBox _search = new();
    private readonly TextBox _name = new() { MaxLength = 60 };
    private readonly TextBox _mobile = new() { MaxLength = 10 };
    private readonly TextBox _address = new() { MaxLength = 120 };
    private readonly TextBox _notes = new() { MaxLength = 200 };
    private readonly TextBox _limit = new();                       // maximum credit, per customer (24b)
    private readonly TextBlock _info = new() { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(2, 10, 0, 0), FontSize = 15 };
    private readonly DataGrid _grid = Grid();

    public CustomersWindow() : base("CUSTOMERS", "Customers, what they owe, their points and spending", "\uE716", 1180, 720)
    {
        StackPanel form = new();
        form.Children.Add(H2("Customer"));
        form.Children.Add(Label("MOBILE (10 digits - the customer's key)")); form.Children.Add(_mobile);
        form.Children.Add(Label("NAME")); form.Children.Add(_name);
        form.Children.Add(Label("ADDRESS (optional)")); form.Children.Add(_address);
        form.Children.Add(Label("NOTES (optional)")); form.Children.Add(_notes);
        // The limit box is added only under this condition, and Save checks the same condition
        // before calling SetCreditLimit, so the box is never parsed or written for other users.
        if (Sales.Available28 && Users.IsAdmin)                    // maximum credit, administrator (24b)
        {
            form.Children.Add(Label("CREDIT LIMIT (Rs, 0 = no limit; administrator)"));
            form.Children.Add(_limit);
        }
        form.Children.Add(_info);
        form.Children.Add(Bar(Btn("_Save", Save, style: "PrimaryButton", width: 110),
                              Btn("_New", Clear, width: 110),
                              Btn("_Close", Close, width: 110)));
        form.Children.Add(Bar(Btn("_Receive payment", Receive, width: 160),
                              Btn("_Ledger", Ledger, width: 110)));

        // The list beside the form: a search row on top, a hint below, and the customers.
        DockPanel list = new();
        DockPanel searchRow = new() { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        searchRow.Children.Add(new TextBlock { Text = "Search name or mobile:", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 0) });
        searchRow.Children.Add(_search);
        DockPanel.SetDock(searchRow, Dock.Top);
        list.Children.Add(searchRow);
        TextBlock hint = Caption("Double-click a customer to change it, take a payment or see the ledger.");
        DockPanel.SetDock(hint, Dock.Bottom);
        list.Children.Add(hint);
        list.Children.Add(_grid);
        _grid.MouseDoubleClick += (_, _) => Pick();
        // Each keystroke rebuilds the whole grid, including the all-time spending report and a
        // balance and points lookup for each listed customer.
        _search.TextChanged += (_, _) => Reload();

        Layout(form, Card(list), 420);
        KeyGesture(Key.S, Save);
    }

    protected override void OnLoad()
    {
        if (!Sales.Available)
        {
            throw new InventoryException("The database has not been updated yet (update 7). Restart the RetailKey Dine service.");
        }
        Reload();
        _mobile.Focus();
    }

    private void Reload()
    {
        DataTable table = new();
        table.Columns.Add("_id", typeof(int));
        table.Columns.Add("Customer");
        table.Columns.Add("Mobile");
        table.Columns.Add("Bills", typeof(int));
        table.Columns.Add("Spent", typeof(decimal));
        table.Columns.Add("Owes", typeof(decimal));
        table.Columns.Add("Points", typeof(decimal));
        table.Columns.Add("Last visit");
        // Spending over all time; 'Owes' is the customer's current balance.
        Dictionary<int, (int Bills, decimal Amount, DateTime Last)> spending = Reports.CustomerSpending(DateTime.MinValue, DateTime.MaxValue);
        foreach (Customer customer in Sales.Customers(_search.Text))
        {
            (int Bills, decimal Amount, DateTime Last) spent = spending.TryGetValue(customer.Id, out (int Bills, decimal Amount, DateTime Last) value) ? value : (0, 0m, DateTime.MinValue);
            table.Rows.Add(customer.Id, customer.Name, customer.Mobile, spent.Bills, spent.Amount, Sales.Balance(customer.Id), Sales.Points(customer.Id),
                           spent.Last == DateTime.MinValue ? "" : spent.Last.ToString("dd/MM/yyyy"));
        }
        _grid.ItemsSource = table.DefaultView;
    }

    private void Pick()
    {
        if (_grid.SelectedItem is not DataRowView row)
        {
            return;
        }
        // The id is read from the hidden _id column, typed int, and not from the displayed name or
        // mobile.
        Show(Sales.CustomerById((int)row["_id"]));
    }

    internal void Show(Customer? c)
    {
        if (c == null)
        {
            return;
        }
        _id = c.Id;
        _name.Text = c.Name;
        _mobile.Text = c.Mobile;
        _address.Text = c.Address;
        _notes.Text = c.Notes;
        decimal limit = Sales.CreditLimit(c.Id);
        // A limit of 0 means no limit, so it shows as an empty box. With the "0.##" format,
        // 5000.50 shows as "5000.5" and 5000 shows as "5000".
        _limit.Text = limit == 0 ? "" : limit.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _info.Text = $"Owes {Stock.Money(Sales.Balance(c.Id))}    Points {Sales.Points(c.Id):0.##}" + (limit > 0 ? "    Credit limit " + Stock.Money(limit) : "");
    }

    private void Clear()
    {
        // Resetting _id to 0 makes the next Save create a customer rather than update the one last
        // shown.
        _id = 0; _name.Text = _mobile.Text = _address.Text = _notes.Text = _info.Text = _limit.Text = "";
        _mobile.Focus();
    }

    private void Save()
    {
        if (Run(() =>
        {
            // _id is assigned before the limit is set, so a customer created by this call gets its
            // limit under its new id.
            _id = Sales.SaveCustomer(new Customer(_id, _name.Text, _mobile.Text, _address.Text, _notes.Text));
            if (Sales.Available28 && Users.IsAdmin)                // maximum credit, administrator (24b)
            {
                Sales.SetCreditLimit(_id, Num(_limit, "Credit limit"));
            }
        }, "Customer saved."))
        {
            // Runs only when Run reports success, and reads the saved customer back through
            // Sales.CustomerById.
            Reload();
            Show(Sales.CustomerById(_id));
        }
    }

    private void Receive()
    {
        if (_id == 0)
        {
            MessageBox.Show(this, "Double-click the customer first.", Title);
            return;
        }
        // ShowDialog blocks until the receipt window closes. Then the list and the form are
        // reloaded so the new balance shows.
        new CustomerReceiptWindow(_id).ShowDialog();
        Reload();
        Show(Sales.CustomerById(_id));
    }

    /// <summary>Open this customer's ledger (17b) - what they owe, bill by bill and payment by payment.</summary>
    private void Ledger()
    {
        if (_id == 0)
        {
            MessageBox.Show(this, "Double-click the customer first.", Title);
            return;
        }
        new InventoryReportsWindow(InventoryReportsWindow.Kind.CustomerLedger, _id).ShowDialog();
    }

    /// <summary>Fill the form for a new customer with the given mobile and name.</summary>
    internal void Fill(string mobile, string name)
    {
        // Zeroing _id makes the following Save create a customer. Unlike Clear, this leaves _limit
        // and _info as they were.
        _id = 0;
        _mobile.Text = mobile;
        _name.Text = name;
        _address.Text = _notes.Text = "";
    }
    /// <summary>Fill in the maximum credit of the shown customer (24b).</summary>
    internal void FillLimit(string limit)
    {
        _limit.Text = limit;
    }
    internal void SaveNow() => Save();
}
