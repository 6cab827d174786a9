/*
 * Collects a split payment for one bill total, where each line pairs a payment method with an
 * amount. Every edit to an amount, to the cash given box or to a Pending tick calls Show, which
 * redraws the UPI QR and recomputes the figures through Read and Figures. Ok reads the same lines
 * again and requires a customer for any credit part. It then passes the parts, the cash given and
 * the bill total to Sales.CheckPayments, and only when that succeeds inside Run are Parts,
 * Tendered and Change set and the dialog result made OK. The internal members drive these same
 * paths for the tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// Splits one bill across several payment methods. Each method gets its own line, with a reference
/// and a pending tick for non-cash methods; a credit part needs a customer, and the UPI lines'
/// total is shown as a QR code when the UPI app is connected.
/// </summary>
public sealed class SplitPaymentWindow : InvWindow
{
    /// <summary>
    /// Pay mode codes compared against PaymentMethod.PayMode. Cash and credit lines get no
    /// reference box or Pending tick, and credit parts count as neither received nor pending.
    /// </summary>
    private const int CashMode = 0, CardMode = 1, CreditMode = 2, UpiMode = 4;

    private readonly decimal _total;
    /// <summary>
    /// One payment line: its method plus the controls for its amount, reference and pending tick.
    /// Reference and Pending exist on every line but are placed on screen only for non-cash,
    /// non-credit methods, so cash and credit lines keep an empty reference and no tick.
    /// </summary>
    private sealed class Line
    {
        public PaymentMethod Method = null!;
        public TextBox Amount = new() { MinWidth = 120, HorizontalContentAlignment = HorizontalAlignment.Right };
        public TextBox Reference = new() { MinWidth = 170, MaxLength = 60 };
        public CheckBox Pending = new() { Content = "Pending", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
    }

    /// <summary>
    /// Results, set only by a successful Ok. Until then Parts is empty and Tendered and Change are
    /// zero.
    /// </summary>
    public List<PayPart> Parts { get; private set; } = new();
    public decimal Tendered { get; private set; }
    public decimal Change { get; private set; }
    public Customer? CreditCustomer => _customer;

    private readonly TextBox _given, _custMobile, _custName;
    private readonly TextBlock _custShown, _status;
    private readonly StackPanel _lines;
    private readonly List<Line> _rows = new();
    private readonly List<PaymentMethod> _methods;
    /// <summary>
    /// Figure value blocks keyed by their label text, filled by scanning the head panel in the
    /// constructor.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _fig;
    private Customer? _customer;
    // The QR for the UPI lines' total.
    private readonly Image _upiQr;
    private readonly TextBlock _upiText;
    private readonly StackPanel _upiBox;
    /// <summary>
    /// The UPI total the QR was last drawn for. A value of -1 means none is drawn, so the next
    /// positive total always redraws.
    /// </summary>
    private decimal _upiShown = -1;
    private bool _upiOn;

    public SplitPaymentWindow(decimal billTotal) : this(billTotal, null, "", 0m, 0m) { }

    // Opened with the credit customer already known, looked up by the given text.
    public SplitPaymentWindow(decimal billTotal, string? creditCustomer)
        : this(billTotal, string.IsNullOrEmpty(creditCustomer) ? null : Sales.Customers(creditCustomer).FirstOrDefault(), "", 0m, 0m)
    { }

    /// <summary>Puts the amount on the credit line, adding the line if there is none.</summary>
    internal void FillCredit(string credit) => Set(CreditMode, credit);

    /// <summary>One part filled in the way the till keys it, for the tests: the method is found by
    /// its name, and the pending tick is set as given.</summary>
    internal void AddLine(string method, string amount, string reference, bool pending = false)
    {
        // First throws if no method has exactly this name, which includes a credit method that was
        // filtered out of _methods.
        var line = AddRow(_methods.First(m => m.Name == method), amount);
        line.Reference.Text = reference;
        line.Pending.IsChecked = pending;
    }

    /// <summary>The reference and the pending tick the till fills a row with, for the tests.</summary>
    internal void SetReference(int code, string reference, bool pending = false)
    {
        // Row returns the first line of that mode or null, so a mode with no line throws
        // NullReferenceException here.
        var line = Row(code);
        line.Reference.Text = reference;
        line.Pending.IsChecked = pending;
    }

    /// <summary>The customer row, as the till fills the box then presses Use customer.</summary>
    internal void Customer(string mobile, string name)
    {
        _custMobile.Text = mobile;
        _custName.Text = name;
        UseCustomer();
    }

    /// <summary>What the status line says.</summary>
    internal string Status => _status.Text;

    /// <summary>The text beside the QR, if one is showing.</summary>
    internal string UpiQrText =>
        _upiBox.Visibility != Visibility.Visible || _upiQr.Source == null ? "" : _upiText.Text;

    /// <summary>OK the way the button does it (the tests drive it instead of clicking).</summary>
    internal void OkNow() => Ok();

    public SplitPaymentWindow(decimal billTotal, Customer? forCustomer, string note, decimal amount1, decimal amount2)
    {
        _total = billTotal;
        // Credit methods are kept only when Sales.Available26 is true. Without one, no credit line
        // can be added, and FillCredit does nothing when there is no credit line.
        _methods = Setup.PaymentMethods()
            .Where(m => m.PayMode != CreditMode || Sales.Available26)
            .ToList();
        _customer = forCustomer;

        var root = (StackPanel)Content;
        root.Children.Add(new TextBlock { Text = "Bill " + Stock.Money(billTotal), Style = (Style)TryFindResource("Section") });
        // Cash given starts at the whole bill, matching the opening cash line, so change starts at
        // zero.
        _given = new TextBox { Width = 140, HorizontalContentAlignment = HorizontalAlignment.Right,
            Text = billTotal.ToString("0.00", CultureInfo.InvariantCulture) };
        AmountOnly(_given);
        var head = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        void Figure(string label, string value, bool big = false)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 28, 0) };
            cell.Children.Add(new TextBlock { Text = label, Style = (Style)TryFindResource("FieldLabel") });
            cell.Children.Add(new TextBlock { Text = value, FontSize = big ? 24 : 16, FontWeight = FontWeights.SemiBold });
            head.Children.Add(cell);
        }
        // This cell's second child is a TextBox, so the _fig scan skips it and Cash given has no
        // entry there.
        head.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 28, 0), Children = {
            new TextBlock { Text = "Cash given", Style = (Style)TryFindResource("FieldLabel") }, _given } });
        // Every figure except Bill starts blank and is filled by Show. Show looks each one up by
        // this exact label, so a renamed label fails with KeyNotFoundException, which Show does
        // not catch.
        Figure("Bill", Stock.Money(billTotal), true);
        Figure("Received now", "", true);
        Figure("Pending", "", true);
        Figure("On credit", "", true);
        Figure("Allocated", "", true);
        Figure("Remaining", "", true);
        Figure("Over-allocated", "", true);
        Figure("Change to give", "", true);
        root.Children.Add(head);

        root.Children.Add(new TextBlock { Text = "Payment details",
            Style = (Style)TryFindResource("Section") });
        _lines = new StackPanel();
        root.Children.Add(_lines);
        var add = new Button { Style = (Style)TryFindResource("GhostButton") };
        add.Content = "\xE710  Add payment method";
        // The new line takes the method of the last UPI line, or the first method when there is
        // none. It starts empty and takes the focus.
        add.Click += (_, _) => AddRow(_rows.LastOrDefault(r => r.Method.PayMode == UpiMode)?.Method
            ?? _methods.First(), "").Amount.Focus();
        root.Children.Add(add);

        root.Children.Add(new TextBlock { Text = "Customer",
            Style = (Style)TryFindResource("Section") });
        _custMobile = new TextBox { Width = 170 };
        _custName = new TextBox { Width = 220 };
        var cust = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        cust.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 10, 0), Children = {
            new TextBlock { Text = "Mobile", Style = (Style)TryFindResource("FieldLabel") }, _custMobile } });
        cust.Children.Add(new StackPanel { Margin = new Thickness(0, 0, 10, 0), Children = {
            new TextBlock { Text = "New customer's name", Style = (Style)TryFindResource("FieldLabel") }, _custName } });
        var useBtn = new Button { Content = "Use customer", Style = (Style)TryFindResource("GhostButton"),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2) };
        useBtn.Click += (_, _) => UseCustomer();
        cust.Children.Add(useBtn);
        root.Children.Add(cust);
        _custShown = new TextBlock { Style = (Style)TryFindResource("Faint"), Margin = new Thickness(0, 0, 0, 10) };
        root.Children.Add(_custShown);

        _status = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 10) };
        root.Children.Add(_status);

        // The QR is offered only with the UPI app connected.
        _upiOn = Setup.UpiAppConnected();
        _upiQr = new Image { Width = 200, Height = 200, Margin = new Thickness(0, 0, 16, 0) };
        _upiText = new TextBlock { Style = (Style)TryFindResource("Faint"), TextWrapping = TextWrapping.Wrap, MaxWidth = 620 };
        _upiBox = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10), Children = { _upiQr, _upiText } };
        root.Children.Add(_upiBox);

        // Runs after all the Figure calls, so every value block is already in the head panel.
        _fig = new Dictionary<string, TextBlock>();
        foreach (var child in head.Children)
            if (child is StackPanel sp && sp.Children.Count == 2 && sp.Children[0] is TextBlock t && sp.Children[1] is TextBlock v)
                _fig[t.Text] = v;

        // Opens with the whole bill on cash and an empty UPI line.
        AddRow(_methods.First(m => m.PayMode == CashMode), billTotal.ToString("0.00", CultureInfo.InvariantCulture));
        AddRow(_methods.First(m => m.PayMode == UpiMode), "");

        // Attached after _given.Text was set, so the starting value does not fire Show before the
        // figures exist.
        _given.TextChanged += (_, _) => Show();

        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var done = new Button { Content = "Done", Width = 150, Height = 44, FontWeight = FontWeights.SemiBold,
            IsDefault = true };
        done.Click += (_, _) => Ok();
        footer.Children.Add(done);
        var cancel = new Button { Content = "Cancel", Width = 120, Height = 44,
            Margin = new Thickness(0, 0, 10, 0), HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        footer.Children.Add(cancel);
        DockPanel.SetDock(done, Dock.Right);
        root.Children.Add(footer);
        // Show runs once here, after every control is built, with the cash given text selected so
        // it can be typed over.
        Loaded += (_, _) => { _given.SelectAll(); _given.Focus(); Show(); };
    }

    /// <summary>
    /// Builds the controls for one line and appends it to both the panel and _rows, so screen order
    /// and _rows order match; lines are never removed. The amount text is set before TextChanged is
    /// hooked, so adding a line does not redraw by itself.
    /// </summary>
    private Line AddRow(PaymentMethod method, string amount)
    {
        var line = new Line { Method = method };
        AmountOnly(line.Amount);
        line.Amount.Text = amount;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(new TextBlock { Text = method.Name + (method.PayMode == CreditMode ? " (on account)" : ""),
            Width = 170, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
        row.Children.Add(line.Amount);
        if (method.PayMode != CashMode && method.PayMode != CreditMode)
        {
            line.Reference.Margin = new Thickness(10, 0, 0, 0);
            row.Children.Add(line.Reference);
            row.Children.Add(line.Pending);
        }
        _lines.Children.Add(row);
        _rows.Add(line);
        line.Amount.TextChanged += (_, _) => Show();
        line.Pending.Checked += (_, _) => Show();
        line.Pending.Unchecked += (_, _) => Show();
        return line;
    }

    protected override void OnLoad() { }

    private void ShowCustomer() => _custShown.Text = _customer == null ? "no customer (needed for a credit part)"
        : $"{_customer.Name} ({_customer.Mobile})";

    private void UseCustomer() => Run(() =>
    {
        // The lookup uses the trimmed mobile. The name matters only when no customer has that
        // mobile: a non-null Sales.CheckMobile message is thrown, a blank name is refused, and
        // otherwise a new customer is saved with id 0 and read back by the id SaveCustomer
        // returns.
        var mobile = (_custMobile.Text ?? "").Trim();
        var customer = Sales.CustomerByMobile(mobile);
        if (customer == null)
        {
            var chk = Sales.CheckMobile(mobile);
            if (chk != null) throw new InventoryException(chk);
            if (string.IsNullOrWhiteSpace(_custName.Text))
                throw new InventoryException("This mobile is not a customer yet: type the name to register the customer.");
            customer = Sales.CustomerById(Sales.SaveCustomer(new Customer(0, _custName.Text.Trim(), mobile, "", "")));
        }
        // _customer changes only after the lookup or registration succeeded, so a thrown
        // InventoryException leaves the previous customer in place.
        _customer = customer;
        ShowCustomer();
        Show();
    });

    /* ---- the maths ---- */

    private List<PayPart> Read() => _rows.Select(r => new PayPart(r.Method.PayMode,
        Num(r.Amount, r.Method.Name))
    {
        MethodId = r.Method.Id,
        Reference = (r.Reference.Text ?? "").Trim(),
        Status = r.Pending.IsChecked == true ? "PENDING" : "PAID"
    }).Where(x => x.Amount != 0).ToList();

    /// <summary>Received now, pending, on credit, allocated, remaining, over, change.</summary>
    public (decimal, decimal, decimal, decimal, decimal, decimal, decimal) Figures()
    {
        // Read drops zero-amount lines. Show catches any InventoryException thrown from here.
        var parts = Read();
        // Credit parts count only as on credit, and the other parts split into pending or received
        // by their tick. Example: bill 1000, cash 600 paid, UPI 300 pending, credit 100 and cash
        // given 700 give received 600, pending 300, on credit 100, allocated 1000, remaining 0,
        // over 0 and change 100.
        var onCredit = parts.Where(p => p.Mode == CreditMode).Sum(p => p.Amount);
        var pendingRows = parts.Where(p => p.Mode != CreditMode && p.Status == "PENDING").Sum(p => p.Amount);
        var received = parts.Where(p => p.Mode != CreditMode && p.Status != "PENDING").Sum(p => p.Amount);
        var allocated = parts.Sum(p => p.Amount);
        var cash = parts.Where(p => p.Mode == CashMode).Sum(p => p.Amount);
        var given = Num(_given, "Cash given");
        // Change is measured against the cash parts only, not the whole bill. Cash of 600 with 500
        // given gives 0 rather than a negative amount.
        var change = given > cash ? given - cash : 0;
        // Remaining and over-allocated are clamped at zero, so at most one of them is positive.
        return (received, pendingRows, onCredit, allocated,
            Math.Max(0, _total - allocated), Math.Max(0, allocated - _total), change);
    }

    /* ---- the screen, while the numbers are being keyed ---- */

    /// <summary>The QR is kept in step with the UPI lines' total, so the phone shows the same amount as
    /// the till.</summary>
    private void ShowUpi()
    {
        // Sums the UPI amounts with its own TryParse, so a half-typed or bad amount is skipped
        // instead of thrown. Pending ticks do not matter here.
        var plain = 0m;
        foreach (var r in _rows.Where(r => r.Method.PayMode == UpiMode))
            if (decimal.TryParse((r.Amount.Text ?? "").Trim(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var v)) plain += v;
        // The box is hidden when the UPI app is not connected or the total is zero or less.
        // Resetting _upiShown makes the QR redraw when the box returns, even for the same total.
        if (!_upiOn || plain <= 0) { _upiBox.Visibility = Visibility.Collapsed; _upiShown = -1; return; }
        _upiBox.Visibility = Visibility.Visible;
        // An unchanged total keeps the drawn image instead of regenerating it on every keystroke
        // elsewhere.
        if (plain == _upiShown) return;
        // _upiShown is set before drawing, so a total whose QR failed keeps showing the error text
        // and is not retried until the total changes.
        _upiShown = plain;
        try
        {
            _upiQr.Source = UpiQr.Image(UpiQr.Link(plain), 6);
            _upiText.Text = $"The guest scans this to pay Rs {plain:0.00} to {UpiQr.Payee} ({UpiQr.Vpa}). "
                + "When the money shows in your UPI app, leave Pending unticked and type the UTR as the "
                + "reference; tick Pending if it has not arrived yet.";
        }
        catch (Exception ex) { _upiQr.Source = null; _upiText.Text = ex.Message; }
    }

    private void Show()
    {
        // ShowUpi runs first and outside the try, so the QR follows the UPI lines even when
        // Figures throws on bad input.
        ShowUpi();
        try
        {
            var f = Figures();
            _fig["Received now"].Text = Stock.Money(f.Item1);
            _fig["Pending"].Text = Stock.Money(f.Item2);
            _fig["On credit"].Text = Stock.Money(f.Item3);
            _fig["Allocated"].Text = Stock.Money(f.Item4);
            _fig["Remaining"].Text = Stock.Money(f.Item5);
            _fig["Over-allocated"].Text = Stock.Money(f.Item6);
            _fig["Change to give"].Text = Stock.Money(f.Item7);
            // When positive, remaining and over-allocated take the danger brush, or IndianRed when
            // that resource is missing. Otherwise they borrow the Allocated value's colour.
            _fig["Remaining"].Foreground = f.Item5 > 0 ? (Brush?)TryFindResource("DangerBrush") ?? Brushes.IndianRed : _fig["Allocated"].Foreground;
            _fig["Over-allocated"].Foreground = f.Item6 > 0 ? (Brush?)TryFindResource("DangerBrush") ?? Brushes.IndianRed : _fig["Allocated"].Foreground;
            // The status checks a shortfall first, then an excess, then a credit part with no
            // customer. It says the payment matches only when none of these applies.
            _status.Text = f.Item5 > 0
                ? Stock.Money(f.Item5) + " still to pay: add it to a method (or on credit to a customer)."
                : f.Item6 > 0
                    ? "Over-allocated by " + Stock.Money(f.Item6) + ": the parts are more than the bill. Correct a part (change is only for cash given)."
                    : f.Item3 > 0 && _customer == null
                        ? "A credit part needs the customer: type the mobile (and the name of a new customer) and press Use customer."
                        : "The payment matches the bill.";
        }
        catch (InventoryException ex) { _status.Text = ex.Message; }
    }

    private void Ok()
    {
        // The check inside Run reads the lines again, so the parts taken are exactly what the
        // lines show when Done is pressed. The dialog result becomes OK only when Run reports
        // success.
        if (Run(() =>
        {
            var parts = Read();
            var given = Num(_given, "Cash given");
            if (parts.Any(p => p.Mode == CreditMode) && _customer == null)
                throw new InventoryException("A credit part needs the customer: type the mobile (and the name of a new customer) and press Use customer.");
            // Parts, Tendered and Change are set only after Sales.CheckPayments returns, so a
            // refused payment leaves them unchanged.
            Change = Sales.CheckPayments(_total, parts, given, _customer != null);
            Parts = parts;
            Tendered = given;
        }))
            DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Finds only the first line of a mode. Later lines of the same mode are never reached through
    /// Row, Set or SetReference.
    /// </summary>
    private Line? Row(int code) => _rows.FirstOrDefault(r => r.Method.PayMode == code);

    /// <summary>Sets the amount on the line of a mode, or adds such a line for a non-empty amount.</summary>
    private void Set(int code, string amount)
    {
        var line = Row(code);
        // An existing line takes the amount even when it is empty. A missing line is added only
        // for a non-empty amount whose mode has a method.
        if (line != null) { line.Amount.Text = amount; return; }
        if (string.IsNullOrEmpty(amount)) return;
        var method = _methods.FirstOrDefault(m => m.PayMode == code);
        if (method != null) AddRow(method, amount);
    }

    /// <summary>Cash, UPI, card and cash given as the counter typed them.</summary>
    internal void Fill(string cash, string upi, string card, string given)
    {
        // Cash always has a line from the constructor, while card gets a new line only for a
        // non-empty amount. Setting each text fires Show.
        Set(CashMode, cash); Set(UpiMode, upi); Set(CardMode, card);
        _given.Text = given;
    }
}
