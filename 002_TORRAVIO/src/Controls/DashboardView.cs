/*
 * Shows sales, the bill count, the average bill and the running tables for today or for the month
 * so far, and optionally one line per payment mode. The first load and every change of range call
 * Reload, which reads one summary and rewrites each figure. The payment card's visibility follows
 * ShowPayments, but its lines are filled on every load.
 */
namespace TORRAVIO.Controls;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The Home figures: sales and bills of today or this month, the running tables and the payment
/// split (the payment split only where ShowPayments is set).
/// </summary>
public sealed class DashboardView : UserControl
{
    private readonly RadioButton rngToday = new() { Content = "Today", GroupName = "DashboardRange", IsChecked = true, Margin = new Thickness(0, 0, 12, 0) };
    private readonly RadioButton rngMonth = new() { Content = "This month", GroupName = "DashboardRange" };
    private readonly TextBlock lblSales = Figure();
    private readonly TextBlock lblBills = Figure();
    private readonly TextBlock lblAverage = Figure();
    private readonly TextBlock lblRunning = Figure();
    private readonly StackPanel pnlPayments = new();
    private readonly Border _paymentsCard;
    private bool _showPayments;

    public DashboardView()
    {
        var root = new StackPanel();
        var range = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        range.Children.Add(rngToday);
        range.Children.Add(rngMonth);
        root.Children.Add(range);

        var cards = new WrapPanel();
        cards.Children.Add(Card("Sales", lblSales));
        cards.Children.Add(Card("Bills", lblBills));
        cards.Children.Add(Card("Average bill", lblAverage));
        cards.Children.Add(Card("Running tables", lblRunning));
        root.Children.Add(cards);

        var payments = new StackPanel();
        payments.Children.Add(new TextBlock { Text = "Payments", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        payments.Children.Add(pnlPayments);
        _paymentsCard = InvWindow.Card(payments, new Thickness(0, 8, 0, 0));
        _paymentsCard.Visibility = Visibility.Collapsed;
        root.Children.Add(_paymentsCard);
        Content = root;

        // Only Checked is handled, so switching the range reloads once, from the button that
        // became checked.
        rngToday.Checked += (_, _) => Reload();
        rngMonth.Checked += (_, _) => Reload();
        Loaded += (_, _) => Reload();
    }

    /// <summary>The payment split is shown only while this is set.</summary>
    public bool ShowPayments
    {
        get => _showPayments;
        set
        {
            _showPayments = value;
            _paymentsCard.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// For example, 12345.5 gives "Rs 12,345.50"; the invariant culture keeps comma groups and a
    /// dot on any PC.
    /// </summary>
    public static string Money(double amount) => "Rs " + amount.ToString("#,##0.00", CultureInfo.InvariantCulture);

    private void Reload()
    {
        var today = DateTime.Today;
        // This month runs from the 1st to today, so on the 17th the range is the 1st to the 17th;
        // Today runs from today to today.
        var from = rngMonth.IsChecked == true ? new DateTime(today.Year, today.Month, 1) : today;
        DashboardData.Summary s;
        // A dashboard that cannot read the figures stays empty; the menu still works.
        try { s = new DashboardData().Load(from, today); }
        catch { return; }
        // Reached only after a successful load, so a failed load leaves the figures of the last
        // good load in place.
        lblSales.Text = Money(s.Sales);
        lblBills.Text = s.Bills.ToString(CultureInfo.InvariantCulture);
        lblAverage.Text = Money(s.AverageBill);
        // For example, 3 running tables worth 1,200 show as "3 (Rs 1,200.00)".
        lblRunning.Text = s.RunningTables.ToString(CultureInfo.InvariantCulture) + " (" + Money(s.RunningAmount) + ")";
        // Cleared first, so repeated loads do not stack payment lines.
        pnlPayments.Children.Clear();
        foreach (var (mode, count, amount) in s.Payments)
            pnlPayments.Children.Add(new TextBlock { Text = $"{mode}: {count} bills, {Money(amount)}" });
    }

    private static TextBlock Figure()
    {
        var t = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold };
        // A resource reference rather than a fixed brush, so the figure takes the new colour when
        // the theme changes.
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return t;
    }

    private static Border Card(string caption, TextBlock figure)
    {
        var panel = new StackPanel { MinWidth = 160 };
        panel.Children.Add(InvWindow.Caption(caption));
        panel.Children.Add(figure);
        return InvWindow.Card(panel, new Thickness(0, 0, 8, 8));
    }
}
