/*
 * Records wastage and stock-count corrections through an entry form whose item list depends on the
 * chosen type, plus a small dialog that returns a checked reason or null. On load the entry window
 * fills three item lists keyed by type index, and each type change swaps the item suggestions,
 * unit state and hint. Save sends the entry to Stock.Adjust or Finished.WasteMadeToOrder through
 * RunApproved with a per-entry token. A successful save then replaces the token, clears quantity
 * and reason, and refreshes the stock line and the grid of the latest 100 ledger rows. Fill and
 * SaveNow let other code drive the form, and Submit does the same for the reason dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>
    /// One-off stock corrections and wastage: wasted raw materials, wasted finished-item batches
    /// (samosas, MacPuff...) and wasted dishes made per order, with a type whose item list drives
    /// what can be chosen, entered with a date and always with a reason.
    /// </summary>
    public sealed class StockAdjustWindow : InvWindow
    {
        private static readonly string[] Types =
        { "Raw material", "Finished item (made in batches)", "Menu item (made to order)" };

        /// <summary>
        /// The same token goes with every save attempt until one succeeds, and only then is it
        /// replaced, so retries of one entry all carry one token.
        /// </summary>
        private string _token = System.Guid.NewGuid().ToString("N");
        private readonly TypeAssistBox _item = new TypeAssistBox();
        private readonly TypeAssistBox _unit = new TypeAssistBox();
        private readonly ComboBox _type = Combo(Types);
        private readonly ComboBox _kind = Combo(Stock.AdjustKinds.Cast<object>());
        private readonly TextBox _qty = new TextBox();
        private readonly TextBox _reason = new TextBox { MaxLength = 200 };
        private readonly DatePicker _date = new DatePicker { SelectedDate = System.DateTime.Today, MinHeight = 40 };
        private readonly TextBlock _now = new TextBlock { Margin = new System.Windows.Thickness(2, 8, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap };
        private readonly TextBlock _hint = new TextBlock { Margin = new System.Windows.Thickness(2, 6, 0, 0), TextWrapping = System.Windows.TextWrapping.Wrap };
        private readonly DataGrid _grid = Grid(true);
        /// <summary>
        /// Keys 0, 1 and 2 match the positions in Types. The dictionary is empty until OnLoad fills
        /// it.
        /// </summary>
        private readonly Dictionary<int, List<RawItem>> _byType = new Dictionary<int, List<RawItem>>();

        /// <summary>
        /// An unselected combo (index -1) is treated as type 0, raw material.
        /// </summary>
        private int Type { get { return System.Math.Max(0, _type.SelectedIndex); } }
        private List<RawItem> Items
        {
            // A missing key gives a fresh empty list, so lookups made before OnLoad find nothing
            // instead of throwing.
            get { List<RawItem> l; return _byType.TryGetValue(Type, out l) ? l : new List<RawItem>(); }
        }

        public StockAdjustWindow()
            : base("WASTAGE / STOCK COUNT", "Wastage of raw materials, batch items and dishes made per order; stock-count corrections", "", 1150, 720)
        {
            var form = new StackPanel();
            form.Children.Add(H2("Entry"));
            form.Children.Add(Label("WHAT WAS WASTED")); form.Children.Add(_type);
            form.Children.Add(_hint);
            form.Children.Add(Label("ITEM (type part of the name)")); form.Children.Add(_item);
            form.Children.Add(_now);
            form.Children.Add(Label("KIND")); form.Children.Add(_kind);
            form.Children.Add(Label("QUANTITY (wasted, or the counted stock for STOCK COUNT)")); form.Children.Add(_qty);
            form.Children.Add(Label("UNIT")); form.Children.Add(_unit);
            form.Children.Add(Label("DATE")); form.Children.Add(_date);
            form.Children.Add(Label("REASON (required)")); form.Children.Add(_reason);
            form.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton", 110), Btn("_Close", Close, null, 110)));

            var log = new System.Windows.Controls.DockPanel();
            var logH = H2("Recent wastage and corrections");
            System.Windows.Controls.DockPanel.SetDock(logH, System.Windows.Controls.Dock.Top);
            log.Children.Add(logH); log.Children.Add(_grid);

            Layout(form, Card(log), 420);
            _kind.SelectedIndex = 0;
            _type.SelectionChanged += (o, e) => ShowType();
            // Runs only when the chosen text exactly matches a name in the current type's list.
            // Types 0 and 1 preset the unit to the item's own unit, while type 2 leaves the
            // disabled unit alone.
            _item.Committed += (o, e) =>
            {
                var it = Items.FirstOrDefault(x => x.Name == _item.ChosenText);
                if (it != null)
                {
                    if (Type < 2) _unit.ChooseText(it.UnitName);
                    ShowStock(it);
                }
            };
            KeyGesture(System.Windows.Input.Key.S, Save);
        }

        protected override void OnLoad()
        {
            // The lists must be filled before the type is set and ShowType runs, or the item
            // suggestions would be empty. ShowType is called directly so the list loads even if
            // setting index 0 raises no SelectionChanged.
            _byType[0] = Stock.RawItems();
            _byType[1] = Finished.Items();
            _byType[2] = Finished.MadeToOrderItems();
            _unit.SetItems(Units.All().Where(u => u.Known).Select(u => u.Name));
            _type.SelectedIndex = 0;
            ShowType();
            Reload();
        }
        private void ShowType()
        {
            _item.SetItems(Items.Select(i => i.Name));
            _now.Text = "";
            bool madeToOrder = Type == 2;
            _unit.IsEnabled = !madeToOrder;                  // a made-to-order dish is wasted in servings, with no unit
            // Clears any unit left over from the previous type, because made-to-order waste is
            // sent without one.
            if (madeToOrder) _unit.ChooseText("");
            _hint.Text = Type == 0 ? "An ingredient wasted, damaged or expired; STOCK COUNT sets its stock to what was counted."
                       : Type == 1 ? "A batch item (samosas, MacPuff) from its finished stock; STOCK COUNT sets that stock to what was counted."
                       :             "A dish made per order and then wasted (dropped, sent back): its recipe is taken from stock once, valued at cost - never a sale. Quantity in servings. There is no STOCK COUNT for it: it has no stock of its own (count its ingredients instead).";
        }
        private void ShowStock(RawItem it)
        {
            // For a dish, the line shows its recipe instead of a stock level. A 0.25 kg line
            // prints as "0.25 kg", and 1.0 prints as "1", because 0.### keeps at most three
            // decimals.
            if (Type == 2)
            {
                var recipe = Stock.Recipe(it.Id);
                _now.Text = recipe.Count == 0 ? it.Name + " has no recipe yet (MASTER > RECIPES)."
                    : "Recipe: " + string.Join(", ", recipe.Select(l => $"{l.Qty:0.###} {l.Unit} {l.RawName}"));
                return;
            }
            // A closing date ten years ahead takes in every ledger entry, including any that are
            // future-dated. If the item has no row, the line is left blank.
            var row = Stock.Closing(System.DateTime.Today.AddYears(10)).FirstOrDefault(r => r.ItemId == it.Id);
            _now.Text = row == null ? "" : "In stock now: " + Units.Format(row.Qty, it.UnitName);
        }

        private void Reload()
        {
            // Joins ledger rows to items and keeps only ADJUST and MENUWASTE entries, newest ID
            // first. A MENUWASTE row is one ingredient line of a wasted dish, so it shows the dish
            // from RefNo as the item and names the ingredient in Type. The query uses IIF and &
            // concatenation.
            _grid.ItemsSource = Db.Read(
                "SELECT TOP 100 L.EntryDate AS [Date], IIF(L.RefType='MENUWASTE', L.RefNo, I.ItemName) AS [Item], " +
                "IIF(L.RefType='MENUWASTE', 'Menu item (ingredient ' & I.ItemName & ')', IIF(I.RawMaterial=1, 'Raw', 'Finished')) AS [Type], L.Kind, " +
                "L.QtyIn AS [In], L.QtyOut AS [Out], L.Amount AS [Value], L.[Note] AS Reason, L.CreatedAt AS [Entered at] " +
                "FROM tblStockLedger L, tblItem I WHERE L.ItemID=I.ID AND L.RefType IN ('ADJUST','MENUWASTE') " +
                "ORDER BY L.ID DESC").DefaultView;
        }
        private void Save()
        {
            // The item must match a name in the current type's list exactly. Otherwise nothing is
            // saved.
            var it = Items.FirstOrDefault(x => x.Name == _item.ChosenText);
            if (it == null) { MessageBox.Show(this, "Choose the item.", Title); return; }
            // Num runs inside the action, so its quantity check happens within RunApproved. A
            // cleared date picker falls back to today, and the dish branch passes no unit.
            System.Action run = Type == 2
                ? new System.Action(() => Finished.WasteMadeToOrder(it.Id, _kind.SelectedItem as string, Num(_qty, "Quantity"), _reason.Text, _date.SelectedDate ?? System.DateTime.Today, _token))
                : new System.Action(() => Stock.Adjust(it.Id, _kind.SelectedItem as string, Num(_qty, "Quantity"), _unit.ChosenText, _reason.Text, _date.SelectedDate ?? System.DateTime.Today, _token));
            // On failure the token and every field are kept, so the user can correct the entry and
            // retry.
            if (RunApproved(run, "Saved."))
            {
                _token = System.Guid.NewGuid().ToString("N");
                _qty.Text = _reason.Text = "";
                ShowStock(it);
                Reload();
            }
        }

        internal void Fill(string item, string kind, string qty, string unit, string reason)
        {
            // Returns the first type whose list holds the name. FirstOrDefault gives 0 when none
            // does, so an unknown name falls to raw material. For example, a name found only in
            // the made-to-order list gives t = 2, and the unit is left untouched.
            int t = System.Linq.Enumerable.Range(0, 3).FirstOrDefault(i => _byType.TryGetValue(i, out var l) && l.Any(x => x.Name == item));
            // The type is set first so that its SelectionChanged handler can load that type's item
            // list before the item is chosen.
            _type.SelectedIndex = t; _item.ChooseText(item); _kind.SelectedItem = kind; _qty.Text = qty; if (t < 2) _unit.ChooseText(unit); _reason.Text = reason;
        }
        internal void SaveNow() { Save(); }
    }

    /// <summary>Small dialog asking for a reason (kept in the audit log).</summary>
    public sealed class ReasonWindow : InvWindow
    {
        public string Reason { get; private set; }
        private readonly TextBox _reason = new TextBox { MaxLength = 150 };

        public ReasonWindow(string title, string question)
            : base(title, "The reason is kept in the audit log", "\uE70F", 520, 300)
        {
            SizeToContent = System.Windows.SizeToContent.Height;
            var body = new StackPanel { Margin = new System.Windows.Thickness(24, 16, 24, 20) };
            body.Children.Add(new TextBlock { Text = question, TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 15 });
            body.Children.Add(Label("REASON"));
            body.Children.Add(_reason);
            body.Children.Add(Bar(Btn("_OK", Ok, "PrimaryButton", 110), Btn("_Cancel", Close, null, 110)));
            Content = body;
            Loaded += (o, e) => _reason.Focus();
        }
        protected override void OnLoad() { }
        private void Ok()
        {
            // The reason is checked after trimming. For example, "  ok " trims to "ok", which has
            // length 2 and is rejected.
            if (_reason.Text.Trim().Length < 3)
            { MessageBox.Show(this, "Give the reason (at least 3 characters).", Title); return; }
            // Reason is set before DialogResult so that Ask can read it once the dialog reports
            // OK.
            Reason = _reason.Text.Trim();
            DialogResult = TORRAVIO.DialogResult.OK;
        }

        /// <summary>Ask for a reason; null if cancelled.</summary>
        public static string Ask(System.Windows.Window owner, string title, string question)
        {
            var w = new ReasonWindow(title, question) { Owner = owner };
            // Any result other than OK, such as Cancel, returns null rather than a reason.
            return w.ShowDialog() == TORRAVIO.DialogResult.OK ? w.Reason : null;
        }
        /// <summary>
        /// Goes through the same length check as the OK button.
        /// </summary>
        internal void Submit(string reason) { _reason.Text = reason; Ok(); }
    }
}
