/*
 * Closes one business day after the cash is counted. OnLoad refuses a day that is already closed,
 * then lists the day's summary lines. Close day requires a counted amount, passes the opening
 * cash, the count and the note to Reports.CloseDay, and closes the window with an OK result.
 */
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>Closes a business day: the day's takings, the opening cash and the cash counted in the drawer.</summary>
public sealed class DayCloseWindow : InvWindow
{
    private readonly DateTime _day;
    /// <summary>
    /// Starts at 0, so a drawer that opened empty needs no entry; the counted cash has no default
    /// and must be typed.
    /// </summary>
    private readonly TextBox _opening = new() { Text = "0" };
    private readonly TextBox _counted = new();
    private readonly TextBox _note = new() { MaxLength = 200 };
    private readonly StackPanel _summary = new();

    public DayCloseWindow(DateTime day) : base("DAY CLOSE", "Close " + day.ToString("dd/MM/yyyy") + ": count the cash, then close the day", "", 900, 640)
    {
        // Only the date is kept, so a time of day passed in does not change which day is closed.
        _day = day.Date;
        AmountOnly(_opening);
        AmountOnly(_counted);
        var left = new StackPanel();
        left.Children.Add(Label("OPENING CASH IN THE DRAWER"));
        left.Children.Add(_opening);
        left.Children.Add(Label("CASH COUNTED NOW"));
        left.Children.Add(_counted);
        left.Children.Add(Label("NOTE"));
        left.Children.Add(_note);
        left.Children.Add(Bar(Btn("_Close day", CloseDay, "PrimaryButton", 140), Btn("_Cancel", Close, null, 110)));
        Layout(left, Card(new ScrollViewer { Content = _summary, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }), 320);
    }

    protected override void OnLoad()
    {
        var closed = Reports.DayClose(_day);
        if (closed is not null)
            throw new InventoryException($"{_day:dd/MM/yyyy} is already closed (at {Convert.ToDateTime(closed["ClosedAt"]):HH:mm} by {closed["UserName"]}).");
        var r = Reports.DaySummary(_day, _day);
        _summary.Children.Add(H2(r.Title));
        foreach (var (label, value) in r.Summary)
        {
            var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var v = new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 0, 0) };
            // Docked right before the label is added, so the value keeps its place and the label
            // wraps in the room that is left.
            DockPanel.SetDock(v, Dock.Right);
            line.Children.Add(v);
            line.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
            _summary.Children.Add(line);
        }
    }

    private void CloseDay()
    {
        if ((_counted.Text ?? "").Trim() == "") { MessageBox.Show(this, "Enter the cash counted in the drawer.", Title); return; }
        if (Run(() => Reports.CloseDay(_day, Num(_opening, "Opening cash"), Num(_counted, "Cash counted"), _note.Text),
                _day.ToString("dd/MM/yyyy") + " is closed."))
        {
            // Set only when the close succeeded, so the caller can tell a closed day from a
            // cancelled one.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
