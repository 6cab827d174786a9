using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// CUSTOMERS AND POINTS of a bill (or a share of one): the customers on it, found by mobile
/// number or by name, and the points each uses. The first customer earns on the bill. OK checks
/// the plan against the loyalty rule and the balances; the caller reads Plan after OK.
/// </summary>
public sealed class LoyaltyWindow : InvWindow
{
    readonly decimal _exact;
    readonly decimal _beforeTax;
    readonly IDictionary<int, decimal> _otherUse;

    readonly TextBox _find = new();
    readonly DataGrid _lines = Grid(true, canSort: false);
    readonly TextBox _points = new();
    readonly TextBlock _total = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 10, 0, 0) };

    /// <summary>The customers and their points; a copy of the plan given, so Cancel leaves that one as it was.</summary>
    public LoyaltyPlan Plan { get; }

    /// <param name="exact">The bill total before points.</param>
    /// <param name="beforeTax">The amount before tax, for a rule that earns on it.</param>
    /// <param name="otherUse">Points the same customers already use on other shares of the bill.</param>
    /// <param name="what">What the points are for, as the subtitle says it ("the bill", "bill 2").</param>
    public LoyaltyWindow(decimal exact, decimal beforeTax, LoyaltyPlan plan, IDictionary<int, decimal> otherUse = null, string what = "the bill")
        : base("CUSTOMERS AND POINTS", "Who earns and who uses points on " + what, "\uE716", 860, 600)
    {
        _exact = exact;
        _beforeTax = beforeTax;
        _otherUse = otherUse;
        Plan = plan?.Clone() ?? new LoyaltyPlan();

        var left = new StackPanel { Margin = new Thickness(4) };
        left.Children.Add(Label("MOBILE NUMBER OR NAME"));
        left.Children.Add(_find);
        left.Children.Add(Bar(Btn("_Add customer", () => { Add(_find.Text); _find.Clear(); }, null, 150)));
        left.Children.Add(Label("POINTS THE SELECTED CUSTOMER USES"));
        left.Children.Add(_points);
        left.Children.Add(Bar(Btn("_Use points", UsePoints, null, 130), Btn("_Remove", Remove, "DangerButton", 110)));
        left.Children.Add(_total);
        left.Children.Add(Caption("The first customer earns the points of the bill."));
        left.Children.Add(Bar(Btn("_OK", Ok, "PrimaryButton", 110), Btn("_Cancel", Close, null, 110)));

        var right = new DockPanel();
        var head = H2("Customers on " + what);
        DockPanel.SetDock(head, Dock.Top);
        right.Children.Add(head);
        right.Children.Add(_lines);
        _lines.SelectionChanged += (_, _) =>
        {
            if (Selected is { } l) _points.Text = l.PointsUsed.ToString("0", CultureInfo.InvariantCulture);
        };

        Layout(left, right, 360);
    }

    protected override void OnLoad() => Fill();

    LoyaltyLine Selected => _lines.SelectedIndex >= 0 && _lines.SelectedIndex < Plan.Lines.Count ? Plan.Lines[_lines.SelectedIndex] : null;

    decimal Eligible => Loyalty.Eligible(Loyalty.Payable(_exact, Plan.Value), _beforeTax, Plan.Value);

    void Fill()
    {
        var t = new DataTable();
        t.Columns.Add("Customer"); t.Columns.Add("Mobile"); t.Columns.Add("Points held", typeof(decimal));
        t.Columns.Add("Points used", typeof(decimal)); t.Columns.Add("Worth (Rs)", typeof(decimal)); t.Columns.Add("Earns on (Rs)", typeof(decimal));
        foreach (var l in Plan.Lines) t.Rows.Add(l.Name, l.Mobile, l.Balance, l.PointsUsed, l.Value, l.EarnBase);
        _lines.ItemsSource = t.DefaultView;
        _total.Text = $"Bill Rs {_exact:0.00}; points pay Rs {Plan.Value:0.00}; to collect Rs {Loyalty.Payable(_exact, Plan.Value):0.00}.";
    }

    /// <summary>A change of customers or points moves the earning: the first customer earns on all of it.</summary>
    void Changed()
    {
        decimal eligible = Eligible;
        for (int i = 0; i < Plan.Lines.Count; i++) Plan.Lines[i].EarnBase = i == 0 ? eligible : 0;
        Fill();
    }

    void Add(LoyaltyLine line)
    {
        // The same customer twice would spend one balance twice.
        if (Plan.Lines.Any(l => l.CustomerId == line.CustomerId)) return;
        Plan.Lines.Add(line);
        Changed();
    }

    /// <summary>Digits are a mobile number; anything else is part of a name.</summary>
    void Add(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length > 0 && text.All(char.IsDigit)) AddMobile(text);
        else AddByName(text);
    }

    internal void AddMobile(string mobile) => Run(() =>
    {
        Customer c = Sales.CustomerByMobile(mobile)
            ?? throw new InventoryException("No customer has the mobile number " + mobile + ". Add the customer first (CUSTOMERS).");
        Add(new LoyaltyLine { CustomerId = c.Id, Name = c.Name, Mobile = c.Mobile, Balance = Sales.Points(c.Id) });
    });

    internal void AddByName(string name) => Run(() =>
    {
        if ((name ?? "").Trim() == "") throw new InventoryException("Type the customer's mobile number or name.");
        var found = Loyalty.Find(name);
        if (found.Count == 0) throw new InventoryException("No customer is called '" + name.Trim() + "'.");
        if (found.Count > 1) throw new InventoryException(found.Count + " customers match '" + name.Trim() + "': type more of the name, or the mobile number.");
        Add(found[0]);
    });

    internal void Use(string mobile, decimal points) => Run(() =>
    {
        LoyaltyLine line = Plan.Lines.FirstOrDefault(l => l.Mobile == (mobile ?? "").Trim())
            ?? throw new InventoryException("Add the customer with the mobile number " + mobile + " first.");
        line.PointsUsed = points;
        Changed();
    });

    void UsePoints()
    {
        if (Selected is not { } line) { MessageBox.Show(this, "Select a customer in the list first.", Title); return; }
        Run(() =>
        {
            line.PointsUsed = Num(_points, "Points");
            Changed();
        });
    }

    void Remove()
    {
        if (Selected is not { } line) { MessageBox.Show(this, "Select a customer in the list first.", Title); return; }
        Plan.Lines.Remove(line);
        Changed();
    }

    void Ok()
    {
        string problem = Loyalty.Check(Plan, _exact, Eligible, _otherUse);
        if (problem != null) { MessageBox.Show(this, problem, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        DialogResult = DialogResult.OK;
    }

    internal void OkNow() => Ok();

    /// <summary>Adds each customer of a comma-separated list (mobile numbers or names), then OK.</summary>
    internal static void DriveTable(LoyaltyWindow w, string customers)
    {
        foreach (string c in customers.Split(',')) w.Add(c);
        w.OkNow();
    }
}
