/*
 * Shows the licence as the server reports it and lets a pasted key be activated. OnLoad fetches
 * the status once, and ShowStatus fills the state heading, the detail lines and the installation
 * code from it. Activating sends the key to the server and redraws the same fields from the status
 * that comes back, so the window shows the server's answer after each call.
 */
using System.Windows;
using System.Windows.Controls;
using Restaurant.Contracts;
using TORRAVIO.Data;

namespace TORRAVIO;

/// <summary>
/// The licence as the server holds it: the trial or the key, and this installation's code to
/// email for a key. A key pasted here is checked and stored by the server.
/// </summary>
public sealed class LicenceWindow : InvWindow
{
    readonly TextBlock _state = H2("");
    readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 8) };
    /// <summary>
    /// The box is read-only so the code can be selected and copied but not edited.
    /// </summary>
    readonly TextBox _code = new() { IsReadOnly = true, FontSize = 18 };
    readonly TextBox _key = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90 };

    public LicenceWindow() : base("LICENCE", "Trial, licence key and this PC's installation code", "\uE8D7", 640, 600)
    {
        SizeToContent = SizeToContent.Height;
        var page = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        page.Children.Add(_state);
        page.Children.Add(_details);
        page.Children.Add(Label("INSTALLATION CODE"));
        page.Children.Add(_code);
        page.Children.Add(Bar(Btn("_Copy code", () => Clipboard.SetText(_code.Text), null, 130)));
        page.Children.Add(Label("LICENCE KEY"));
        page.Children.Add(_key);
        page.Children.Add(Bar(Btn("_Activate", ActivateKey, "PrimaryButton", 130), Btn("_Close", Close, null, 110)));
        Content = page;
    }

    protected override void OnLoad() => ShowStatus(GatewayClient.Call(g => g.GetLicenceStatus()));

    void ShowStatus(LicenceStatus s)
    {
        // Any state other than Licensed or Trial, including null, is shown as Trial ended.
        _state.Text = s.State == "Licensed" ? "Licensed" : s.State == "Trial" ? "Trial" : "Trial ended";
        // The server's message comes first; a null or blank message is dropped by the filter at
        // the join below.
        var lines = new List<string> { s.Message };
        if (s.State == "Licensed")
        {
            lines.Add("Key " + s.KeyId + ", " + s.Edition + ", " + s.Pcs + " PC(s), " + s.ActivePcs + " in use.");
            // The AMC line appears only when the server sends a date.
            if (s.AmcUntil is { } amc) lines.Add("AMC until " + amc.ToString("dd/MM/yyyy") + (s.AmcExpired ? " (ended)." : "."));
        }
        else if (s.TrialEnds is { } end)
            lines.Add("The trial ends on " + end.ToString("dd/MM/yyyy HH:mm") + ".");
        _details.Text = string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        _code.Text = s.InstallationCode;
    }

    void ActivateKey()
    {
        string key = _key.Text.Trim();
        if (key == "") { MessageBox.Show(this, "Paste the licence key first.", Title); return; }
        // The key box is cleared only when Run returns true, so a key that is refused stays in
        // place to be corrected.
        if (Run(() => ShowStatus(GatewayClient.Call(g => g.ActivateLicence(key))), "The licence key is activated."))
            _key.Clear();
    }
}
