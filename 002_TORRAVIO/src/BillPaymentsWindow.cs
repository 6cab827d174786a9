/*
 * Shows the payment parts of one saved bill in a grid and marks the selected part received with
 * the reference typed in the box. OnLoad checks that the database supports payment status, titles
 * the window with the bill number and fills the grid. Marking a part reloads the grid and keeps
 * the same row position selected.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>The payment parts of a saved bill; a pending part is marked received with its reference.</summary>
public sealed class BillPaymentsWindow : InvWindow
{
    private readonly int _tranId;
    private readonly DataGrid _grid = Grid(true);
    private readonly TextBox _reference = new() { MaxLength = 60, MinWidth = 220 };

    public BillPaymentsWindow(int tranId) : base("PAYMENTS", "The payments taken for the bill; mark a pending one received", "", 900, 560)
    {
        _tranId = tranId;
        var root = new DockPanel { Margin = new Thickness(20) };
        var bar = Bar(new TextBlock { Text = "Reference", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, _reference,
            Btn("_Mark received", Mark, "PrimaryButton", 150), Btn("_Close", Close, null, 110));
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(Card(_grid));
        Content = root;
    }

    protected override void OnLoad()
    {
        // Without database update 10 the window refuses to load and names the update it needs.
        if (!Sales.Available28) throw new InventoryException("Payment status needs database update 10.");
        Subtitle = "Bill " + Db.Str(Db.ReadScalar("SELECT BillNo FROM tblTranMaster WHERE ID=?", _tranId)) + ": the payments taken; mark a pending one received";
        Reload();
    }

    private void Reload() => _grid.ItemsSource = Sales.PaymentParts(_tranId).DefaultView;

    private void Mark()
    {
        if (_grid.SelectedItem is not DataRowView row) { MessageBox.Show(this, "Select a payment first.", Title); return; }
        // The row position is kept because the reload replaces every row in the grid.
        var index = _grid.SelectedIndex;
        if (Run(() => Sales.MarkReceived(Db.Int(row["ID"]), _reference.Text)))
        {
            Reload();
            _grid.SelectedIndex = index;
        }
    }

    /// <summary>Marks the payment in the given row received, as the button does.</summary>
    internal void MarkNow(int index, string reference)
    {
        // Goes through Mark itself, so the same selection check, the same call and the same reload
        // apply.
        _grid.SelectedIndex = index;
        _reference.Text = reference;
        Mark();
    }
}
