/*
 * Lets an administrator view and edit the loyalty-points rule. The constructor builds the form,
 * OnLoad fills it from Sales.Loyalty, and Save writes the values back through the matching save
 * calls. When Sales.Available26 is set, OnLoad also reads Loyalty.Rules and Sales.ChangeRule, and
 * Save writes them back. The limit, expiry and bill-change fields are added to the page and read
 * or written only under Available26, so on an older schema they stay hidden and untouched. Typing
 * in the spend or value box refreshes a worked example line.
 */
namespace TORRAVIO;

using TORRAVIO.Inventory;
using System.Windows;
using System.Windows.Controls;

/// <summary>Loyalty points: rupees spent per point, value of a point when redeemed - LOY-L / LOY-E. Admin.</summary>
public sealed class LoyaltySettingsWindow : InvWindow
{
    private readonly CheckBox _on;
    private readonly TextBox _spend = new();
    private readonly TextBox _value = new();

    // The full loyalty rule - LOY-A1 / LOY-A2.
    private readonly TextBox _min = new();
    private readonly TextBox _max = new();
    private readonly TextBox _expiry = new();
    private readonly CheckBox _net;
    private readonly CheckBox _earnRedeem;
    private readonly TextBox _hours = new();
    private readonly ComboBox _change;

    // Shows what the numbers mean in practice - DOD 35.3.
    private readonly TextBlock _example = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 12, 0, 0) };

    public LoyaltySettingsWindow() : base("LOYALTY POINTS", "How customers earn and use points", "\uE734", 560, 560)
    {
        _on = new CheckBox { Content = "Customers earn and use loyalty points", Margin = new Thickness(2, 8, 0, 0) };
        _net = new CheckBox { Content = "Earn on the amount before tax (not the bill total)", Margin = new Thickness(2, 8, 0, 0) };
        _earnRedeem = new CheckBox { Content = "Earn points on a bill where points are used", Margin = new Thickness(2, 8, 0, 0) };
        // OnLoad, Save and FillChange all map these entries by position: 0 is SAMEDAY, 1 is HOURS
        // and 2 is NEVER. Reordering them changes which rule is stored.
        _change = Combo(new object[] { "Same day, before the day close", "Up to N hours after the bill (before the day close)", "Never (refund only)" }, null);
        SizeToContent = SizeToContent.Height;

        var page = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        page.Children.Add(_on);
        page.Children.Add(Label("RUPEES SPENT FOR ONE POINT"));
        page.Children.Add(_spend);
        page.Children.Add(Label("VALUE OF ONE POINT WHEN USED (Rs)"));
        page.Children.Add(_value);
        page.Children.Add(_example);
        if (Sales.Available26)
        {
            page.Children.Add(Label("LEAST POINTS USED AT A TIME (0 = any)"));
            page.Children.Add(_min);
            page.Children.Add(Label("POINTS CAN PAY AT MOST (% OF THE BILL)"));
            page.Children.Add(_max);
            page.Children.Add(_net);
            page.Children.Add(_earnRedeem);
            page.Children.Add(Label("POINTS EXPIRE AFTER (MONTHS, 0 = NEVER)"));
            page.Children.Add(_expiry);
            page.Children.Add(Label("A SAVED BILL CAN BE CHANGED (ADMINISTRATOR, WITH A REASON)"));
            page.Children.Add(_change);
            page.Children.Add(Label("HOURS (for the second choice)"));
            page.Children.Add(_hours);
        }
        page.Children.Add(Caption("Points are earned on the bill total after discount and points used (tax included), in whole points per bill. Credit bills earn when the customer pays. A deleted, changed or refunded bill gives back the points it earned and used. A customer can never use more points than they have."));
        page.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton", 110), Btn("_Close", Close, null, 110)));

        Content = page;
        // Only spend and value drive the example, so it updates as either box is typed in; OnLoad
        // setting their Text also triggers it.
        _spend.TextChanged += (_, _) => Example();
        _value.TextChanged += (_, _) => Example();
    }

    protected override void OnLoad()
    {
        // Both checks throw before any field is filled, so the form stays blank for a
        // non-administrator or when the sales tables are missing.
        if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change the loyalty rule.");
        if (!Sales.Available) throw new InventoryException("The database has not been updated yet (update 7).");
        var (on, spend, value) = Sales.Loyalty();
        _on.IsChecked = on;
        _spend.Text = Fmt(spend);
        _value.Text = Fmt(value);
        if (!Sales.Available26) return;
        var rule = Loyalty.Rules();
        _min.Text = Fmt(rule.MinPoints);
        _max.Text = Fmt(rule.MaxPercent);
        _net.IsChecked = rule.EarnOnNet;
        _earnRedeem.IsChecked = rule.EarnWhenRedeem;
        _expiry.Text = rule.ExpiryMonths.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var (rule2, hours) = Sales.ChangeRule();
        // Any stored rule other than HOURS or NEVER, including SAMEDAY, selects the first entry.
        _change.SelectedIndex = rule2 == "HOURS" ? 1 : rule2 == "NEVER" ? 2 : 0;
        _hours.Text = hours.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With Rs 100 per point and Rs 0.5 a point, Rs 1,000 earns Floor(1000/100) = 10 points, worth
    /// 10 x 0.5 = Rs 5. A zero or negative entry blanks the line, and so does any error from Num,
    /// because the catch swallows it while the user is still typing.
    /// </summary>
    private void Example()
    {
        try
        {
            var spend = Num(_spend, "Rupees");
            var value = Num(_value, "Value");
            _example.Text = spend <= 0 || value <= 0 ? ""
                : $"Example: a customer who spends Rs 1,000 earns {Math.Floor(1000 / spend):0} points; on the next bill those points take Rs {Math.Floor(1000 / spend) * value:0.##} off.";
        }
        catch { _example.Text = ""; }
    }

    /// <summary>
    /// Run carries the success message. An unselected combo (index -1) is saved as SAMEDAY, and the
    /// int casts drop any fraction, so 2.7 months is stored as 2.
    /// </summary>
    private void Save() => Run(() =>
    {
        Sales.SaveLoyalty(_on.IsChecked == true, Num(_spend, "Rupees spent for one point"), Num(_value, "Value of one point"));
        if (!Sales.Available26) return;
        Loyalty.SaveLimits(Num(_min, "Least points"), Num(_max, "At most %"), _net.IsChecked == true, _earnRedeem.IsChecked == true, (int)Num(_expiry, "Expiry months"));
        Sales.SaveChangeRule(_change.SelectedIndex == 1 ? "HOURS" : _change.SelectedIndex == 2 ? "NEVER" : "SAMEDAY", (int)Num(_hours, "Hours"));
    }, "Loyalty rule saved.");

    /// <summary>
    /// Fill, FillLimits and FillChange set the controls directly, skipping OnLoad's admin and
    /// schema checks. SaveNow then runs the same Save path, so these values are parsed the same
    /// way.
    /// </summary>
    internal void Fill(bool on, string spend, string value)
    {
        _on.IsChecked = on;
        _spend.Text = spend;
        _value.Text = value;
    }

    internal void FillLimits(string min, string max, bool net, bool earnRedeem, string expiry)
    {
        _min.Text = min;
        _max.Text = max;
        _net.IsChecked = net;
        _earnRedeem.IsChecked = earnRedeem;
        _expiry.Text = expiry;
    }

    internal void FillChange(int rule, string hours)
    {
        _change.SelectedIndex = rule;
        _hours.Text = hours;
    }

    internal void SaveNow() => Save();
}
