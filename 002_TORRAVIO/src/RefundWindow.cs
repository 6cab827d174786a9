/*
 * A WPF dialog that records a refund against one saved bill, as a full reversal, as items returned
 * or as an amount only. OnLoad reads the bill state and its returnable lines. Any change to the
 * kind, a quantity, a condition or the amount runs Recalc, which sets the refund worth and tax,
 * then asks Sales for a suggested split into cancelled credit and refund lines. Figures compares
 * the refund lines with what is left to give back. Save passes everything to Sales.Return, and the
 * internal members drive the same controls from code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

public sealed class RefundWindow : InvWindow
{
    private readonly int _tranId;
    /// <summary>
    /// Created once per window as "RT|" plus a 32-digit hex GUID, so every Save attempt from this
    /// window sends the same token.
    /// </summary>
    private readonly string _token = "RT|" + Guid.NewGuid().ToString("N");
    private readonly TextBlock _info = new() { FontSize = 16, TextWrapping = TextWrapping.Wrap };
    private readonly RadioButton _full = new()
    {
        Content = "Full reversal - everything still on the bill", GroupName = "kind",
        Margin = new(0, 4, 16, 4), IsChecked = true
    };
    private readonly RadioButton _items = new() { Content = "Return items", GroupName = "kind", Margin = new(0, 4, 16, 4) };
    private readonly RadioButton _amountOnly = new() { Content = "Refund an amount only", GroupName = "kind", Margin = new(0, 4, 16, 4) };

    private readonly StackPanel _itemPanel = new();
    private readonly StackPanel _payPanel = new();
    private readonly TextBox _amount = new() { MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _value = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
    private readonly TextBlock _status = new() { FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    private readonly TextBox _reason = new() { MaxLength = 200 };

    private readonly List<ItemRow> _rows = [];
    private readonly List<PayRow> _pays = [];
    /// <summary>
    /// Stays null until OnLoad, and Recalc and Suggest return early while it is null.
    /// </summary>
    private RefundState? _state;
    /// <summary>
    /// Holds the value of what is being refunded, its tax part and the unpaid credit the last
    /// suggestion cancels; the amount to give back is _worth minus _cancel.
    /// </summary>
    private decimal _worth;
    private decimal _tax;
    private decimal _cancel;
    /// <summary>
    /// While set, Recalc does nothing, so switching the kind from inside a quantity handler does
    /// not start a second recalculation.
    /// </summary>
    private bool _quiet;

    public RefundWindow(int tranId)
        : base("RETURN / REFUND", "Full reversal, items returned or an amount - administrator - reason required", "", 980, 760)
    {
        _tranId = tranId;

        var panel = new StackPanel { Margin = new(24, 16, 24, 20) };
        panel.Children.Add(_info);

        panel.Children.Add(Label("WHAT IS REFUNDED"));
        panel.Children.Add(new WrapPanel { Children = { _full, _items, _amountOnly } });
        panel.Children.Add(_itemPanel);

        panel.Children.Add(Label("AMOUNT (refund an amount only)"));
        panel.Children.Add(_amount);
        panel.Children.Add(_value);

        panel.Children.Add(Label("GIVEN BACK BY (unpaid credit is cancelled first; UPI / card / other: tick when refunded now, else it is requested)"));
        panel.Children.Add(_payPanel);
        // A new line is CASH with amount 0, which AddPay shows as an empty box and Lines ignores
        // until an amount is typed.
        panel.Children.Add(Bar(Btn("_Add a line", () => { AddPay(new RefundLine { Mode = "CASH" }); Figures(); }, null, 130),
            Btn("_Suggest again", Suggest, null, 150)));
        panel.Children.Add(_status);

        panel.Children.Add(Label("REASON (required)"));
        panel.Children.Add(_reason);
        panel.Children.Add(Caption("The bill stays as it was saved. Items returned to stock put their " +
            "ingredients back; wasted items put nothing back. Points of the bill are taken back in " +
            "proportion. A provider refund counts as given back only once it is confirmed (REFUND STATUS)."));

        panel.Children.Add(Bar(
            Btn("_Refund", Save, "DangerButton", 130),
            Btn("Refund s_tatus", () => new RefundStatusWindow(_tranId) { Owner = this }.ShowDialog(), null, 150),
            Btn("_Close", Close, null, 110)));

        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        foreach (var choice in new[] { _full, _items, _amountOnly })
        {
            // Checked fires only on the button becoming selected, so each switch of kind runs
            // Recalc once.
            choice.Checked += (o, e) => Recalc();
        }

        _amount.TextChanged += (o, e) => Recalc();
    }

    protected override void OnLoad()
    {
        // Rows[0] throws when no bill has this ID.
        var bill = Db.Read("SELECT BillNo, BillDate, PaymentMode FROM tblTranMaster WHERE ID=?", _tranId).Rows[0];
        _state = Sales.StateOf(_tranId);
        _info.Text = $"Bill {_state.BillNo} of {Convert.ToDateTime(bill["BillDate"]):dd/MM/yyyy}: {Stock.Money(_state.Total)}" +
                     $"{(_state.Returned > 0 ? "; refunded earlier " + Stock.Money(_state.Returned) : "")}" +
                     $"; left to refund {Stock.Money(_state.Left)}" +
                     $"{(_state.UnpaidCredit > 0 ? "; unpaid credit " + Stock.Money(_state.UnpaidCredit) : "")}" +
                     $"\nCame in: {(_state.Caps.Count == 0 ? "nothing yet (credit)" : string.Join(", ", _state.Caps.Select(c => c.Mode.ToLowerInvariant() + " " + Stock.Money(c.Received) + (c.Refunded > 0 ? " (given back " + Stock.Money(c.Refunded) + ")" : ""))))}";

        // Clearing first keeps a repeated load from duplicating the header and item rows.
        _itemPanel.Children.Clear();
        _rows.Clear();

        var header = Row(
            new TextBlock { Text = "ITEM", FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "SOLD" },
            new TextBlock { Text = "RETURNED EARLIER" },
            new TextBlock { Text = "RETURN NOW" },
            new TextBlock { Text = "CONDITION" });
        _itemPanel.Children.Add(header);

        foreach (ReturnableLine line in Sales.ReturnableLines(_tranId))
        {
            var row = new ItemRow
            {
                Line = line,
                Qty = new TextBox { MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Right, IsEnabled = line.Left > 0 },
                Condition = Combo(["Back to stock", "Wasted"])
            };
            // Index 0 is "Back to stock", and Quantities treats every index except 1 as going back
            // to stock.
            row.Condition.SelectedIndex = 0;
            row.Qty.TextChanged += (o, e) =>
            {
                // Typing a non-blank quantity switches the kind to Items; _quiet makes that
                // radio's Checked handler return at once, so Recalc runs only once, just below.
                if (!_quiet && row.Qty.Text.Trim() != "")
                {
                    _quiet = true; _items.IsChecked = true; _quiet = false;
                }
                Recalc();
            };
            row.Condition.SelectionChanged += (o, e) => Recalc();
            _rows.Add(row);

            _itemPanel.Children.Add(Row(
                new TextBlock { Text = line.Item + "  (" + Stock.Money(line.LineValue) + ")", TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = line.Sold.ToString("0.###", CultureInfo.InvariantCulture) },
                new TextBlock { Text = line.Returned.ToString("0.###", CultureInfo.InvariantCulture) },
                row.Qty, row.Condition));
        }

        Recalc();
    }

    /// <summary>
    /// Fixed widths shared by the header and every item row keep the columns aligned; each cell
    /// goes into the column matching its position.
    /// </summary>
    private static Grid Row(params UIElement[] cells)
    {
        var grid = new Grid { Margin = new(0, 2, 0, 2) };
        foreach (double width in new[] { 330, 70, 150, 110, 170 })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        }
        for (int i = 0; i < cells.Length; i++)
        {
            if (cells[i] is FrameworkElement element)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                element.Margin = new(0, 0, 8, 0);
            }
            System.Windows.Controls.Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }

    private string Kind => _full.IsChecked == true ? "FULL" : _items.IsChecked == true ? "ITEMS" : "AMOUNT";

    private List<ReturnQty> Quantities()
    {
        var result = new List<ReturnQty>();
        foreach (ItemRow row in _rows)
        {
            // In a full reversal every line returns all that is left and typed quantities are
            // ignored; otherwise the box is parsed, and lines with quantity 0 are dropped.
            decimal qty = Kind == "FULL" ? row.Line.Left : Num(row.Qty, row.Line.Item);
            if (qty != 0)
            {
                result.Add(new ReturnQty(row.Line.DetailId, qty, row.Condition.SelectedIndex != 1));
            }
        }
        return result;
    }

    private void Recalc()
    {
        if (_state is null || _quiet)
        {
            return;
        }
        try
        {
            // An amount-only refund sends no quantities, so only the typed amount counts.
            var quantities = Kind == "AMOUNT" ? [] : Quantities();

            // In a full reversal the worth is exactly what is left on the bill (for example 500
            // when Left is 500), and ValueOf is used only for the tax of returning everything
            // left.
            if (Kind == "FULL")
            {
                (decimal worth, decimal tax) = (_state.Left, Sales.ValueOf(_tranId, quantities, 0).Item2);
                _worth = worth; _tax = tax;
            }
            else
            {
                (_worth, _tax) = Sales.ValueOf(_tranId, quantities, Kind == "AMOUNT" ? Num(_amount, "Amount") : 0);
            }

            // A row whose text does not parse counts as not over; with Left 2 and 3 typed, the
            // message is shown and Suggest is skipped, so the previous refund lines stay on screen
            // although _worth has already changed.
            if (Kind == "ITEMS")
            {
                ItemRow? over = _rows.FirstOrDefault(r =>
                {
                    try { return Num(r.Qty, "") > r.Line.Left; }
                    catch { return false; }
                });
                if (over is not null)
                {
                    _value.Text = $"{over.Line.Item}: only {over.Line.Left:0.###} can still be returned.";
                    return;
                }
            }
        }
        catch (InventoryException e)
        {
            _value.Text = e.Message;
            return;
        }
        Suggest();
    }

    /// <summary>
    /// Also used by the "Suggest again" button, so it throws away any hand-edited lines and
    /// rebuilds them from the current _worth.
    /// </summary>
    private void Suggest()
    {
        if (_state is null)
        {
            return;
        }
        (decimal cancel, var lines) = Sales.SuggestRefund(_tranId, _worth);
        _cancel = cancel;
        _payPanel.Children.Clear();
        _pays.Clear();
        foreach (RefundLine suggestion in lines)
        {
            AddPay(suggestion);
        }
        Figures();
    }

    private void AddPay(RefundLine l)
    {
        var row = new PayRow
        {
            Mode = Combo(Sales.RefundModes),
            Amount = new TextBox { MinWidth = 120, HorizontalContentAlignment = HorizontalAlignment.Right, Text = l.Amount == 0 ? "" : l.Amount.ToString("0.00", CultureInfo.InvariantCulture) },
            Reference = new TextBox { MinWidth = 200, MaxLength = 60, Text = l.Reference ?? "" },
            Done = new CheckBox { Content = "Refunded now", IsChecked = l.DoneNow, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 0, 0) }
        };
        row.Mode.SelectedItem = l.Mode;
        row.Mode.MinWidth = 130;
        // The "refunded now" tick can only be changed for provider modes.
        row.Done.IsEnabled = Sales.IsProvider(l.Mode);

        row.Mode.SelectionChanged += (o, e) =>
        {
            var mode = row.Mode.SelectedItem as string;
            row.Done.IsEnabled = Sales.IsProvider(mode);
            // A non-provider mode is always counted as given back now, while switching to a
            // provider mode keeps the tick as it was.
            if (!Sales.IsProvider(mode))
            {
                row.Done.IsChecked = true;
            }
            Figures();
        };
        row.Amount.TextChanged += (o, e) => Figures();

        _pays.Add(row);

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 3, 0, 3) };
        stack.Children.Add(row.Mode);
        stack.Children.Add(new TextBlock { Width = 10 });
        stack.Children.Add(row.Amount);
        stack.Children.Add(new TextBlock { Width = 10 });
        stack.Children.Add(new TextBlock { Text = "Reference", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) });
        stack.Children.Add(row.Reference);
        stack.Children.Add(row.Done);
        _payPanel.Children.Add(stack);
    }

    /// <summary>
    /// A line with no mode selected counts as CASH, and lines with amount 0 are dropped; a bad
    /// amount throws, which Figures and Save catch.
    /// </summary>
    private List<RefundLine> Lines() => _pays.Select(r => new RefundLine
    {
        Mode = r.Mode.SelectedItem as string ?? "CASH",
        Amount = Num(r.Amount, "Refund amount"),
        Reference = r.Reference.Text,
        DoneNow = r.Done.IsChecked == true
    }).Where(l => l.Amount != 0).ToList();

    private void Figures()
    {
        // For example, a worth of 1000 with 300 unpaid credit cancelled leaves 700 to give back.
        decimal refund = Sales.R2(_worth - _cancel);
        decimal allocated;
        try
        {
            allocated = Lines().Sum(l => l.Amount);
        }
        catch (InventoryException e)
        {
            // On a bad amount only the status changes, and the figures line keeps its previous
            // text.
            _status.Text = e.Message;
            return;
        }

        _value.Text = $"Refund worth {Stock.Money(_worth)}{(_tax > 0 ? " (tax in it " + Stock.Money(_tax) + ")" : "")}" +
                      $"{(_cancel > 0 ? "  -  unpaid credit cancelled " + Stock.Money(_cancel) : "")}" +
                      $"  -  to give back {Stock.Money(refund)}";

        // With 700 to give back, lines adding to 500 show 200 still to allocate, and lines adding
        // to 800 show an over-allocation of 100.
        decimal short_ = Sales.R2(refund - allocated);
        _status.Text = short_ == 0 ? "The refund lines add up."
            : short_ > 0 ? "Still to allocate: " + Stock.Money(short_)
            : "Over-allocated by " + Stock.Money(-short_);
    }

    private void Save()
    {
        bool requested;
        // Worked out ahead of time only to word the success message; a parse failure here counts
        // as nothing requested.
        try { requested = Lines().Any(l => Sales.IsProvider(l.Mode) && !l.DoneNow); }
        catch (InventoryException) { requested = false; }
        // The quantities, amount and lines are read inside the lambda given to Run, and the window
        // closes only when Run returns true.
        if (Run(() => Sales.Return(_tranId, Kind, Kind == "AMOUNT" ? null : Quantities(), Kind == "AMOUNT" ? Num(_amount, "Amount") : 0,
            Lines(), _reason.Text, _token, true), "Refund recorded." +
            (requested ? " The UPI / card refund is REQUESTED: confirm it in REFUND STATUS when the provider has paid it back." : "")))
        {
            Close();
        }
    }

    /// <summary>
    /// Sets the full reversal and calls Recalc directly, because Checked does not fire when full is
    /// already selected; it fails if the bill has not been loaded.
    /// </summary>
    internal void Fill(string mode, string reason)
    {
        _full.IsChecked = true;
        Recalc();
        // The mode is replaced only when exactly one mode brought money in and the suggestion has
        // a single line.
        if (_state!.Caps.Count(c => c.Received > 0) == 1 && _pays.Count == 1)
        {
            _pays[0].Mode.SelectedItem = mode;
        }
        foreach (PayRow row in _pays)
        {
            row.Done.IsChecked = true;
        }
        _reason.Text = reason;
    }

    internal void Full() => _full.IsChecked = true;

    /// <summary>
    /// First throws when no row has this item name. The condition is set before the quantity, and
    /// the quantity's text handler switches the kind to Items.
    /// </summary>
    internal void ReturnItem(string item, decimal qty, bool backToStock = true)
    {
        ItemRow row = _rows.First(r => r.Line.Item == item);
        row.Condition.SelectedIndex = backToStock ? 0 : 1;
        row.Qty.Text = qty.ToString(CultureInfo.InvariantCulture);
    }

    internal void AmountOnly(decimal a)
    {
        // Setting the radio first means the text change that follows recalculates in amount-only
        // mode.
        _amountOnly.IsChecked = true;
        _amount.Text = a.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces the refund lines without calling Suggest, so _cancel stays as the last suggestion
    /// left it.
    /// </summary>
    internal void SetLines(params RefundLine[] lines)
    {
        _payPanel.Children.Clear();
        _pays.Clear();
        foreach (RefundLine line in lines)
        {
            AddPay(line);
        }
        Figures();
    }

    internal void Reason(string r) => _reason.Text = r;
    /// <summary>
    /// Lists the cancelled credit, then each line's mode and amount text, adding "requested" for a
    /// provider line not ticked as refunded now.
    /// </summary>
    internal string Suggested => (_cancel > 0 ? $"CREDIT NOTE {_cancel:0.##}; " : "") +
        string.Join("; ", _pays.Select(r => $"{r.Mode.SelectedItem} {r.Amount.Text}" + (Sales.IsProvider(r.Mode.SelectedItem as string) && r.Done.IsChecked != true ? " requested" : "")));
    internal decimal Worth => _worth;
    internal string Status => _status.Text;
    internal void SaveNow() => Save();

    /// <summary>
    /// Holds the controls of one item row; the null! fields are all set in the initializer in
    /// OnLoad.
    /// </summary>
    private sealed class ItemRow
    {
        public ReturnableLine Line = null!;
        public TextBox Qty = null!;
        public ComboBox Condition = null!;
    }

    /// <summary>
    /// Holds the controls of one refund line, all set in AddPay.
    /// </summary>
    private sealed class PayRow
    {
        public ComboBox Mode = null!;
        public TextBox Amount = null!;
        public TextBox Reference = null!;
        public CheckBox Done = null!;
    }
}
