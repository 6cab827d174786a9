/*
 * Lists the KOTs returned by Kots.Open and reprints or cancels the selected one. Each action reads
 * the id from the selected row's "_id" column and then passes Check. Check rejects an empty
 * selection and asks Kots.WhyNotOpen whether the KOT can still be changed, reloading the list when
 * it cannot. A partial cancel opens KotCancelWindow as a dialog. A whole cancel asks for a reason
 * through ReasonWindow and sets every line's Cancel to its Qty. Select and Count let code pick a
 * row by KOT number and read how many rows are shown.
 */
using System.Data;
using System.Linq;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>The open KOTs - printed in the kitchen but not billed. Reprint, or cancel the
    /// whole KOT or some quantities (reason required, the kitchen gets a KOT (CANCEL) slip,
    /// audited). A billed KOT cannot be changed here.</summary>
    public sealed class OpenKotsWindow : InvWindow
    {
        private readonly DataGrid _grid = Grid();

        public OpenKotsWindow() : base("OPEN KOTs", "KOTs not billed yet: reprint, cancel the KOT or some quantities", "", 1150, 680)
        {
            var panel = new DockPanel { Margin = new System.Windows.Thickness(20) };
            var buttons = Bar(Btn("_Reprint", Reprint, "PrimaryButton", 130), Btn("Cancel _quantities", CancelSome, null, 170),
                Btn("Cancel _whole KOT", CancelAll, null, 170), Btn("Re_fresh", Reload, null, 110), Btn("_Close", Close, null, 110));
            DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(buttons);
            var note = Caption("A reprint is marked REPRINT and changes nothing. A cancel needs a reason, prints a KOT (CANCEL) slip for the "
                + "kitchen and is kept in the audit log; a billed KOT cannot be changed, and what is cancelled never reaches the bill.");
            DockPanel.SetDock(note, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(note);
            panel.Children.Add(Card(_grid));
            Content = panel;
        }

        protected override void OnLoad() { Reload(); }

        private void Reload()
        {
            // Sets a new view as the ItemsSource each time, so the current selection is lost on
            // every reload.
            _grid.ItemsSource = Kots.Open().DefaultView;
        }

        private int Picked()
        {
            // 0 stands for "nothing selected", and Check rejects it. The cast expects the "_id"
            // column to hold an int.
            return _grid.SelectedItem is DataRowView row ? (int)row["_id"] : 0;
        }

        private bool Check(int id)
        {
            if (id == 0) { MessageBox.Show(this, "Select a KOT first.", Title); return false; }
            // A non-null result is the message to show; the reload makes the list reflect the
            // KOT's current state.
            var why = Kots.WhyNotOpen(id);
            if (why != null) { MessageBox.Show(this, why, Title); Reload(); return false; }
            return true;
        }

        private void Reprint()
        {
            var id = Picked();
            if (!Check(id)) return;
            Run(delegate { Kots.Reprint(id); }, "The KOT was printed again (REPRINT).");
        }

        private void CancelSome()
        {
            var id = Picked();
            if (!Check(id)) return;
            new KotCancelWindow(id) { Owner = this }.ShowDialog();
            // Reloads whether or not anything was cancelled in the dialog, since that dialog may
            // have changed the KOT.
            Reload();
        }

        private void CancelAll()
        {
            var id = Picked();
            if (!Check(id)) return;
            // Still the row that was picked, because Check reloads the grid only when it returns
            // false.
            var kotNo = System.Convert.ToString(((DataRowView)_grid.SelectedItem)["KOT no"]);
            var reason = ReasonWindow.Ask(this, "CANCEL KOT", "Why is KOT " + kotNo + " cancelled? The kitchen gets a KOT (CANCEL) slip.");
            // Null means the reason window was left without a reason, so nothing is changed.
            if (reason == null) return;
            // Reads the lines again and sets each Cancel to the full Qty, so the whole quantity
            // goes. For example, a line with Qty 3 gets Cancel 3.
            if (Run(delegate { Kots.Cancel(id, Kots.Lines(id).Select(l => { l.Cancel = l.Qty; return l; }).ToList(), reason); },
                    "KOT " + kotNo + " was cancelled.")) Reload();
        }

        internal void Select(string kotNo)
        {
            Reload();
            for (var i = 0; i < _grid.Items.Count; i++)
                if (_grid.Items[i] is DataRowView row && System.Convert.ToString(row["KOT no"]) == kotNo) { _grid.SelectedIndex = i; return; }
            // -1 clears the selection when no row has that KOT number.
            _grid.SelectedIndex = -1;
        }

        internal int Count { get { return _grid.Items.Count; } }
    }
}
