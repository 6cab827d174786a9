/*
 * Two administrator windows for altering an existing bill. One edits the bill's lines, payment
 * mode and customer and passes them to Sales.Modify; the other makes a full refund through
 * Sales.Refund. Each window keeps only the bill id from its constructor, reads the bill in OnLoad
 * and saves inside Run, closing only when Run returns true. Payment modes are stored as code
 * strings "0" to "4", and "2" is credit in both windows. The internal Fill, SetQty and SaveNow
 * methods let tests reach the same save path without user input.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

// Change a bill (administrator, the day it was made, reason required): the lines of the bill, the
// payment mode and whether it is a credit bill may change. The saved change recalculates the bill,
// corrects the ingredients, the credit and the customer's points - see Sales.Modify.
public sealed class BillChangeWindow : InvWindow
{
    /// <summary>
    /// The position of each code matches the order of the _pay items, so a combo index maps
    /// straight to a stored code: index 2 ("Credit") is code "2".
    /// </summary>
    private static readonly string[] Codes = { "0", "1", "2", "3", "4" };
    private readonly int _tranId;
    private readonly System.Collections.ObjectModel.ObservableCollection<BillLine> _lines = new();
    private readonly DataGrid _grid = new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, MinHeight = 200, HeadersVisibility = DataGridHeadersVisibility.Column };
    private readonly ComboBox _pay = Combo("Cash", "Card", "Credit", "Cheque", "UPI");
    private readonly TextBox _mobile = new() { MaxLength = 10 };
    private readonly TextBox _cname = new() { MaxLength = 60 };
    private readonly TextBox _reason = new() { MaxLength = 200 };
    private readonly TextBlock _total = new() { FontSize = 18, Margin = new Thickness(2, 10, 0, 0) };

    public BillChangeWindow(int tranId)
        : base("CHANGE BILL", "Administrator - same day - reason required", "\uE70F", 1100, 720)
    {
        _tranId = tranId;
        _grid.Columns.Add(new DataGridTextColumn { Header = "Item", Binding = new System.Windows.Data.Binding("Item"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Qty (0 removes)", Binding = new System.Windows.Data.Binding("Qty") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus } });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Rate", Binding = new System.Windows.Data.Binding("Rate") { StringFormat = "0.00" }, IsReadOnly = true });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Line total incl. tax", Binding = new System.Windows.Data.Binding("Total") { StringFormat = "0.00" }, IsReadOnly = true });
        _grid.ItemsSource = _lines;
        // CellEditEnding fires before the edited Qty reaches the BillLine, because the binding
        // pushes the value on LostFocus. Deferring the refresh to Background priority lets that
        // commit happen first, so the refreshed rows and the total read the new quantity.
        _grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(() => { _grid.Items.Refresh(); ShowTotal(); }),
            System.Windows.Threading.DispatcherPriority.Background);

        var form = new StackPanel();
        form.Children.Add(H2("Payment and customer"));
        form.Children.Add(Label("PAYMENT MODE")); form.Children.Add(_pay);
        form.Children.Add(Label("CUSTOMER MOBILE (required for credit)")); form.Children.Add(_mobile);
        form.Children.Add(Label("CUSTOMER NAME")); form.Children.Add(_cname);
        form.Children.Add(Label("REASON FOR THE CHANGE (required)")); form.Children.Add(_reason);
        form.Children.Add(_total);
        form.Children.Add(Bar(Btn("_Save change", Save, "PrimaryButton", 150), Btn("_Close", Close, width: 110)));
        form.Children.Add(Caption("The bill number stays. Taxes are recalculated with the bill's own rates; ingredients, credit and points are corrected."));
        var middle = new DockPanel();
        var itemsTitle = H2("Items"); DockPanel.SetDock(itemsTitle, Dock.Top);
        middle.Children.Add(itemsTitle);
        middle.Children.Add(_grid);
        Layout(form, Card(middle), 400);
    }

    protected override void OnLoad()
    {
        // Rows[0] throws when no bill has this id, so the window expects a valid id.
        var t = Db.Read("SELECT * FROM tblTranMaster WHERE ID=?", _tranId).Rows[0];
        Subtitle = $"Bill {Db.Str(t["BillNo"])} of {Convert.ToDateTime(t["BillDate"]):dd/MM/yyyy} - administrator, same day, reason required";
        foreach (var l in Sales.Lines(_tranId)) _lines.Add(l);
        // An unknown or empty code gives -1, so the combo falls back to index 0 (Cash).
        int idx = Array.IndexOf(Codes, Db.Str(t["PaymentMode"]));
        _pay.SelectedIndex = idx < 0 ? 0 : idx;
        _mobile.Text = Db.Str(t["customer_no"]);
        _cname.Text = Db.Str(t["customer_name"]);
        ShowTotal();
    }

    /// <summary>
    /// Only lines with a positive Qty count, which matches the "0 removes" column heading. The sum
    /// is rounded to a whole amount with halves going up, so 123.50 shows as 124. It is shown only
    /// as an estimate ("about").
    /// </summary>
    private void ShowTotal() => _total.Text = "New total about " + Stock.Money(Math.Round(
        _lines.Where(l => l.Qty > 0).Sum(l => l.Total), 0, MidpointRounding.AwayFromZero));

    private void Save()
    {
        // Math.Max turns a missing selection (-1) into index 0, so the code is never read from
        // Codes[-1]. The full list goes to Sales.Modify, including lines set to 0.
        if (Run(() => Sales.Modify(_tranId, _lines.ToList(), Codes[Math.Max(0, _pay.SelectedIndex)],
            _mobile.Text, _cname.Text, _reason.Text), "The bill was changed.")) Close();
    }

    // Test entry points (non-interactive verification of the change window).
    internal void SetQty(string item, decimal qty)
    {
        // First throws when no line has exactly this item text.
        _lines.First(l => l.Item == item).Qty = qty;
        _grid.Items.Refresh();
        ShowTotal();
    }
    internal void Fill(int payIndex, string mobile, string name, string reason)
    {
        _pay.SelectedIndex = payIndex;
        _mobile.Text = mobile;
        _cname.Text = name;
        _reason.Text = reason;
    }
    internal void SaveNow() => Save();
}

// Refund a legacy bill (administrator, the day it was made, reason required). Full refund only:
// the ingredients go back to stock.
public sealed class LegacyRefundWindow : InvWindow
{
    private readonly int _tranId;
    private readonly TextBlock _info = new() { FontSize = 17, TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox _mode = Combo("CASH", "UPI", "CARD");
    private readonly TextBox _reason = new() { MaxLength = 200 };

    public LegacyRefundWindow(int tranId)
        : base("REFUND BILL", "Full refund - administrator - reason required", "\uE7A7", 560, 520)
    {
        _tranId = tranId;
        // The window height follows the form's content rather than a fixed size.
        SizeToContent = SizeToContent.Height;
        var form = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        form.Children.Add(_info);
        form.Children.Add(Label("MONEY GIVEN BACK BY")); form.Children.Add(_mode);
        form.Children.Add(Label("REASON (required)")); form.Children.Add(_reason);
        form.Children.Add(Caption("The ingredients go back to stock, the points of the bill are taken back, and the refund is shown in the reports of today. The bill itself stays in its own day."));
        form.Children.Add(Bar(Btn("_Refund", Save, "DangerButton", 130), Btn("_Close", Close, width: 110)));
        Content = form;
        // This is set after the items exist, so CASH is the default choice.
        _mode.SelectedIndex = 0;
    }

    protected override void OnLoad()
    {
        var t = Db.Read("SELECT BillNo, BillDate, GrandTotal, PaymentMode FROM tblTranMaster WHERE ID=?", _tranId).Rows[0];
        // For a credit bill (code "2") there is no money to hand back, so the mode choice is
        // disabled and the text says the amount comes off the customer's debt.
        bool credit = Db.Str(t["PaymentMode"]) == "2";
        _info.Text = $"Bill {Db.Str(t["BillNo"])} of {Convert.ToDateTime(t["BillDate"]):dd/MM/yyyy}: {Stock.Money(Db.Dec(t["GrandTotal"]))} paid by {Sales.PayName(Db.Str(t["PaymentMode"]))}"
            + (credit ? "\nA credit bill: the amount is taken off what the customer owes." : "");
        _mode.IsEnabled = !credit;
        // CASH is passed as the mode to ask with. When more than one part comes back, the bill was
        // paid in several ways. Each part is listed with its amount, CREDIT NOTE parts are shown
        // as a reduction of what is owed, and the mode is locked because the refund follows those
        // parts.
        var parts = Sales.RefundParts(_tranId, "CASH");
        if (parts.Count > 1)
        {
            _info.Text += "\nPaid in parts - given back the same way: " + string.Join(" + ",
                parts.Select(p => (p.Item1 == "CREDIT NOTE" ? "credit (taken off what the customer owes)" : p.Item1.ToLowerInvariant()) + " " + Stock.Money(p.Item2)));
            _mode.IsEnabled = false;
        }
    }

    private void Save()
    {
        // SelectedItem is the chosen mode string, or null when nothing is selected. It is passed
        // even when the combo is disabled.
        if (Run(() => Sales.Refund(_tranId, _reason.Text, _mode.SelectedItem as string), "Refund recorded.")) Close();
    }

    // Test entry points (non-interactive verification of the refund window).
    internal void Fill(string mode, string reason) { _mode.SelectedItem = mode; _reason.Text = reason; }
    /// <summary>
    /// This runs the same Save as the Refund button, including Run's message and the close on
    /// success.
    /// </summary>
    internal void SaveNow() => Save();
}
