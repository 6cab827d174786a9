/*
 * Runs a cash-drawer shift on this terminal through `Shifts`: opening with a float, taking over a
 * handover, recording cash in and out, and closing with a per-denomination count. `Refresh` reads
 * the current shift and, only when none is open, a pending handover; it then shows exactly one of
 * the open, accept or live panels along with that shift's slip. Every action goes through `Run`
 * and calls `Refresh` only on success, so the visible panel always follows the stored state.
 * Closing keeps the closed shift's id for later reprints. The internal `*Now` and `Count` members
 * fill the inputs and call the same handlers.
 */
using System.Collections.Generic;
using System.Linq;
using TORRAVIO.Inventory;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO;

/// <summary>Shift / cash drawer (Window Query: SHIFT).</summary>
public sealed class ShiftWindow : InvWindow
{
    readonly TextBlock _state = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _totals = new() { FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBox _float = new() { Text = "0" };
    readonly TextBox _amount = new(), _reason = new() { MaxLength = 200 };
    readonly TextBox _left = new() { Text = "0" }, _note = new() { MaxLength = 200 };
    readonly ComboBox _kind = Combo(["Cash out (petty cash)", "Cash in"]);
    /// <summary>
    /// Builds one count box per value in `Shifts.Denoms`, keyed by that value. `ToDictionary`
    /// throws if a value repeats, and `Count` throws `KeyNotFoundException` for a value not in the
    /// list.
    /// </summary>
    readonly Dictionary<int, TextBox> _count = Shifts.Denoms.ToDictionary(d => d, _ => new TextBox { Text = "0", Width = 70, Margin = new Thickness(0, 0, 8, 6) });
    readonly TextBlock _countTotal = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) };
    readonly CheckBox _required = new() { Content = "A shift must be open to bill on a PC (administrator)", Margin = new Thickness(0, 8, 0, 0) };
    readonly StackPanel _openPanel = new(), _livePanel = new(), _acceptPanel = new();
    readonly TextBox _found = new();
    /// <summary>
    /// 0 means no shift has been closed from this window yet, which makes `PrintLast` fall back to
    /// the pending handover.
    /// </summary>
    int _lastClosed;

    public ShiftWindow() : base("SHIFT", "Open, cash in / out, close with the count and hand over to the next cashier", "", 1180, 780)
    {
        var left = new StackPanel();
        left.Children.Add(_state);

        _openPanel.Children.Add(H2("Open a shift"));
        _openPanel.Children.Add(Label("OPENING CASH IN THE DRAWER (float)"));
        _openPanel.Children.Add(_float);
        _openPanel.Children.Add(Bar(Btn("_Open shift", OpenShift, "PrimaryButton", 140)));

        _acceptPanel.Children.Add(H2("Take over"));
        _acceptPanel.Children.Add(Label("CASH YOU FIND IN THE DRAWER"));
        _acceptPanel.Children.Add(_found);
        _acceptPanel.Children.Add(Label("NOTE (when it differs)"));
        var acceptNote = new TextBox { MaxLength = 200 };
        _acceptPanel.Children.Add(acceptNote);
        // The note box is a local that only this lambda can reach, and it is not cleared after a
        // handover.
        _acceptPanel.Children.Add(Bar(Btn("_Accept handover", () => Accept(acceptNote.Text), "PrimaryButton", 170)));

        _livePanel.Children.Add(H2("Cash in / out"));
        _livePanel.Children.Add(_kind);
        _livePanel.Children.Add(Label("AMOUNT"));
        _livePanel.Children.Add(_amount);
        _livePanel.Children.Add(Label("REASON"));
        _livePanel.Children.Add(_reason);
        _livePanel.Children.Add(Bar(Btn("_Record", Move, null, 120)));
        _livePanel.Children.Add(Section("Close the shift: count the cash"));
        var grid = new WrapPanel();
        foreach (var denom in Shifts.Denoms)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
            // Values of 10 and above are labelled as notes and smaller ones as coins; for example,
            // 5 shows as "Rs 5 coin".
            cell.Children.Add(new TextBlock { Text = denom >= 10 ? $"Rs {denom}" : $"Rs {denom} coin", FontSize = 12 });
            cell.Children.Add(_count[denom]);
            // Recomputes the displayed total on every keystroke in any count box.
            _count[denom].TextChanged += (_, _) => ShowCount();
            grid.Children.Add(cell);
        }
        _livePanel.Children.Add(grid);
        _livePanel.Children.Add(_countTotal);
        _livePanel.Children.Add(Label("CASH LEFT IN THE DRAWER FOR THE NEXT CASHIER"));
        _livePanel.Children.Add(_left);
        _livePanel.Children.Add(Label("NOTE (required when the count differs)"));
        _livePanel.Children.Add(_note);
        _livePanel.Children.Add(Bar(Btn("_Close shift and print", CloseShift, "PrimaryButton", 190)));

        left.Children.Add(_openPanel);
        left.Children.Add(_acceptPanel);
        left.Children.Add(_livePanel);
        left.Children.Add(_required);
        left.Children.Add(Bar(Btn("_Print last handover", PrintLast, null, 190), Btn("_Close", Close, null, 110)));

        var right = new StackPanel();
        right.Children.Add(H2("This shift"));
        right.Children.Add(_totals);
        Layout(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Card(right), 520);

        _required.Click += (_, _) =>
        {
            // WPF has already toggled the box before `Click` fires. On failure it is flipped back
            // so the box matches the stored setting.
            if (!Run(() => Shifts.SetRequired(_required.IsChecked == true)))
                _required.IsChecked = !_required.IsChecked;
        };
    }

    protected override void OnLoad()
    {
        if (!Shifts.Available) throw new InventoryException("The database has not been updated yet (update 17). Restart the RetailKey Dine service.");
        _required.IsChecked = Shifts.Required;
        // Non-administrators can see the setting but cannot change it.
        _required.IsEnabled = Users.IsAdmin;
        Refresh();
    }

    void Refresh()
    {
        var cur = Shifts.Current();
        // A handover is looked up only when no shift is open, so an open shift hides any pending
        // handover.
        var pending = cur == null ? Shifts.PendingHandover() : null;
        // Both null shows only the open panel; a handover shows only accept; an open shift shows
        // only live.
        _openPanel.Visibility = cur == null && pending == null ? Visibility.Visible : Visibility.Collapsed;
        _acceptPanel.Visibility = pending != null ? Visibility.Visible : Visibility.Collapsed;
        _livePanel.Visibility = cur != null ? Visibility.Visible : Visibility.Collapsed;
        // Prefills the invariant-culture amount left in the drawer; for example, 1500.5 becomes
        // "1500.5" and 2000 becomes "2000".
        if (pending != null) _found.Text = pending.LeftInDrawer.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _state.Text = cur != null
            ? $"Shift open on {PrinterStore.Terminal}: {cur.UserName} since {cur.OpenedAt:dd/MM HH:mm}"
            : pending != null
                ? $"{pending.UserName} closed the shift at {pending.ClosedAt:HH:mm} and left Rs {pending.LeftInDrawer:0.00} in the drawer: count it and accept to start your shift."
                : "No shift is open on " + PrinterStore.Terminal + ".";
        var info = cur ?? pending;
        // The slip comes from whichever shift is shown. With neither an open shift nor a handover,
        // the text is empty.
        _totals.Text = info == null ? "" : string.Join("\n", Shifts.Slip(info.Id));
        ShowCount();
    }

    void ShowCount()
    {
        decimal total = 0;
        foreach (var c in _count)
            if (int.TryParse(c.Value.Text.Trim(), out int n) && n > 0) total += c.Key * n;
        _countTotal.Text = $"Counted: Rs {total:0.00}";
    }

    void OpenShift()
    {
        // `Shifts.Open` gets an empty string as its second argument.
        if (Run(() => Shifts.Open(Num(_float, "Opening cash"), ""), "Shift opened.") is true) Refresh();
    }

    void Accept(string note)
    {
        if (Run(() => Shifts.AcceptHandover(Num(_found, "Cash found"), note), "Handover accepted: your shift is open.") is true) Refresh();
    }

    void Move()
    {
        // Index 1 records IN and anything else, including -1, records OUT. The inputs are cleared
        // only after a successful record.
        if (!Run(() => Shifts.CashMove(_kind.SelectedIndex == 1 ? "IN" : "OUT", Num(_amount, "Amount"), _reason.Text), "Recorded."))
            return;
        _amount.Text = _reason.Text = "";
        Refresh();
    }

    void CloseShift()
    {
        var counts = new Dictionary<int, int>();
        foreach (var c in _count)
        {
            // An empty box fails `TryParse`, so every box needs a whole number of 0 or more. The
            // first bad entry stops the close before anything is sent.
            if (!int.TryParse(c.Value.Text.Trim(), out int n) || n < 0)
            {
                MessageBox.Show(this, $"Rs {c.Key}: enter how many (0 or more).", Title);
                return;
            }
            counts[c.Key] = n;
        }
        ShiftInfo? closed = null;
        // `closed` is assigned inside the lambda, and the code then treats it as non-null whenever
        // `Run` succeeds.
        if (Run(() => closed = Shifts.Close(counts, Num(_left, "Cash left"), _note.Text)))
        {
            // Kept so that `PrintLast` reprints this shift even after the next cashier opens a new
            // one.
            _lastClosed = closed!.Id;
            var print = Shifts.Print(closed.Id);
            MessageBox.Show(this, $"Shift closed. Expected Rs {closed.Expected:0.00}, counted Rs {closed.Counted:0.00}, difference Rs {closed.Difference:0.00}.\n{print.Message}", Title);
            // Resetting the boxes raises `TextChanged`, so the counted total also returns to Rs
            // 0.00.
            foreach (var c in _count.Values) c.Text = "0";
            _left.Text = "0";
            _note.Text = "";
            Refresh();
        }
    }

    void PrintLast()
    {
        // Prefers the shift closed in this window, then the pending handover, and otherwise 0,
        // which means nothing to print.
        int id = _lastClosed == 0 ? Shifts.PendingHandover()?.Id ?? 0 : _lastClosed;
        if (id == 0) { MessageBox.Show(this, "No closed shift to print on this PC.", Title); return; }
        MessageBox.Show(this, Shifts.Print(id).Message, Title);
    }

    internal void OpenNow(string amount) { _float.Text = amount; OpenShift(); }
    internal void MoveNow(bool cashIn, string amount, string reason) { _kind.SelectedIndex = cashIn ? 1 : 0; _amount.Text = amount; _reason.Text = reason; Move(); }
    internal void Count(int denom, int n) => _count[denom].Text = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    internal void CloseNow(string left, string note) { _left.Text = left; _note.Text = note; CloseShift(); }
    internal void AcceptNow(string found, string note) { _found.Text = found; Accept(note); }
    internal string State => _state.Text;
}
