/*
 * Lists refund parts and records what happened to one of them. Reload fetches rows from
 * Sales.RefundParts30 for the id given to the constructor and rebuilds the grid. Each outcome
 * button sends an action code to Act, which reads the selected row's ID and passes it to
 * Sales.ResolveRefund with the text box. After every attempt the grid is reloaded, whether or not
 * it succeeded.
 */
using System.Data;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// Refunds by UPI, card or other methods that were requested or failed.
/// The cashier selects one and records the outcome: confirmed with the provider's reference, failed with what the
/// provider said, tried again, or given in cash instead.
/// </summary>
public sealed class RefundStatusWindow : InvWindow
{
    private readonly int _tranId;
    private readonly DataGrid _grid = Grid();
    private readonly TextBox _text = new() { MaxLength = 255 }; // provider reference, or what it said
    private List<RefundPartRow> _parts = [];

    /// <summary>
    /// A tranId above 0 only changes the subtitle here, and the same value is passed to
    /// RefundParts30 on each reload.
    /// </summary>
    public RefundStatusWindow(int tranId = 0)
        : base("REFUND STATUS", tranId > 0 ? "The refunds of this bill" : "UPI / card / other refunds requested or failed", "", 1100, 640)
    {
        _tranId = tranId;
        DockPanel root = new() { Margin = new System.Windows.Thickness(20) };

        StackPanel panel = new();
        panel.Children.Add(Label("PROVIDER REFERENCE (to confirm) or WHAT THE PROVIDER SAID (when it failed)"));
        panel.Children.Add(_text);
        panel.Children.Add(Bar(Btn("_Confirmed", () => Act("CONFIRM"), style: "PrimaryButton", width: 130),
                               Btn("_Failed", () => Act("FAIL"), width: 110),
                               Btn("_Try again", () => Act("RETRY"), width: 120),
                               Btn("Give in _cash instead", () => Act("CASH"), width: 190),
                               Btn("_Close", Close, width: 110)));
        DockPanel.SetDock(panel, Dock.Bottom);
        root.Children.Add(panel);
        root.Children.Add(_grid);
        Content = root;
    }

    protected override void OnLoad() => Reload();

    private void Reload()
    {
        _parts = Sales.RefundParts30(_tranId);
        DataTable table = new();
        foreach (string name in new[] { "ID", "Bill", "Refund", "Method", "Amount", "Reference", "Status", "Error", "Attempts", "Entered at" })
        {
            // Only Amount and Entered at are typed columns. ID, Refund and Attempts are stored as
            // invariant-culture strings, so Act reads the ID back with int.Parse.
            table.Columns.Add(name, name == "Amount" ? typeof(decimal) : name == "Entered at" ? typeof(DateTime) : typeof(string));
        }
        foreach (RefundPartRow part in _parts)
        {
            table.Rows.Add(part.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), part.BillNo, part.ReturnId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                           part.Mode, part.Amount, part.Reference, part.Status, part.Error, part.Attempts.ToString(System.Globalization.CultureInfo.InvariantCulture), part.CreatedAt);
        }
        _grid.ItemsSource = table.DefaultView;
    }

    private void Act(string action)
    {
        if (_grid.SelectedItem is not DataRowView row)
        {
            MessageBox.Show(this, "Select a refund first.", Title);
            return;
        }
        Act(int.Parse((string)row["ID"], System.Globalization.CultureInfo.InvariantCulture), action, _text.Text);
    }

    /// <summary>
    /// Takes the part id directly, so a caller can resolve a part without a grid selection. It
    /// returns Run's result, and the text is cleared only on success. Reload runs either way, so a
    /// failed action still shows the current status.
    /// </summary>
    internal bool Act(int partId, string action, string text)
    {
        bool done = Run(() => Sales.ResolveRefund(partId, action, text));
        if (done)
        {
            _text.Text = "";
        }
        Reload();
        return done;
    }
}
