using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;

namespace TORRAVIO;

/// <summary>
/// Where this PC finds the RetailKey Dine server, and the pairing of a billing PC with it.
/// Saving closes with OK, so the sign-in screen checks the server again.
/// </summary>
public sealed class ServerSettingsWindow : InvWindow
{
    readonly TextBox _server = new();
    readonly TextBox _port = new();
    readonly TextBox _code = new() { MaxLength = 9 };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 10, 0, 0) };
    readonly TextBlock _paired = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 0, 0) };

    /// <summary>The settings in use when the window opened; a test or pairing that is not saved is undone on close.</summary>
    ClientSettings _kept = GatewayClient.Settings;
    bool _saved;

    public ServerSettingsWindow() : base("SERVER CONNECTION", "Where this PC finds the RetailKey Dine server", "\uE968", 540, 600)
    {
        SizeToContent = SizeToContent.Height;
        var page = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        page.Children.Add(Label("SERVER (NAME OR ADDRESS OF THE MAIN PC)"));
        page.Children.Add(_server);
        page.Children.Add(Label("PORT"));
        page.Children.Add(_port);
        page.Children.Add(Bar(Btn("_Test connection", Test, null, 160)));
        page.Children.Add(_status);

        page.Children.Add(Section("Pairing code"));
        page.Children.Add(Caption("A billing PC other than the main PC is paired once: make a code on the main PC (SETTINGS > TERMINALS) and type it here."));
        page.Children.Add(_code);
        page.Children.Add(Bar(Btn("_Pair this PC", Pair, null, 160)));
        page.Children.Add(_paired);

        page.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton", 110), Btn("_Close", Close, null, 110)));
        Content = page;

        _server.Text = _kept.Server;
        _port.Text = _kept.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ShowPaired();
        Closed += (_, _) => { if (!_saved) GatewayClient.Reconfigure(_kept); };
    }

    void ShowPaired() => _paired.Text = string.IsNullOrEmpty(GatewayClient.Settings.TerminalId)
        ? "This PC is not paired (the main PC needs no pairing)."
        : "This PC is paired as terminal " + GatewayClient.Settings.TerminalId + ".";

    /// <summary>The settings with the typed server and port; a blank server or a port out of range is refused.</summary>
    ClientSettings Typed()
    {
        string server = _server.Text.Trim();
        if (server == "") throw new Inventory.InventoryException("Type the name or address of the server PC.");
        if (!int.TryParse(_port.Text.Trim(), out int port) || port < 1 || port > 65535)
            throw new Inventory.InventoryException("Port: a number from 1 to 65535.");
        ClientSettings s = GatewayClient.Settings.Clone();
        s.Server = server;
        s.Port = port;
        return s;
    }

    void Test() => Run(() =>
    {
        GatewayClient.Reconfigure(Typed());
        _status.Text = GatewayClient.TryPing(out var info, out string error)
            ? "Connected to server " + info.MachineName + " (version " + info.Version + ")."
            : "Not connected: " + error;
    });

    void Pair() => Run(() =>
    {
        if (_code.Text.Replace(" ", "").Trim() == "") throw new Inventory.InventoryException("Type the pairing code made on the main PC.");
        GatewayClient.Reconfigure(Typed());
        // Pairing saves the settings it was made with, server and port included.
        TerminalKey.Pair(_code.Text.Replace(" ", ""));
        _kept = GatewayClient.Settings;
        _code.Clear();
        ShowPaired();
    }, "This PC is paired with the server.");

    void Save()
    {
        if (!Run(() =>
        {
            ClientSettings s = Typed();
            s.Save();
            GatewayClient.Reconfigure(s);
        })) return;
        _saved = true;
        DialogResult = DialogResult.OK;
        Close();
    }
}
