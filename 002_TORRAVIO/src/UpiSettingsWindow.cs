/*
 * Edits the restaurant's UPI payment settings, which are held by UpiQr. OnLoad copies the stored
 * UPI ID, payee name and bill option into the form through Fill. Save passes the three values back
 * to UpiQr.Save. Test builds a Rs 1 payment link with UpiQr.Link, draws it as a QR image and shows
 * the link text beneath. The bill option is stored as a key, and the key and the combo entry
 * convert by position.
 */
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// SETTINGS > UPI: the restaurant's UPI ID, the name the guest sees and when a bill carries the
/// QR code; a test QR of Rs 1 shows what the guest will scan. Admin.
/// </summary>
public sealed class UpiSettingsWindow : InvWindow
{
    /// <summary>
    /// The keys follow the combo entries' order: index 0 is PENDING, 1 is ALL and 2 is OFF.
    /// </summary>
    static readonly string[] OnBillKeys = ["PENDING", "ALL", "OFF"];

    readonly TextBox _vpa = new();
    readonly TextBox _payee = new() { MaxLength = 50 };
    readonly ComboBox _onBill = Combo("While a UPI payment is still to be made", "On every bill", "Never");
    readonly Image _qr = new() { Width = 180, Height = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
    readonly TextBlock _link = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0) };

    public UpiSettingsWindow() : base("UPI QR", "Guests pay by scanning the bill's QR code", "\uED14", 560, 700)
    {
        SizeToContent = SizeToContent.Height;
        var page = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        page.Children.Add(Label("UPI ID (for example restaurant@okhdfcbank)"));
        page.Children.Add(_vpa);
        page.Children.Add(Label("PAYEE NAME THE GUEST SEES"));
        page.Children.Add(_payee);
        page.Children.Add(Label("THE BILL CARRIES THE QR CODE"));
        page.Children.Add(_onBill);
        page.Children.Add(Caption("Leave the UPI ID empty to switch the QR off."));
        page.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton", 110), Btn("_Test QR (Rs 1)", Test, null, 150), Btn("_Close", Close, null, 110)));
        page.Children.Add(_qr);
        page.Children.Add(_link);
        Content = page;
    }

    protected override void OnLoad()
    {
        // The admin check runs before Fill, so a non-administrator never sees the stored details
        // in the boxes.
        if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change the UPI details.");
        Fill(UpiQr.Vpa, UpiQr.Payee, UpiQr.OnBill);
    }

    /// <summary>
    /// When the combo has no selection, SelectedIndex is -1 and the Math.Max makes it 0, so PENDING
    /// is saved.
    /// </summary>
    void Save() => Run(() => UpiQr.Save(_vpa.Text, _payee.Text, OnBillKeys[Math.Max(0, _onBill.SelectedIndex)]), "UPI details saved.");

    /// <summary>The QR of Rs 1 for the saved details, as a bill would carry it.</summary>
    void Test() => Run(() =>
    {
        string link = UpiQr.Link(1m, "TEST");
        _qr.Source = UpiQr.Image(link);
        _link.Text = link;
    });

    internal void Fill(string vpa, string payee, string onBill)
    {
        _vpa.Text = vpa;
        _payee.Text = payee;
        // A stored key that is not in OnBillKeys gives IndexOf -1, which shows as the first entry,
        // PENDING.
        _onBill.SelectedIndex = Math.Max(0, Array.IndexOf(OnBillKeys, onBill));
    }

    /// <summary>
    /// These members let code outside the window run Save and Test and read whether a link and a QR
    /// image were shown.
    /// </summary>
    internal void SaveNow() => Save();
    internal void TestNow() => Test();
    internal string LinkShown => _link.Text;
    internal bool QrShown => _qr.Source != null;
}
