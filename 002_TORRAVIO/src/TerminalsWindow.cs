/*
 * Everything goes through GatewayClient.Call. Load reads the access rule and the paired list.
 * MakeCode asks for a one-time code using the typed administrator password, and Remove unpairs the
 * selected PC with that same password. OnLoad refuses non-administrators before anything is
 * fetched. The internal members let the window be driven and read without clicking.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;
using Restaurant.Contracts;

namespace TORRAVIO;

/// <summary>
/// Which billing PCs may use this restaurant's data.
///
/// The administrator makes a pairing code here and types it on the other PC once;
/// paired PCs are listed and can be removed again.
/// </summary>
public sealed class TerminalsWindow : InvWindow
{
    readonly PasswordBox _password = new() { MinHeight = 40 };
    readonly TextBlock _code = new()
    {
        FontSize = 34, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 8, 0, 4)
    };
    readonly TextBlock _access = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 8) };
    readonly DataGrid _list = Grid(true);

    public TerminalsWindow() : base("TERMINALS", "Billing PCs that may use this restaurant's data", "\uE7F4", 900, 620)
    {
        var left = new StackPanel { Margin = new Thickness(4) };
        left.Children.Add(Caption("Every billing PC other than this main PC is paired once. Make a code here, then on the other PC: login screen > Server connection > Pairing code > Pair this PC. The code works once, for 15 minutes."));
        left.Children.Add(Label("ADMINISTRATOR PASSWORD"));
        left.Children.Add(_password);
        left.Children.Add(Bar(Btn("_Make pairing code", MakeCode, "PrimaryButton", 180)));
        left.Children.Add(_code);
        left.Children.Add(_access);

        var right = new DockPanel();
        var head = new StackPanel();
        head.Children.Add(H2("Paired PCs"));
        head.Children.Add(Bar(Btn("_Refresh", Load, null, 110), Btn("Remove PC", Remove, "DangerButton", 110)));
        DockPanel.SetDock(head, Dock.Top);
        right.Children.Add(head);
        right.Children.Add(_list);

        Layout(left, right, 380);
    }

    protected override void OnLoad()
    {
        if (!Inventory.Users.IsAdmin) throw new Inventory.InventoryException("Only the administrator can pair billing PCs.");
        Load();
    }

    void Load()
    {
        TerminalAccessInfo access = GatewayClient.Call(g => g.GetTerminalAccess());
        // With a grace date, unpaired PCs are still accepted until that date; without one, only
        // paired PCs and this PC are.
        _access.Text = access.GraceUntil is { } grace
            ? $"Until {grace:dd/MM/yyyy} PCs that are not paired still work (this site was in use before 2.8). Pair every billing PC before then."
            : "Only paired PCs (and this main PC) can use the data.";

        var t = new DataTable();
        t.Columns.Add("ID"); t.Columns.Add("PC"); t.Columns.Add("Paired at", typeof(DateTime));
        t.Columns.Add("Last used", typeof(DateTime)); t.Columns.Add("Address");
        foreach (TerminalInfo term in GatewayClient.Call(g => g.ListTerminals()))
        {
            // A missing LastSeen is stored as DBNull, so the Last used cell stays empty.
            t.Rows.Add(term.Id, term.Name, term.PairedAt, (object?)term.LastSeen ?? DBNull.Value, term.Address);
        }
        _list.ItemsSource = t.DefaultView;
    }

    void MakeCode()
    {
        if (Run(() =>
        {
            // The password from the box is sent with the request; this window does not check it
            // itself.
            PairingCodeInfo made = GatewayClient.Call(g => g.CreatePairingCode(ClsUtility.UserName ?? "", _password.Password));
            // Read it out one group of four at a time rather than as one long string.
            _code.Text = made.Code[..4] + " " + made.Code[4..];
            // This replaces the access-rule text until the next Load.
            _access.Text = $"Valid until {made.ValidUntil:HH:mm}, once.";
        }, null))
        {
            // The box is cleared only when Run returns true, so a failed attempt can be retried
            // without retyping.
            _password.Clear();
        }
    }

    void Remove()
    {
        if (_list.SelectedItem is not DataRowView row) { MessageBox.Show(this, "Select a PC in the list first.", Title); return; }
        string id = Convert.ToString(row["ID"])!;
        string name = Convert.ToString(row["PC"])!;
        if (!Confirm("Remove " + name + "? It can no longer use the data until it is paired again.")) return;

        // RemoveTerminal returns no value, so the lambda returns 0 to fit Call<int>. The typed
        // password goes with the request and stays in the box. The list reloads only on success.
        if (Run(() => GatewayClient.Call<int>(g => { g.RemoveTerminal(id, ClsUtility.UserName ?? "", _password.Password); return 0; }), name + " removed.")) Load();
    }

    /// <summary>
    /// Follows the same path as the button and strips the reading space. If making the code fails,
    /// the label's earlier text is returned.
    /// </summary>
    internal string MakeCodeNow(string password)
    {
        _password.Password = password;
        MakeCode();
        return _code.Text.Replace(" ", "");
    }

    /// <summary>
    /// Zero before the first Load.
    /// </summary>
    internal int Count => (_list.ItemsSource as DataView)?.Count ?? 0;
    internal string Access => _access.Text;
}
