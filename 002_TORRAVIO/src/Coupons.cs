/*
 * Two dialogs backed by `Reach`. `MessagesWindow` lets an administrator choose how customer
 * messages go out, save that setup, send or re-queue outbox messages, and see up to the latest
 * outbox rows. It fills its form from `Reach` properties and three `tblSettings` keys, and calls
 * `Reload` after each successful action so the status line and outbox reflect what was stored.
 * `CouponWindow` checks a typed code against a fixed bill amount and customer, and sets `Chosen`
 * only when `Reach.WhyNot` finds no objection. The internal `Setup`, `ApplyNow`, `State` and
 * `Status` members drive the same handlers without clicks.
 */
using System;
using System.Linq;
using TORRAVIO.Inventory;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO;

/// <summary>Setup for WhatsApp/SMS messages to customers (Window Query: MESSAGES).</summary>
public sealed class MessagesWindow : InvWindow
{
    /// <summary>
    /// The item order fixes the indexes 0 = NONE, 1 = SMS, 2 = WHATSAPP, which the mappings in
    /// `OnLoad`, `Provider` and `Setup` all rely on.
    /// </summary>
    readonly ComboBox _provider = Combo(["None (nothing is sent)", "SMS gateway", "WhatsApp Cloud API"]);
    readonly TextBox _smsUrl = new(), _waPhone = new(), _billText = new(), _feedback = new();
    /// <summary>
    /// `OnLoad` never fills this box, so a stored token is not shown again. `Save` passes whatever
    /// is typed, including an empty string, to `Reach.SaveProvider`.
    /// </summary>
    readonly PasswordBox _waToken = new() { MinHeight = 40 };
    readonly CheckBox _billOn = new() { Content = "Send a thank-you message with every bill that has the customer's mobile", Margin = new Thickness(0, 8, 0, 0) };
    readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
    readonly DataGrid _outbox = Grid(true);

    public MessagesWindow() : base("MESSAGES", "WhatsApp / SMS to customers - through the provider you set up", "", 1280, 820)
    {
        _billText.AcceptsReturn = false;
        _billText.TextWrapping = TextWrapping.Wrap;
        _billText.MinHeight = 60;
        _feedback.AcceptsReturn = false;
        var form = new StackPanel();
        form.Children.Add(_state);
        form.Children.Add(Label("PROVIDER"));
        form.Children.Add(_provider);
        form.Children.Add(Label("SMS GATEWAY ADDRESS (https://..., with {mobile} and {text} - from your SMS provider)"));
        form.Children.Add(_smsUrl);
        form.Children.Add(Label("WHATSAPP PHONE NUMBER ID"));
        form.Children.Add(_waPhone);
        form.Children.Add(Label("WHATSAPP ACCESS TOKEN (kept; not shown again - leave empty to keep it)"));
        form.Children.Add(_waToken);
        form.Children.Add(_billOn);
        form.Children.Add(Label("BILL MESSAGE ({Restaurant} {BillNo} {Amount} {Feedback})"));
        form.Children.Add(_billText);
        form.Children.Add(Label("FEEDBACK LINK (for example a Google review link)"));
        form.Children.Add(_feedback);
        form.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton", 110), Btn("Send _queued", SendNow, null, 150)));
        form.Children.Add(Bar(Btn("_Queue again", Requeue, null, 140), Btn("_Close", Close, null, 110)));

        var list = new DockPanel();
        var oh = H2("Outbox");
        DockPanel.SetDock(oh, Dock.Top); list.Children.Add(oh);
        list.Children.Add(_outbox);
        Layout(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Card(list), 520);
    }

    protected override void OnLoad()
    {
        // Either check throws before any setting is read into the form, so nothing is shown to a
        // non-administrator.
        if (!Reach.Available) throw new InventoryException("The database has not been updated yet (update 21). Restart the RetailKey Dine service.");
        if (!Users.IsAdmin) throw new InventoryException("Only the administrator can set up messages.");
        // Maps the stored provider code to a combo index. Any other value, including null, selects
        // 0 (None).
        _provider.SelectedIndex = Reach.Provider == "SMS" ? 1 : Reach.Provider == "WHATSAPP" ? 2 : 0;
        // These three settings are read straight from `tblSettings` by key; the rest come from
        // `Reach` properties.
        _smsUrl.Text = Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey='MsgSmsUrl'"));
        _waPhone.Text = Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey='MsgWaPhoneId'"));
        _billOn.IsChecked = Reach.BillMessages;
        _billText.Text = Reach.BillTemplate;
        _feedback.Text = Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey='MsgFeedback'"));
        Reload();
    }

    /// <summary>
    /// This is the inverse of the mapping in `OnLoad`. Index 0, or -1 when nothing is selected,
    /// gives NONE.
    /// </summary>
    string Provider => _provider.SelectedIndex == 1 ? "SMS" : _provider.SelectedIndex == 2 ? "WHATSAPP" : "NONE";

    void Reload()
    {
        // The status text follows `Reach.Configured`, which is the saved state, not the current
        // combo selection. It only changes after a save, through `Reload`.
        _state.Text = Reach.Configured
            ? "Provider: " + Reach.Provider + ". Messages are sent through it (SENT = accepted by the provider)."
            : "No message provider is set up: nothing is sent; messages wait in the outbox as NOT CONFIGURED.";
        _outbox.ItemsSource = Reach.Outbox(200).DefaultView;
    }

    void Save()
    {
        // If `Run` reports failure, the method returns early and the typed token stays in the box
        // for another try. It is cleared only after a successful save.
        if (!Run(() => Reach.SaveProvider(Provider, _smsUrl.Text, _waPhone.Text, _waToken.Password, _billOn.IsChecked == true, _billText.Text, _feedback.Text), "Saved."))
            return;
        _waToken.Clear();
        Reload();
    }

    void SendNow()
    {
        int n = 0;
        // `n` is captured by the lambda and is shown only when `Run` succeeds. The value 50 is
        // passed to `Reach.SendQueued`, and the count it returns is reported as accepted.
        if (Run(() => { n = Reach.SendQueued(50); }))
        {
            MessageBox.Show(this, $"{n} message(s) accepted by the provider.", Title);
            Reload();
        }
    }

    void Requeue()
    {
        int n = 0;
        // The count comes from `Reach.Requeue`, and the outbox is reloaded only on success.
        if (Run(() => { n = Reach.Requeue(); }))
        {
            MessageBox.Show(this, $"{n} message(s) queued again.", Title);
            Reload();
        }
    }

    /// <summary>
    /// Sets only the provider, gateway address, bill switch and feedback fields, then saves. The
    /// phone id and bill text keep their loaded values, and the empty token box sends an empty
    /// token.
    /// </summary>
    internal void Setup(string provider, string smsUrl, bool billOn, string feedback)
    {
        _provider.SelectedIndex = provider == "SMS" ? 1 : provider == "WHATSAPP" ? 2 : 0;
        _smsUrl.Text = smsUrl;
        _billOn.IsChecked = billOn;
        _feedback.Text = feedback;
        Save();
    }

    internal string State => _state.Text;
}

/// <summary>Pick a coupon at the billing table (Window Query: COUPON).</summary>
public sealed class CouponWindow : InvWindow
{
    /// <summary>
    /// The bill amount and customer are fixed at construction, and every `Apply` checks against
    /// them.
    /// </summary>
    readonly decimal _bill;
    readonly int _customer;
    /// <summary>
    /// In WPF, upper-casing and the 20-character limit apply only to typed input. Text set through
    /// `ApplyNow` reaches `Reach.Find` exactly as given.
    /// </summary>
    readonly TextBox _code = new() { MaxLength = 20, CharacterCasing = CharacterCasing.Upper };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) };

    /// <summary>
    /// Stays null unless a code passes `WhyNot`, so a cancelled dialog leaves it null.
    /// </summary>
    public Coupon? Chosen { get; private set; }

    public CouponWindow(decimal bill, int customerId) : base("COUPON", "Type the coupon code", "", 460, 300)
    {
        _bill = bill;
        _customer = customerId;
        SizeToContent = SizeToContent.Height;
        var panel = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        panel.Children.Add(Label("COUPON CODE"));
        panel.Children.Add(_code);
        panel.Children.Add(_status);
        panel.Children.Add(Bar(Btn("_Apply", Apply, "PrimaryButton", 110), Btn("_Cancel", Close, null, 110)));
        _status.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        Content = panel;
        Loaded += (_, _) => _code.Focus();
    }

    protected override void OnLoad() { }

    void Apply()
    {
        // The `Find` result goes to `WhyNot` unchecked. A non-null reason is shown in red and
        // keeps the dialog open for another code.
        var c = Reach.Find(_code.Text);
        // Uses local time, so any time-based rule inside `WhyNot` is judged by this PC's clock.
        var why = Reach.WhyNot(c, _bill, _customer, DateTime.Now);
        if (why != null) { _status.Text = why; return; }
        Chosen = c;
        DialogResult = DialogResult.OK;
        Close();
    }

    internal void ApplyNow(string code) { _code.Text = code; Apply(); }
    internal string Status => _status.Text;
}
