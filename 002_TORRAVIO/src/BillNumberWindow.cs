/*
 * Lets the administrator move a bill or KOT number series forward. Opening the window needs
 * approval through Users.Approve, and that result is passed to BillNumbers.Set on save. Picking a
 * series fills the editor with its counter. Each edit re-runs BillNumbers.Check to preview the
 * next bill. Save checks again, asks before skipping numbers, writes, then refreshes the grid and
 * the selected series.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TORRAVIO;

public sealed class BillNumberWindow : InvWindow
{
    readonly ComboBox _series = Combo(TORRAVIO.Inventory.BillNumbers.All.Cast<object>(), "Name");
    readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0), FontSize = 15 };
    readonly TextBox _last = new();
    readonly TextBox _reason = new() { MaxLength = 150 };
    readonly TextBlock _check = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0) };
    readonly DataGrid _grid = Grid(true);
    /// <summary>
    /// Set in OnLoad only after approval succeeds.
    /// </summary>
    bool _approved;

    public BillNumberWindow() : base("BILL NUMBER SETTINGS", "Bill and KOT number series - forward only, every change audited", "\uE8EF", 1100, 640)
    {
        var left = new StackPanel();
        left.Children.Add(H2("Number series"));
        left.Children.Add(Label("SERIES")); left.Children.Add(_series);
        left.Children.Add(_state);
        left.Children.Add(Label("SET THE LAST USED NUMBER TO (the next bill gets this + 1)")); left.Children.Add(_last);
        left.Children.Add(_check);
        left.Children.Add(Label("REASON (required when numbers are skipped)")); left.Children.Add(_reason);
        left.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton", 110), Btn("_Close", Close, null, 110)));
        left.Children.Add(Caption("A number that is already on a bill is never issued again. Only the administrator can change a series."));

        var right = new DockPanel();
        var heading = H2("All series");
        DockPanel.SetDock(heading, Dock.Top);
        right.Children.Add(heading);
        right.Children.Add(_grid);

        Layout(left, Card(right), 440);

        _series.SelectionChanged += delegate { ShowSeries(); };
        _last.TextChanged += delegate { ShowCheck(); };
        KeyGesture(Key.S, Save);
    }

    protected override void OnLoad()
    {
        // When approval is refused, the exception stops loading, so Reload and the series
        // selection never run.
        if (!Inventory.Users.Approve(this, "Change a bill number series", "OTHER"))
        {
            throw new Inventory.InventoryException("Only the administrator can change bill numbers.");
        }
        _approved = true;
        Reload();
        // Selecting the first series raises SelectionChanged, which fills the editor through
        // ShowSeries.
        _series.SelectedIndex = 0;
    }

    void Reload()
    {
        var t = new System.Data.DataTable();
        t.Columns.Add("Series"); t.Columns.Add("Last used"); t.Columns.Add("Highest on a bill"); t.Columns.Add("Next number");
        foreach (var s in Inventory.BillNumbers.All)
        {
            int counter = Inventory.BillNumbers.Counter(s.Type);
            int highest = Inventory.BillNumbers.HighestIssued(s.Type);
            // The next number is one past the larger of the counter and the highest number already
            // on a bill. For counter 120 and highest 125 the grid shows prefix+126. A highest of 0
            // means no bill yet and shows as a dash.
            t.Rows.Add(s.Name, s.Prefix + counter, highest == 0 ? "-" : s.Prefix + highest, s.Prefix + (Math.Max(counter, highest) + 1));
        }
        _grid.ItemsSource = t.DefaultView;
    }

    Inventory.BillNumbers.Series Current => _series.SelectedItem as Inventory.BillNumbers.Series;

    void ShowSeries()
    {
        var s = Current;
        if (s == null) return;
        int counter = Inventory.BillNumbers.Counter(s.Type);
        int highest = Inventory.BillNumbers.HighestIssued(s.Type);
        _state.Text = "Last used: " + s.Prefix + counter + "    Highest on a bill: " + (highest == 0 ? "none" : s.Prefix + highest);
        // Setting the text already raises TextChanged and ShowCheck; the explicit call below runs
        // the check again.
        _last.Text = counter.ToString();
        ShowCheck();
    }

    void ShowCheck()
    {
        var s = Current;
        if (s == null) return;
        // Text that is not a whole number, including empty text, shows only a prompt and skips the
        // check.
        if (!int.TryParse(_last.Text.Trim(), out int requested))
        {
            _check.Text = "Enter a whole number.";
            return;
        }
        var (ok, reason, skipped) = Inventory.BillNumbers.Check(s.Type, requested);
        // Example: requesting 200 with no reason gives "Next bill: prefix201."; an allowed change
        // that still has a reason, such as skipped numbers, shows that reason as well.
        _check.Text = ok
            ? $"Next bill: {s.Prefix}{requested + 1}." + (reason == "" ? "" : " " + reason)
            : "Not allowed: " + reason;
        // Only an allowed change with no reason keeps the normal colour.
        _check.SetResourceReference(TextBlock.ForegroundProperty, ok && reason == "" ? "TextBrush" : "DangerBrush");
    }

    void Save()
    {
        var s = Current;
        if (s == null) return;
        if (!int.TryParse(_last.Text.Trim(), out int requested))
        { MessageBox.Show(this, "Enter a whole number.", Title); return; }
        // The check is repeated at save time instead of relying on the preview shown while typing.
        var (ok, reason, skipped) = Inventory.BillNumbers.Check(s.Type, requested);
        if (!ok) { MessageBox.Show(this, reason, Title); return; }
        // Skipping numbers needs an extra yes, and the question shows the reason text from Check.
        if (skipped.Count > 0 && !Confirm(reason + "\n\nSkip these numbers?")) return;

        // When Run returns true, the reason box is cleared and the grid and selected series are
        // re-read to show the new counter.
        if (Run(() => Inventory.BillNumbers.Set(s.Type, requested, _reason.Text.Trim(), _approved),
            "Saved. The next bill gets " + s.Prefix + (requested + 1) + "."))
        {
            _reason.Text = "";
            Reload();
            ShowSeries();
        }
    }
}
