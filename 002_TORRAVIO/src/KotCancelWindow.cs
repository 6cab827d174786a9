/*
 * Lets the user enter a cancel quantity for each line of one KOT and passes every line, with the
 * typed reason, to Kots.Cancel. OnLoad fills an observable collection from Kots.Lines, and the
 * grid is bound to it, so edits in the Cancel column land on the same KotLine objects that Save
 * hands over. Save first commits any open cell edit, then runs the cancel and closes the window
 * only when Run returns true. Fill, FillReason and SaveNow drive the same path from code.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>Cancel quantities on a KOT. The reason is asked; the kitchen gets a KOT (CANCEL)
    /// slip; what is cancelled never reaches the bill.</summary>
    public sealed class KotCancelWindow : InvWindow
    {
        private readonly int _tranId;
        /// <summary>
        /// Holds the KOT's lines. Grid edits write Cancel on these objects, and Save passes these
        /// same objects to Kots.Cancel.
        /// </summary>
        private readonly ObservableCollection<KotLine> _lines = new ObservableCollection<KotLine>();
        private readonly DataGrid _grid = Grid(canSort: false);
        private readonly TextBox _reason = new TextBox { MaxLength = 150 };

        public KotCancelWindow(int tranId) : base("CANCEL KOT QUANTITIES", "Reason required - the kitchen gets a KOT (CANCEL) slip", "", 760, 600)
        {
            _tranId = tranId;
            _grid.AutoGenerateColumns = false;
            _grid.Columns.Add(new DataGridTextColumn { Header = "Item", Binding = new Binding("Item"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "On the KOT", Binding = new Binding("Qty"), IsReadOnly = true });
            // LostFocus means a typed value reaches KotLine.Cancel only when the cell loses focus,
            // which is why Save commits the row before reading the lines.
            _grid.Columns.Add(new DataGridTextColumn { Header = "Cancel", Binding = new Binding("Cancel") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus } });
            _grid.ItemsSource = _lines;

            var panel = new DockPanel { Margin = new System.Windows.Thickness(20) };
            var bottom = new StackPanel();
            bottom.Children.Add(Label("REASON (required)"));
            bottom.Children.Add(_reason);
            bottom.Children.Add(Bar(Btn("_Cancel these quantities", Save, "PrimaryButton", 210), Btn("_Close", Close, null, 110)));
            DockPanel.SetDock(bottom, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(bottom);
            panel.Children.Add(Card(_grid));
            Content = panel;
        }

        protected override void OnLoad()
        {
            foreach (var line in Kots.Lines(_tranId)) _lines.Add(line);
        }

        private void Save()
        {
            // Commits a cell that is still being edited, so the last typed quantity is in _lines
            // before ToList. Without this, a number typed just before pressing the button could be
            // lost.
            _grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            // All lines are passed, including those whose Cancel was left unchanged; the window
            // stays open when Run returns false.
            if (Run(delegate { Kots.Cancel(_tranId, _lines.ToList(), _reason.Text); }, "Cancelled; the KOT (CANCEL) slip was printed.")) Close();
        }

        /// <summary>
        /// First throws when no line has this item name; with duplicate names, only the first match
        /// gets the quantity.
        /// </summary>
        internal void Fill(string item, int cancel) { _lines.First(l => l.Item == item).Cancel = cancel; }
        internal void FillReason(string reason) { _reason.Text = reason; }
        internal void SaveNow() { Save(); }
    }
}
