/*
 * Runs a sales order window. Tapped menu tiles build a bill in a grid, and saving writes one
 * tblTranMaster row plus one tblTranDetail row per grid line inside a single OleDb transaction,
 * then prints and reopens a fresh window. Group tiles load item tiles, and item tiles add or
 * increment grid rows. Each recalculation path rewrites a row's discount, tax and amount cells and
 * then calls calculateTotal to refresh the amount box. When OrderType is "QSR" the window runs in
 * counter mode: each line is re-taxed from its item's own GST or VAT slab, payment can be split, a
 * loyalty plan can lower the payable, and a cart mixing VAT and GST items is saved as two bills.
 * Every Save press goes through GuardedSave, and both save paths fill tranid, tran and _docKind
 * before the insert and hook methods read them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TORRAVIO.Inventory;
using TORRAVIO.Data;
using TORRAVIO.Controls;
using TORRAVIO.Printing;
using TORRAVIO.Reporting;
namespace TORRAVIO
{
    public partial class frmDirectSale : FormWindow
    {
        /// <summary>
        /// Shared command field, reassigned by insertTranmaster, InsertDetails and DeleteKOT. Each
        /// new command is bound to tran before it executes.
        /// </summary>
        OleDbCommand Cmd;
        /// <summary>
        /// Scratch adapter that fetchGroup, buttonv_Click, buttonI_Click, Recalculate,
        /// DiscountAtEdit and ValidateFields each overwrite, so it holds nothing meaningful between
        /// calls.
        /// </summary>
        OleDbDataAdapter da;
        /// <summary>
        /// Gives access to the shared connection (Util.CON), combo filling and the SelectParticular
        /// queries used throughout the window.
        /// </summary>
        ClsUtility Util;
        /// <summary>
        /// Scratch table overwritten by fetchGroup and buttonv_Click. CounterTaxLines declares its
        /// own local dt, which hides this field inside that method.
        /// </summary>
        DataTable dt;
        /// <summary>
        /// Accumulator used only inside calculateTotal. It is reset to 0 on both the normal and the
        /// exception path, so it never carries a value from one call to the next.
        /// </summary>
        double subtotal;
        /// <summary>
        /// The open transaction of the current save. btnSave_Click begins it once, and
        /// SaveCounterOrder begins it once per bill. insertTranmaster, InsertDetails, DeleteKOT,
        /// CounterTaxHook and SaveCounterCustomer all bind their commands to it, so they may only
        /// run after it has been begun.
        /// </summary>
        OleDbTransaction tran;
        /// <summary>
        /// ID of the bill being viewed or saved. It starts as the constructor's ID. ValidateFields
        /// replaces it with max(ID)+1 for a new bill, ClaimInSave may change it through its ref
        /// argument, and dgvKotdetails_DoubleClick sets it from the picked row.
        /// </summary>
        int tranid;
        /// <summary>
        /// Row of the last clicked grid cell. The keypad buttons type into this row.
        /// </summary>
        int rowindex;
        /// <summary>
        /// Column of the last clicked grid cell. key() appends digits only when this is 5, the
        /// quantity column.
        /// </summary>
        int cellindex;
        /// <summary>
        /// Table picked by tapping a table tile. It is written as TableIDNo and stays 0 when no
        /// table was tapped, which is always the case in counter mode because the table area is
        /// hidden.
        /// </summary>
        int TblID;
        /// <summary>
        /// TranType that viewdetails requires before it loads the bill given by tranid.
        /// </summary>
        int TrancId;

        /// <summary>
        /// Null, "VAT" or "GST". SaveCounterOrder sets it before each bill. btnSave_Click reads it
        /// to pick claim kind 4 or 2, insertTranmaster to pick the number counter, and
        /// SaveCounterCustomer and CounterTaxHook to decide points and document linking.
        /// GuardedSave clears it after every press.
        /// </summary>
        string _docKind;
        /// <summary>
        /// ID the second bill of a split pair links to. SaveCounterOrder resets it to 0. A VAT
        /// bill, or the first bill saved, takes its own tranid. Because the VAT bill is saved
        /// first, the GST bill then links to the VAT bill's ID.
        /// </summary>
        int _orderParentId;
        /// <summary>
        /// Customer and points plan of a counter bill. Null means no customer is attached;
        /// SetCounterLoyalty and btnCounterCustomer_Click replace it.
        /// </summary>
        LoyaltyPlan _counterLoyalty;

        /// <summary>
        /// Combo choices collected by ComboHook.OnAdd as dishes are tapped and written by
        /// Combos.SavePicks inside the save transaction. A fresh window from R_efresh starts with
        /// an empty dictionary.
        /// </summary>
        readonly Dictionary<int, List<List<ComboPick>>> _comboPicks = new Dictionary<int, List<List<ComboPick>>>();
        /// <summary>
        /// Modifier choices collected by ModHook.OnAdd, trimmed by ModHook.OnDishRemoved when a row
        /// is deleted, and written by Modifiers.SavePicks at save time.
        /// </summary>
        readonly Dictionary<int, List<List<ModPick>>> _modPicks = new Dictionary<int, List<List<ModPick>>>();

        // each order window keeps its own bill category
        public string OrderType { get; set; } = "Direct";

        /// <summary>Save presses ignored by the double-save guard.</summary>
        internal int IgnoredSaves { get; private set; }

        /// <summary>Counter (fast billing) mode: tapping the menu adds to the bill, the
        /// payment panel is open and Save prints to a receipt printer.</summary>
        public bool IsCounterSale { get { return OrderType == "QSR"; } }

        /// <summary>
        /// ID is the bill to show (0 for a new one) and TID the TranType it must have. Only fields
        /// and handlers are set here; the data loads in frmDirectSale_Load.
        /// </summary>
        public frmDirectSale(int ID, int TID)
        {
            InitializeComponent();
            Util = new ClsUtility();
            tranid = ID;
            TrancId = TID;
            // ValidateFields and insertTranmaster branch on btnSave.Text.Trim() being "&Save", and
            // btnSave_Click compares the text, untrimmed, with "&Update" to decide whether old
            // detail rows are deleted first.
            btnSave.SetValue(Compat.LegacyTextProperty, " &Save");
            // Every cell leave in the order grid runs dgvPurchase_CellLeave, which recalculates
            // that row through DiscountAtEdit.
            DirectPortUi.AttachCellLeave(dgvPurchase1, dgvPurchase_CellLeave);
            DirectPortUi.FixComboDisplay(new[] { cmbwaiter });
        }

        /// <summary>
        /// Wires the Save guard and schedules counter mode once the window handle exists.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // guard against a bill saved twice.
            btnSave.Click -= btnSave_Click;
            // btnSave_Click is removed first so that a press runs only through GuardedSave and
            // never twice. If it was not attached, the removal does nothing.
            btnSave.Click += GuardedSave;
            // After the layout pass.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
            {
                // OrderType is assigned by an object initializer after the constructor has
                // finished, as R_efresh does, so IsCounterSale can only be read reliably at this
                // later point.
                if (IsCounterSale) { ApplyCounterMode(); }
            }));
        }

        /// <summary>A bill punched with two fingers at once used to be saved twice:
        /// one press wins, the Save button stays disabled through the whole save, and
        /// a second press inside two seconds is ignored too.</summary>
        bool _saving;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first press of a window is never inside the
        /// two-second window.
        /// </summary>
        DateTime _lastSave = DateTime.MinValue;

        /// <summary>
        /// Single entry for every Save press. It filters duplicates, disables the button, runs the
        /// counter or the plain save, and always restores the state in finally.
        /// </summary>
        void GuardedSave(object sender, RoutedEventArgs e)
        {
            // A second press while saving, or one that lands within two seconds of the previous save,
            // is a duplicate resolution of the same key, never a second deliberate order.
            if (_saving || (DateTime.Now - _lastSave).TotalSeconds < 2) { IgnoredSaves++; return; }
            // Set before any work starts, so a click that arrives while a message box raised
            // inside the save is pumping messages returns at once and only increments
            // IgnoredSaves.
            _saving = true;
            btnSave.IsEnabled = false;
            try
            {
                // Counter bills get the self-service checks (payment + credit limit),
                // a plain Direct bill does not.
                if (IsCounterSale) { SaveCounterOrder(sender, e); }
                else { btnSave_Click(sender, e); }
            }
            finally
            {
                // Runs after every outcome. A successful save ends in R_efresh, which closes this
                // window and waits on the new one, so IsVisible is false below and the lockout
                // time is stamped. A validation message or rollback leaves the window visible, and
                // the next press is accepted at once.
                _saving = false;
                // Cleared so that a later plain save does not inherit the VAT or GST kind of the
                // previous counter bill.
                _docKind = null;
                // A save abandoned before its confirmation must not arm a lockout that would
                // greet the next deliberate press.
                if (!IsVisible) { _lastSave = DateTime.Now; }
                btnSave.IsEnabled = true;
            }
        }

        /// <summary>Counter mode: the order area gains payment / split / customer controls (the print
        /// of a QSR bill goes to the receipt printer, not the A4 one).</summary>
        void ApplyCounterMode()
        {
            // Choosing any single payment mode drops a split entered earlier, so the save does not
            // write split parts that no longer match the chosen mode.
            foreach (var radio in new[] { rbPayCash, rbPayCard, rbPayUpi, rbPayCredit })
            {
                radio.Checked += (s, a) => { ClearCounterSplit(); };   // a radio IS a split reset
            }
            // The customer button appears only when the schema supports customers. Otherwise the
            // credit radio is hidden, because CheckCounterCustomer requires a customer for a
            // credit bill.
            if (Sales.Available26) { btnCounterCustomer.Visibility = Visibility.Visible; }
            else { rbPayCredit.Visibility = Visibility.Collapsed; }
            Title = "COUNTER SALE";
            Subtitle = "Quick service - tap items, check the total, Save prints the receipt";
            Glyph = "\uE7BF";   // ShoppingCart
            label5.Text = "SERVED BY";
            // hide the table area: a quick sale has no table (the visible panel, not its
            // enclosing grid/window, so the window title header stays)
            DependencyObject host = pnlTable;
            // Walks up the logical tree from pnlTable to the first Border whose parent Grid is the
            // window's direct content, and collapses that Border. If no such Border exists, the
            // walk reaches null and nothing is hidden.
            while (host != null)
            {
                var border = host as Border;
                if (border != null && LogicalTreeHelper.GetParent(border) is Grid g && g.Parent == (object)this)
                { border.Visibility = Visibility.Collapsed; break; }
                host = LogicalTreeHelper.GetParent(host);
            }
            // Picks the first waiter so that the waiter check in ValidateFields passes without a
            // manual choice.
            if (cmbwaiter.SelectedIndex < 0 && cmbwaiter.Items.Count > 0) { cmbwaiter.SelectedIndex = 0; }
            // The final true makes this handler see clicks that were already handled. Every button
            // click except Save and Close queues ApplyCounterTax at Background priority, after the
            // tile's own handler has added or changed rows. Save runs its own tax pass.
            AddHandler(ButtonBase.ClickEvent, (RoutedEventHandler)((o, a) =>
            {
                if (a.OriginalSource == btnSave || a.OriginalSource == btnClose) { return; }
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(ApplyCounterTax));
            }), true);
            // The grid price is edited as a cell now, so the recalc must ride the cell leave.
            DirectPortUi.AttachCellLeave(dgvPurchase1, (s, a) =>
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(ApplyCounterTax)));
            // and on a cleared cell (delete key): blank value must recompute
            dgvPurchase1.CellEndEdit += (s, a) =>
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(ApplyCounterTax));
        }

        /// <summary>Tax slab of one item: GST (CGST + SGST) or VAT, plus an optional other tax.</summary>
        sealed class HsnTax
        {
            /// <summary>
            /// Chooses the VAT branch of Percent and Name; the CGST and SGST values are then
            /// ignored.
            /// </summary>
            public bool Vat;        // liquor / foreign liquor (VAT)
            public bool Inclusive;  // tax-inclusive entry: the tax comes OUT of the typed price
            /// <summary>
            /// Price is the item's stored tblItem Rate. For an inclusive item, Rate takes off the
            /// per-unit tax first and the percent second: Price 118, OtherUnit 0 and Percent 18
            /// give 118 / 1.18 = 100.
            /// </summary>
            public double Cgst, Sgst, VatPer, OtherPer, OtherUnit, Price;
            /// <summary>
            /// For example, CGST 2.5 + SGST 2.5 + other 1 gives 6. A VAT item with VatPer 18 and no
            /// other tax gives 18.
            /// </summary>
            public double Percent { get { return (Vat ? VatPer : Cgst + Sgst) + OtherPer; } }
            /// <summary>
            /// Label written into the tax-name cell. Cgst 2.5, Sgst 2.5 and an empty OtherName give
            /// "GST (CGST 2.5% + SGST 2.5%)". OtherName "Cess" with OtherPer 1 appends " + Cess
            /// 1%".
            /// </summary>
            public string Name
            {
                get
                {
                    return (Vat ? $"VAT {VatPer:0.##}%" : $"GST (CGST {Cgst:0.##}% + SGST {Sgst:0.##}%)")
                        + (OtherName == "" ? "" : " + " + OtherName + (OtherPer != 0 ? $" {OtherPer:0.##}%" : "") + (OtherUnit != 0 ? $" Rs {OtherUnit:0.####}/unit" : ""));
                }
            }
            // ON: the typed Rate is the shelf price with the tax already inside: the line's
            // net runs through the same tax the menu price already carries.
            public double Rate { get { return Inclusive ? (Price - OtherUnit) / (1 + Percent / 100.0) : Price; } }
            /// <summary>
            /// An empty name means no other tax, and Name appends nothing, even when OtherPer or
            /// OtherUnit are non-zero.
            /// </summary>
            public string OtherName = "";
        }

        /// <summary>
        /// Slab cache keyed by item ID. It is filled on the first TaxOf call for an item and never
        /// cleared, so slab or price changes made elsewhere show up only in a new window.
        /// </summary>
        readonly Dictionary<int, HsnTax> _hsnTax = new Dictionary<int, HsnTax>();

        /// <summary>
        /// Returns the cached slab, or builds one from Taxes.For plus the item's Rate. Num turns a
        /// missing item row into a price of 0.
        /// </summary>
        HsnTax TaxOf(int itemId)
        {
            HsnTax t;
            if (_hsnTax.TryGetValue(itemId, out t)) { return t; }
            var it = Taxes.For(itemId);
            t = new HsnTax { Vat = it.IsVat, VatPer = (double)it.Vat, Cgst = (double)it.Cgst,
                Sgst = (double)it.Sgst, OtherPer = (double)it.OtherPercent, OtherUnit = (double)it.OtherPerUnit,
                OtherName = it.OtherName, Inclusive = it.Inclusive,
                Price = Num(Util.SelectParticular("tblItem", "Rate", "ID=" + itemId).Rows.Cast<DataRow>().Select(r => r["Rate"]).FirstOrDefault()) };
            _hsnTax[itemId] = t;
            return t;
        }

        /// <summary>Every counter line gets its own slab once the schema carries it (R8).</summary>
        internal void ApplyCounterTax()
        {
            // Outside counter mode, or before the R8 schema exists, lines keep the tax that
            // buttonI_Click and DiscountAtEdit take from tblTaxMaster.
            if (!IsCounterSale || !RedesignHooks.R8Available) { return; }
            for (int i = 0; i < dgvPurchase1.Rows.Count; i++)
            {
                var row = dgvPurchase1.Rows[i];
                // Blank rows have no item ID to look up and are left untouched.
                if (row.Cells[3].Value == null || Convert.ToString(row.Cells[3].Value) == "") { continue; }
                var t = TaxOf(Convert.ToInt32(row.Cells[3].Value));
                // tax-inclusive entry: the typed rate is the shelf price, the tax comes out of it
                if (t.Inclusive) { row.Cells[6].Value = Math.Round(t.Rate, 6).ToString(CultureInfo.InvariantCulture); }
                double q = Num(row.Cells[5].Value), rate = Num(row.Cells[6].Value), dp = Num(row.Cells[7].Value);
                // Example: qty 2, rate 100 and discount 10% give disc 20 and net 180. At 5% with
                // OtherUnit 0.5, tax is 9 + 1 = 10, and the amount cell becomes 190.
                double disc = q * rate * dp / 100.0, net = q * rate - disc;
                // tax on the net (discount base)
                double tax = net * t.Percent / 100.0 + q * t.OtherUnit;  // + unit-wise other tax
                // Written with the invariant culture, so Num, CounterExact and CounterBeforeTax
                // parse the same numbers back.
                row.Cells[8].Value = disc.ToString(CultureInfo.InvariantCulture);
                row.Cells[9].Value = t.Name;
                row.Cells[ColTaxPer].Value = t.Percent.ToString(CultureInfo.InvariantCulture);
                row.Cells[ColTaxAmt].Value = tax.ToString(CultureInfo.InvariantCulture);
                // Counter lines carry no service charge, unlike rows built by buttonI_Click or
                // DiscountAtEdit.
                row.Cells[ColService].Value = "0";
                row.Cells[ColAmount].Value = (net + tax).ToString(CultureInfo.InvariantCulture);
            }
            // Points are applied after the total because calculateTotal overwrites txtamt with the
            // plain rounded sum.
            calculateTotal();
            ApplyCounterPoints();
        }

        // order grid column indices (SI at 0)
        const int ColItemId = 3, ColQty = 5, ColRate = 6, ColDisPer = 7, ColDisAmt = 8,
            ColTaxName = 9, ColTaxPer = 10, ColTaxAmt = 11, ColService = 12, ColAmount = 13;

        List<PayPart> _counterParts;           // pay/split: null = single mode (the radio buttons)
        Customer _counterCreditCustomer;       // set by the split when credit is among the parts
        decimal _counterTendered, _counterChange;

        /// <summary>
        /// Opens the split window for the current payable. The taxes are refreshed first, so the
        /// amount it reads and the tax figure it passes are current.
        /// </summary>
        void btnCounterSplit_Click(object sender, RoutedEventArgs e)
        {
            if (!Sales.Available) { MessageBox.Show(this, "The database has not been updated yet (update 7)."); return; }
            ApplyCounterTax();
            double amount;
            // A blank, unparsable or non-positive amount stops the split before the dialog opens.
            if (!double.TryParse(txtamt.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            { MessageBox.Show(this, "Add the items first."); return; }
            // The last argument is the bill's tax, the line amounts minus the pre-tax net. For
            // example, 105 - 100 gives 5.
            var w = new SplitPaymentWindow((decimal)amount, CounterCustomer(), "", 0m, Math.Round(CounterExact() - CounterBeforeTax(), 2)) { Owner = this };
            if (w.ShowDialog() != DialogResult.OK) { return; }
            _counterParts = w.Parts;
            _counterTendered = w.Tendered;
            _counterChange = w.Change;
            // The credit customer is kept only when some part has mode 2, the same code
            // CounterPaymentMode reports for credit.
            _counterCreditCustomer = w.Parts.Any(p => p.Mode == 2) ? w.CreditCustomer : null;
            // Shows each part's mode name and amount joined by " + ", plus the change when it is
            // above zero.
            btnCounterSplit.Content = "Paid: " + string.Join(" + ", _counterParts.Select(p => Sales.PayName(p.Mode.ToString()) + " " + p.Amount.ToString("0.##", CultureInfo.InvariantCulture)))
                + (_counterChange > 0 ? "  (change " + _counterChange.ToString("0.##", CultureInfo.InvariantCulture) + ")" : "");
        }

        /// <summary>Any payment mode change puts the bill back to a single payment.</summary>
        void ClearCounterSplit()
        {
            // Back to single mode: CounterPaymentMode and CounterTaxHook read the radios again,
            // and tendered and change return to 0.
            _counterParts = null;
            _counterTendered = _counterChange = 0;
            btnCounterSplit.Content = "Pay / split...";
        }

        /// <summary>Tax snapshot for every line: one slab, or (split sales) one per HSN.</summary>
        void CounterTaxHook()
        {
            // Runs inside the open transaction after InsertDetails, because its updates target the
            // tblTranDetail rows of tranid. The combo, modifier, price-list and kitchen steps run
            // for every bill; the rest runs only for counter bills on the R8 schema.
            Combos.SavePicks(Util.CON, tran, tranid, _comboPicks);
            Modifiers.SavePicks(Util.CON, tran, tranid, _modPicks);
            PriceLists.StampLines(Util.CON, tran, tranid);
            Kitchen.OnKotSaved(Util.CON, tran, tranid, null);
            if (!IsCounterSale || !RedesignHooks.R8Available) { return; }
            // Split payments go to SavePayments. The customer ID prefers the split's credit
            // customer, then the loyalty customer, then 0.
            if (_counterParts != null)
            {
                Sales.SavePayments(Util.CON, tran, tranid, txtKOT.Text.Trim(), _counterParts,
                    _counterTendered, _counterChange, 0, _counterCreditCustomer != null ? _counterCreditCustomer.Id : (CounterCustomer() != null ? CounterCustomer().Id : 0));
            }
            // SaveCounterCustomer rewrites the master totals before the single payment row is
            // written.
            SaveCounterCustomer();
            if (_counterParts == null) { Sales.SaveSinglePayment(Util.CON, tran, tranid, txtKOT.Text.Trim(), CounterCustomer() != null ? CounterCustomer().Id : 0); }
            // Walks the distinct item IDs in column 3. Each update covers every detail row of that
            // item on this bill, so repeated rows of one item get the same slab.
            foreach (var hsn in Enumerable.Range(0, dgvPurchase1.Rows.Count).Select(i => dgvPurchase1.Rows[i].Cells[3].Value)
                .Where(v => v != null && Convert.ToString(v) != "").Select(v => Convert.ToInt32(v)).Distinct())
            {
                var t = TaxOf(hsn);
                // Tax amounts are computed in SQL from the stored Qty*Rate-DiscountAmount, so they
                // match the inserted rows. A VAT rate is stored in the IGST columns. OleDb binds ?
                // placeholders by position, so the AddWithValue order must follow the placeholder
                // order.
                string q = "update tblTranDetail set CGSTPer=?, CGSTAmt=(Qty*Rate-DiscountAmount)*?/100, SGSTPer=?, SGSTAmt=(Qty*Rate-DiscountAmount)*?/100, " +
                    "IGSTPer=?, IGSTAmt=(Qty*Rate-DiscountAmount)*?/100 where TranId=? and ItemID=?";
                var uc = new OleDbCommand(q, Util.CON);
                // A VAT item stores 0 CGST and 0 SGST; a GST item stores 0 in IGST.
                double cg = t.Vat ? 0 : t.Cgst, sg = t.Vat ? 0 : t.Sgst, vat = t.Vat ? t.VatPer : 0;
                uc.Parameters.AddWithValue("@c", cg); uc.Parameters.AddWithValue("@ca", cg);
                uc.Parameters.AddWithValue("@s", sg); uc.Parameters.AddWithValue("@sa", sg);
                uc.Parameters.AddWithValue("@v", vat); uc.Parameters.AddWithValue("@va", vat);
                uc.Parameters.AddWithValue("@t", tranid); uc.Parameters.AddWithValue("@i", hsn);
                uc.Transaction = tran; uc.ExecuteNonQuery();
                // Written only when the other-tax columns exist. The SQL amount uses the same
                // net*percent/100 + qty*unit formula as ApplyCounterTax.
                if (Taxes.HasS8)
                {
                    var u8 = new OleDbCommand("update tblTranDetail set OtherTaxName=?, OtherTaxPer=?, OtherTaxUnit=?, OtherTaxAmt=(Qty*Rate-DiscountAmount)*?/100+Qty*? where TranId=? and ItemID=?", Util.CON);
                    u8.Parameters.AddWithValue("@n", t.OtherName); u8.Parameters.AddWithValue("@p", t.OtherPer); u8.Parameters.AddWithValue("@u", t.OtherUnit); u8.Parameters.AddWithValue("@pa", t.OtherPer); u8.Parameters.AddWithValue("@ua", t.OtherUnit); u8.Parameters.AddWithValue("@t", tranid); u8.Parameters.AddWithValue("@i", hsn);
                    u8.Transaction = tran; u8.ExecuteNonQuery();
                }
            }
            // local invariant: the bill-link stays split-aware
            if (_docKind != null)
            {
                if (_docKind == "VAT" || _orderParentId == 0) { _orderParentId = tranid; }
                // A lone GST bill has a null _docKind and is not linked. A lone VAT bill links to
                // itself.
                RedesignHooks.LinkDocument(Util.CON, tran, tranid, _docKind, _orderParentId);
            }
        }

        /// <summary>Print-side tax lines: one line per slab when split sales are active.</summary>
        DataTable CounterTaxLines()
        {
            // Builds the counter tax summary from the saved details, grouped by slab. Each group
            // yields up to three rows, and Add keeps only rows whose amount is non-zero. Example:
            // CGST 2.5, SGST 2.5, IGST 0 on a base of 200 give "CGST @ 2.5%" 5 and "SGST @ 2.5%"
            // 5. The column names match the ones Print reads from its tax table.
            var dt = new DataTable();
            dt.Columns.Add("TaxName"); dt.Columns.Add("Amount", typeof(double)); dt.Columns.Add("TaxAmount", typeof(double));
            foreach (DataRow g in Util.SelectParticular("tblTranDetail", "CGSTPer, SGSTPer, IGSTPer, sum(Qty*Rate-DiscountAmount) as B, sum(CGSTAmt) as C, sum(SGSTAmt) as S, sum(IGSTAmt) as V", "TranID=" + tranid + " group by CGSTPer, SGSTPer, IGSTPer").Rows)
            {
                double cg = Num(g["CGSTPer"]), sg = Num(g["SGSTPer"]), vat = Num(g["IGSTPer"]), b = Num(g["B"]);
                Add($"CGST @ {cg:0.##}%", b, g["C"]);
                Add($"SGST @ {sg:0.##}%", b, g["S"]);
                Add($"VAT @ {vat:0.##}%", b, g["V"]);
            }
            if (Taxes.HasS8)
            {
                // Only other-tax lines with a non-zero amount are grouped; an empty name prints as
                // "CESS".
                foreach (DataRow g in Util.SelectParticular("tblTranDetail", "OtherTaxName, sum(Qty*Rate-DiscountAmount) as B, sum(OtherTaxAmt) as O", "TranID=" + tranid + " and OtherTaxAmt<>0 group by OtherTaxName").Rows)
                { Add(Convert.ToString(g["OtherTaxName"]) == "" ? "CESS" : Convert.ToString(g["OtherTaxName"]), g["B"], g["O"]); }
            }
            return dt;
            // Local helper that writes into the dt declared above, rounding the base and the
            // amount to 2 places.
            void Add(string name, object baseAmt, object amt)
            { if (Num(amt) != 0) { dt.Rows.Add(name, Math.Round(Num(baseAmt), 2), Math.Round(Num(amt), 2)); } }
        }

        /// <summary>Counter Save: validation, one bill or (food and liquor mixed) two,
        /// then the receipt prints.</summary>
        void SaveCounterOrder(object sender, RoutedEventArgs e)
        {
            // Without the R8 schema there are no slabs, so the plain save runs instead.
            if (!RedesignHooks.R8Available) { btnSave_Click(sender, e); return; }
            // Re-taxed before the checks so that the customer, credit and split tests see the
            // current amounts.
            ApplyCounterTax();
            string err = CheckCounterCustomer();
            if (err != null) { MessageBox.Show(this, err); return; }
            double typed;
            // The split total must equal the typed amount exactly; any change to the bill after
            // the split forces a new split.
            if (_counterParts != null && double.TryParse(txtamt.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out typed)
                && _counterParts.Sum(p => p.Amount) != (decimal)typed)
            {
                MessageBox.Show(this, "The bill changed after the split was entered: press Split / change again.");
                ClearCounterSplit();
                return;
            }
            // two bills, one per tax kind, when food and drinks are mixed
            var rows = Enumerable.Range(0, dgvPurchase1.Rows.Count)
                .Select(i => (object[])Enumerable.Range(0, dgvPurchase1.ColumnCount).Select(c => dgvPurchase1.Rows[i].Cells[c].Value).ToArray())
                .Where(v => v[3] != null && Convert.ToString(v[3]) != "").ToList();
            // Rows are split by their item's slab: VAT items in one list and all the rest for GST.
            var vat = rows.Where(v => TaxOf(Convert.ToInt32(v[3])).Vat).ToList();
            // Except compares the row arrays by reference, and each row is a separate array, so
            // gst holds exactly the rows not in vat.
            var gst = rows.Except(vat).ToList();
            // Reset so that the first bill of this save becomes the link parent in CounterTaxHook.
            _orderParentId = 0;
            // A single-kind cart is saved as one bill through btnSave_Click. A VAT cart takes the
            // next VAT number, and any other cart takes the normal serial.
            if (vat.Count == 0 || gst.Count == 0)
            {
                _docKind = vat.Count > 0 ? "VAT" : null;
                txtKOT.Text = _docKind == "VAT" ? RedesignHooks.NextVatNumber() : SerialNo();
                HeaderForNextPrint(_docKind);
                // NextBillTexts is cleared even if the save throws, so the header prepared for
                // this bill cannot leak into a later print.
                try { btnSave_Click(sender, e); }
                finally { ReportDocument.NextBillTexts = null; }
                return;
            }
            // Two bills cannot share one split, so a mixed cart must be paid in a single mode.
            if (_counterParts != null) { MessageBox.Show(this, "An order with liquor (VAT) and food (GST) makes two bills: pay each in one mode (no split)."); return; }
            try
            {
                // The VAT bill is saved and committed before the GST one. If the GST bill then
                // fails, only its own transaction is rolled back and the VAT bill stays saved.
                foreach (var part in new[] { (kind: "VAT", list: vat), (kind: "GST", list: gst) })
                {
                    // The grid shows only this bill's lines, because InsertDetails, the totals and
                    // Print all read the grid.
                    ShowLines(part.list);
                    _docKind = part.kind;
                    txtKOT.Text = part.kind == "VAT" ? RedesignHooks.NextVatNumber() : SerialNo();
                    // ValidateFields also sets tranid to max(ID)+1, so the second bill gets the ID
                    // after the first committed one.
                    string v = ValidateFields();
                    // On a failed check the full cart is restored in the grid before returning.
                    if (v != "") { MessageBox.Show(v); ShowLines(rows); return; }
                    if (Util.CON.State == System.Data.ConnectionState.Closed) { Util.CON.Open(); }
                    tran = Util.CON.BeginTransaction();
                    // Claim kind 4 is used for VAT bills and 2 for the rest, the same choice
                    // btnSave_Click makes.
                    RedesignHooks.ClaimInSave(Util.CON, tran, part.kind == "VAT" ? 4 : 2, ref tranid, txtKOT);
                    insertTranmaster();
                    InsertDetails();
                    CounterTaxHook();
                    tran.Commit(); Util.CON.Close();
                    BillStock.SyncAfterBill(this);
                    HeaderForNextPrint(part.kind);
                    // Receipt and KOT printing go through AfterSave when it is enabled; otherwise
                    // Print runs on the lines now in the grid.
                    if (AfterSave.Enabled) { AfterSave.Receipt(this, tranid); KotPrint.AfterCounterBill(this, tranid); } else { Print(); }
                }
                // Both bills are saved at this point, and R_efresh swaps in an empty window.
                R_efresh();
                return;
            }
            catch (Exception ex)
            {
                // A rollback that fails itself is ignored, so the error message below is still
                // shown.
                if (tran != null) { try { tran.Rollback(); } catch { } }
                var inv = ex as InventoryException;
                // Inventory errors show their own message; every other failure shows a generic
                // one.
                MessageBox.Show(inv != null ? inv.Message : "The transaction failed due to an error");
                return;
            }
            finally { ReportDocument.NextBillTexts = null; Util.CON.Close(); }
        }

        /// <summary>
        /// Copies each row array before renumbering column 0 to 1..n, so the caller's saved rows
        /// keep their values for a later restore.
        /// </summary>
        void ShowLines(List<object[]> lines)
        {
            dgvPurchase1.Rows.Clear();
            for (int i = 0; i < lines.Count; i++) { var v = (object[])lines[i].Clone(); v[0] = i + 1; dgvPurchase1.Rows.Add(v); }
            calculateTotal();
        }

        /// <summary>Print-header texts for the next print only: company block plus the ID
        /// label the doc kind needs (GSTIN/VAT TIN).</summary>
        void HeaderForNextPrint(string docKind)
        {
            // With no company row, NextBillTexts is left unchanged.
            var d = Util.SelectParticular("tblCompanyInfo", "CompanyName,Address,PhoneNo,Website", "1=1");
            if (d.Rows.Count == 0) { return; }
            // A VAT bill prints the VAT TIN and "VAT INVOICE"; any other bill prints the Website
            // column under the GSTIN label and "TAX INVOICE".
            bool vat = docKind == "VAT";
            ReportDocument.NextBillTexts = new Dictionary<string, string>
            {
                ["txtCompanyName"] = Convert.ToString(d.Rows[0]["CompanyName"]),
                ["txtAddress"] = Convert.ToString(d.Rows[0]["Address"]),
                ["txtNumber"] = Convert.ToString(d.Rows[0]["PhoneNo"]),
                ["GSTINNO"] = vat ? RedesignHooks.VatTin() : Convert.ToString(d.Rows[0]["Website"]),
                ["txtTaxIdLabel"] = vat ? "VAT TIN" : "GSTIN",
                ["txtDocTitle"] = vat ? "VAT INVOICE" : "TAX INVOICE",
            };
        }

        /// <summary>
        /// Null, DBNull and unparsable values all give 0. "12.5" gives 12.5 and "" gives 0, with
        /// the invariant culture used both ways.
        /// </summary>
        static double Num(object v) { double d; return v != null && v != System.DBNull.Value && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0; }
        /// <summary>
        /// The conversion goes through double, so the decimal keeps only double precision.
        /// </summary>
        static decimal Dn(object v) { return (decimal)Num(v); }

        /// <summary>
        /// Sums the amount column (tax included) over rows that have an item ID.
        /// </summary>
        decimal CounterExact(Func<object[], bool> include = null)
        {
            return Enumerable.Range(0, dgvPurchase1.Rows.Count).Select(i => dgvPurchase1.Rows[i]).Where(r => r.Cells[3].Value != null && Convert.ToString(r.Cells[3].Value) != "")
                .Sum(r => Dn(r.Cells[ColAmount].Value));
        }

        /// <summary>
        /// Pre-tax net of rows with an item ID: qty 2, rate 100 and discount 20 give 180.
        /// </summary>
        decimal CounterBeforeTax()
        {
            return Enumerable.Range(0, dgvPurchase1.Rows.Count).Select(i => dgvPurchase1.Rows[i]).Where(r => r.Cells[3].Value != null && Convert.ToString(r.Cells[3].Value) != "")
                .Sum(r => Dn(r.Cells[ColQty].Value) * Dn(r.Cells[ColRate].Value) - Dn(r.Cells[ColDisAmt].Value));
        }
        /// <summary>
        /// Returns the plan's primary holder, or null when there is no plan, no primary holder, or
        /// the customer schema is missing.
        /// </summary>
        Customer CounterCustomer()
        { var main = Sales.Available26 ? _counterLoyalty?.Primary : null; return main == null ? null : Sales.CustomerById(main.CustomerId); }

        /// <summary>
        /// Opens the loyalty window with the current total, pre-tax net and plan. An empty result
        /// removes the plan, and any split is dropped because the payable can change.
        /// </summary>
        void btnCounterCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (!Sales.Available26) { MessageBox.Show(this, "The database has not been updated yet (update 8)."); return; }
            ApplyCounterTax();
            // Refuses to open the window while the bill total is zero or negative.
            if (CounterExact() <= 0) { MessageBox.Show(this, "Add the items first."); return; }
            var w = new LoyaltyWindow(CounterExact(), CounterBeforeTax(), _counterLoyalty) { Owner = this };
            if (w.ShowDialog() != DialogResult.OK) { return; }
            _counterLoyalty = w.Plan.Lines.Count == 0 ? null : w.Plan;
            ClearCounterSplit();
            ShowCounterCustomer();
            ApplyCounterPoints();
        }

        /// <summary>
        /// Lists each holder's name, adding the points used and their value in rupees when that
        /// holder redeems points.
        /// </summary>
        void ShowCounterCustomer()
        {
            // one row per holder, each with its own redemption (multiple redemption)
            lblCounterCustomer.Text = _counterLoyalty == null ? ""
                : string.Join(", ", _counterLoyalty.Lines.Select(l => l.Name + (l.PointsUsed > 0 ? $" uses {l.PointsUsed:0} points (Rs {l.Value:0.00})" : "")));
        }

        /// <summary>The amount field mirrors the points discount (all-or-nothing).</summary>
        void ApplyCounterPoints()
        {
            // With no plan, or a plan worth 0 points, the amount keeps calculateTotal's value.
            // Otherwise it shows Loyalty.Payable with two decimals.
            if (_counterLoyalty == null || _counterLoyalty.Value == 0) { return; }
            txtamt.Text = Loyalty.Payable(CounterExact(), _counterLoyalty.Value).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Credit payment / credit part: the customer is required and the limit
        /// is re-checked at Save.</summary>
        string CheckCounterCustomer()
        {
            // A split supplies its own credit customer, so only a single credit payment requires
            // the loyalty customer.
            if (rbPayCredit.IsChecked == true && CounterCustomer() == null && _counterParts == null)
            { return "A credit bill needs its customer: press Customer / points and choose the customer."; }
            // The credit amount is the whole typed amount for the credit radio, otherwise the sum
            // of the split's mode-2 parts, and 0 when neither applies.
            decimal credit = rbPayCredit.IsChecked == true && double.TryParse(txtamt.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var a)
                ? (decimal)a : _counterParts == null ? 0 : _counterParts.Where(p => p.Mode == 2).Sum(p => p.Amount);
            // Approval is asked for the split's credit customer first and the loyalty customer
            // second. Declining stops the save.
            if (credit > 0 && !Sales.ApproveCredit(this, _counterCreditCustomer != null ? _counterCreditCustomer.Id : (CounterCustomer() != null ? CounterCustomer().Id : 0), credit))
            { return "Not saved: the credit is above the customer's limit and was not approved."; }
            // Without a plan there is nothing more to check, and null means the save may continue.
            if (_counterLoyalty == null) { return null; }
            decimal exact = CounterExact();
            // The eligible earn base is computed from the payable after points, then checked
            // against the plan by Loyalty.Check.
            var elig = Loyalty.Eligible(Loyalty.Payable(exact, _counterLoyalty.Value), CounterBeforeTax(), _counterLoyalty.Value);
            return Loyalty.Check(_counterLoyalty, exact, elig);
        }

        /// <summary>Stamps the customer and the redeemed points on the master row, re-prices
        /// the bill and saves the loyalty plan; a VAT bill redeems no points, and the
        /// earnable amount is shared in proportion of what each holder can earn.</summary>
        void SaveCounterCustomer()
        {
            // Runs inside the save transaction from CounterTaxHook, after the master row exists,
            // because it updates that row by tranid.
            if (!Sales.Available26 || _counterLoyalty == null) { return; }
            var main = CounterCustomer();
            // A VAT bill redeems no points: used becomes 0 and each line's PointsUsed is zeroed
            // below.
            bool fin = _docKind != "VAT";
            var plan = _counterLoyalty.Clone();
            decimal exact = CounterExact();
            decimal used = fin ? plan.Value : 0;
            decimal payable = Loyalty.Payable(exact, used);
            decimal elig = Loyalty.Eligible(payable, CounterBeforeTax(), _counterLoyalty.Value);
            decimal planAsked = plan.Lines.Sum(l => l.EarnBase);
            foreach (var l in plan.Lines)
            {
                if (!fin) { l.PointsUsed = 0; }
                // Eligible earnings are shared by each holder's requested base. With bases 60 and
                // 30 and elig 45, they become 30 and 15. A zero total gives everyone 0.
                l.EarnBase = planAsked == 0 ? 0 : Sales.R2(elig * l.EarnBase / planAsked);
            }
            // SubTotal and GrandTotal are both set to the payable after points, replacing the
            // typed amount that insertTranmaster stored.
            var cmd = new OleDbCommand("UPDATE tblTranMaster SET customer_no=?, customer_name=?, CustomerID=?, PointsApplied=?, "
                + "pointamt=?, GrandTotal=?, SubTotal=? WHERE ID=?", Util.CON);
            cmd.Parameters.AddWithValue("p0", main != null ? main.Mobile : ""); cmd.Parameters.AddWithValue("p1", main != null ? main.Name : "");
            cmd.Parameters.AddWithValue("p2", main != null ? main.Id : 0); cmd.Parameters.AddWithValue("p3", (int)plan.PointsUsed);
            cmd.Parameters.AddWithValue("p4", (double)plan.Value); cmd.Parameters.AddWithValue("p5", (double)payable);
            cmd.Parameters.AddWithValue("p6", (double)payable); cmd.Parameters.AddWithValue("p7", tranid);
            cmd.Transaction = tran; cmd.ExecuteNonQuery();
            Loyalty.SavePlan(Util.CON, tran, tranid, txtKOT.Text.Trim(), 0, plan);
            // The amount box shows what was actually charged after the save.
            txtamt.Text = payable.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Sets the customer / points plan of the bill from outside the form.</summary>
        internal void SetCounterLoyalty(LoyaltyPlan plan)
        {
            // Replaces the plan without clearing a split, then refreshes the label and the
            // payable.
            _counterLoyalty = plan;
            ShowCounterCustomer();
            ApplyCounterPoints();
        }

        /// <summary>
        /// Loads tiles, waiters and a fresh bill number. viewdetails runs last, so a saved bill's
        /// own number and values replace the fresh ones.
        /// </summary>
        private void frmDirectSale_Load(object sender, RoutedEventArgs e)
        {
            fetchGroup();
            FetchTable();
            Util.FillComboBox(cmbwaiter, Util.CON, "Select ID,WaiterName from tblWaiter", "WaiterName", "ID");
            txtKOT.Text = SerialNo();
            viewdetails();
        }

        private void fetchGroup()
        {
            // Only groups with Visibility=1 get a tile. Each tile's Tag holds the group ID, and
            // its image comes from the GroupImage folder.
            da = new OleDbDataAdapter("Select ID,GroupName,GroupImage,Visibility from tblGroup where  Visibility=1", Util.CON);
            dt = new DataTable();
            da.Fill(dt);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button button = new Button();
                button.SetResourceReference(FrameworkElement.StyleProperty, "TileButton");
                string image = System.IO.Path.Combine(ImageHelper.ImageFolder("GroupImage"), dt.Rows[i]["GroupImage"].ToString());
                button.Content = DirectPortUi.Content(dt.Rows[i][1].ToString(), ImageHelper.Load(image, 160));
                button.Tag = dt.Rows[i][0].ToString();
                button.Click += buttonv_Click;
                panel4.Children.Add(button);
            }
        }

        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                TblID = Convert.ToInt32(button.Tag.ToString());
            }
        }

        /// <summary>
        /// Replaces the item tiles with the group's items. Each tile's Tag is the item ID from
        /// column 0, and its label is column 2 of tblItem.
        /// </summary>
        private void buttonv_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            button.BackColor = System.Drawing.Color.AliceBlue;
            if (button == null) { return; }
            da = new OleDbDataAdapter("Select * from tblItem where GroupID=" + button.Tag.ToString(), Util.CON);
            dt = new DataTable();
            da.Fill(dt);
            panel5.Children.Clear();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Items that Combos.Offered rejects get no tile.
                if (!Combos.Offered(Convert.ToInt32(dt.Rows[i][0]))) { continue; }
                Button item = new Button();
                item.SetResourceReference(FrameworkElement.StyleProperty, "TileButton");
                item.Content = DirectPortUi.Content(dt.Rows[i][2].ToString(), null);
                item.Tag = dt.Rows[i][0].ToString();
                item.Click += buttonI_Click;
                panel5.Children.Add(item);
            }
        }

        /// <summary>
        /// Adds one tapped item: size pick, combo and modifier hooks, then a new row or qty+1 on an
        /// existing row, and finally each extra item returned by the hooks.
        /// </summary>
        private void buttonI_Click(object sender, RoutedEventArgs e)
        {
            int existingRow = -1;
            Button button = sender as Button;
            if (button != null)
            {
                // a sized dish resolves to the size picked
                int itemId = SizeHook.OnTap(this, Convert.ToInt32(button.Tag));
                // 0 means the size pick was cancelled, and nothing is added.
                if (itemId == 0) { return; }
                if (itemId != Convert.ToInt32(button.Tag)) { button = new Button { Tag = itemId.ToString() }; }
            }
            bool comboOk, modOk;
            List<int> extras, modExtras;
            if (button != null) { (comboOk, extras) = ComboHook.OnAdd(this, Convert.ToInt32(button.Tag), _comboPicks); }
            else { extras = new List<int>(); comboOk = true; }
            // A cancelled combo pick stops the add before the grid changes.
            if (!comboOk) { return; }
            if (button != null) { (modOk, modExtras) = ModHook.OnAdd(this, Convert.ToInt32(button.Tag), _modPicks); }
            else { modExtras = new List<int>(); modOk = true; }
            if (!modOk) { return; }
            // Combo extras come first, then modifier extras, in the order they are added below.
            extras = extras.Concat(modExtras).ToList();
            if (button == null) { return; }

            // Returns nothing for an item that is hidden or has no matching group or tax row, and
            // then no row is added.
            da = new OleDbDataAdapter("Select I.ID,I.GroupID,G.GroupName,I.ItemName,I.Rate,I.TaxID,T.TaxName,T.TaxPercent,I.Discount,I.ServiceChargeApplicable from tblItem as I,tblGroup as G,tblTaxMaster as T where I.ID=" + button.Tag.ToString() + "and I.GroupID=G.ID and I.TaxID=T.ID and I.Visibility=1", Util.CON);
            DataTable items = new DataTable();
            da.Fill(items);
            if (items.Rows.Count > 0)
            {
                // The stored rate is replaced by the price-list rate before the row is built.
                items.Rows[0]["Rate"] = PriceLists.RateFor(Convert.ToInt32(items.Rows[0]["ID"]), Convert.ToDecimal(items.Rows[0]["Rate"]), null);
            }
            foreach (DataRow item in items.Rows)
            {
                for (int i = 0; i < dgvPurchase1.Rows.Count; i++)
                {
                    // Finds the last grid row that already holds this item ID.
                    if (dgvPurchase1.Rows[i].Cells[3].Value != null && dgvPurchase1.Rows[i].Cells[3].Value.ToString() == item["ID"].ToString())
                    {
                        existingRow = i;
                    }
                }
            }
            foreach (DataRow item in items.Rows)
            {
                // New row with qty 1. Rate 200, discount 10%, tax 5% and service 10% give disc 20,
                // tax 9 and service 20 (taken on qty*rate), so the amount is 209.
                if (existingRow == -1)
                {
                    int row = dgvPurchase1.Rows.Count;
                    dgvPurchase1.Rows.Add();
                    var cells = dgvPurchase1.Rows[row].Cells;
                    cells[0].Value = row + 1;
                    cells[1].Value = item["GroupID"].ToString();
                    cells[2].Value = item["GroupName"].ToString();
                    cells[3].Value = item["ID"].ToString();
                    cells[4].Value = item["ItemName"].ToString();
                    cells[5].Value = "1";
                    cells[6].Value = item["Rate"].ToString();
                    cells[7].Value = item["Discount"].ToString();
                    double qty = Convert.ToDouble(cells[5].Value.ToString());
                    double rate = Convert.ToDouble(cells[6].Value.ToString());
                    double discount = qty * rate * Convert.ToDouble(cells[7].Value.ToString()) / 100;
                    cells[8].Value = discount.ToString();
                    cells[9].Value = item["TaxName"].ToString();
                    cells[10].Value = item["TaxPercent"].ToString();
                    double tax = (qty * rate - discount) * Convert.ToDouble(item["TaxPercent"].ToString()) / 100;
                    cells[11].Value = tax.ToString();
                    double service = 0;
                    if (item["ServiceChargeApplicable"].ToString().Trim() != "0")
                    {
                        // The service percent is the first row of tblServiceCharges.
                        DataTable charges = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
                        service = qty * rate * Convert.ToDouble(charges.Rows[0][0].ToString()) / 100;
                    }
                    cells[12].Value = service.ToString();
                    cells[13].Value = (qty * rate - discount + tax + service).ToString();
                }
                else
                {
                    // A repeated tap adds 1 to the quantity, and DiscountAtEdit rebuilds that row.
                    int qty = Convert.ToInt32(dgvPurchase1.Rows[existingRow].Cells[5].Value?.ToString() ?? "0");
                    dgvPurchase1.Rows[existingRow].Cells[5].Value = (qty + 1).ToString();
                    DiscountAtEdit(existingRow);
                }
            }
            calculateTotal();
            // combo parts and modifiers picked with the dish go onto the bill too
            foreach (int extra in extras)
            {
                // Each extra is added as if its tile were tapped, so the size, combo and modifier
                // hooks run again for it.
                buttonI_Click(new Button { Tag = extra.ToString() }, e);
            }
        }

        /// <summary>
        /// Rebuilds every row before a save, using the tax percent already in the grid. The
        /// database row is read only for the service flag, and an item no longer visible leaves
        /// item.Rows empty, which throws into btnSave_Click's catch.
        /// </summary>
        private void Recalculate()
        {
            if (dgvPurchase1.Rows.Count == 0) { return; }
            for (int i = 0; i < dgvPurchase1.Rows.Count; i++)
            {
                var cells = dgvPurchase1.Rows[i].Cells;
                da = new OleDbDataAdapter("Select I.ID,I.GroupID,G.GroupName,I.ItemName,I.Rate,I.TaxID,T.TaxName,T.TaxPercent,I.Discount,I.ServiceChargeApplicable from tblItem as I,tblGroup as G,tblTaxMaster as T where I.ID=" + Convert.ToInt32(cells[3].Value.ToString()) + "and I.GroupID=G.ID and I.TaxID=T.ID and I.Visibility=1", Util.CON);
                DataTable item = new DataTable();
                da.Fill(item);
                double qty = Convert.ToDouble(cells[5].Value.ToString());
                double rate = Convert.ToDouble(cells[6].Value.ToString());
                double discount = qty * rate * Convert.ToDouble(cells[7].Value.ToString()) / 100;
                cells[8].Value = discount.ToString();
                double tax = (qty * rate - discount) * Convert.ToDouble(cells[10].Value.ToString()) / 100;
                cells[11].Value = tax.ToString();
                double service = 0;
                if (item.Rows[0]["ServiceChargeApplicable"].ToString().Trim() != "0")
                {
                    DataTable charges = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
                    service = qty * rate * Convert.ToDouble(charges.Rows[0][0].ToString()) / 100;
                }
                cells[12].Value = service.ToString();
                cells[13].Value = (qty * rate - discount + tax + service).ToString();
            }
            calculateTotal();
        }

        /// <summary>
        /// Returns the first failing check's message after focusing that field, or "" when all
        /// pass. For a new bill it also sets tranid to max(ID)+1, or to 1 when tblTranMaster is
        /// empty.
        /// </summary>
        private string ValidateFields()
        {
            if (txtKOT.Text == "")
            {
                txtKOT.Focus();
                return "Please Enter KOT NO";
            }
            if (cmbwaiter.Text == "")
            {
                cmbwaiter.Focus();
                return "Please Select Waiter";
            }
            if (txtamt.Text == "")
            {
                txtamt.Focus();
                return "Please Enter Amount";
            }
            if (btnSave.Text.Trim() == "&Save")
            {
                da = new OleDbDataAdapter("select max(ID) from tblTranMaster", Util.CON);
                DataTable last = new DataTable();
                da.Fill(last);
                tranid = last.Rows[0][0].ToString() == "" ? 1 : Convert.ToInt32(last.Rows[0][0].ToString()) + 1;
            }
            return "";
        }

        /// <summary>
        /// Sums the amount column and rounds to whole units away from zero: 104.5 shows as
        /// "105.00". An empty or unparsable cell ends the loop in the catch, and txtamt keeps its
        /// old text.
        /// </summary>
        public void calculateTotal()
        {
            try
            {
                for (int i = 0; i < dgvPurchase1.Rows.Count; i++)
                {
                    subtotal += Convert.ToDouble(dgvPurchase1.Rows[i].Cells[13].Value.ToString());
                }
                txtamt.Text = Math.Round(subtotal, MidpointRounding.AwayFromZero).ToString("0.00");
                subtotal = 0;
            }
            catch (Exception)
            {
                subtotal = 0;
            }
        }

        /// <summary>
        /// Keypad codes: 0 to 9 type a digit, 10 types ".", and 11 clears the cell.
        /// </summary>
        private void switchcaseNumeric(int i)
        {
            if (i >= 0 && i <= 9) { key(i.ToString()); }
            else if (i == 10) { key("."); }
            else if (i == 11) { key(""); }
        }

        /// <summary>
        /// Digits are appended only when the last clicked column is 5 (quantity); an empty key
        /// clears the clicked cell in any column. Nothing is recalculated until the cell is left or
        /// edited.
        /// </summary>
        private void key(string i)
        {
            if (cellindex == 5)
            {
                dgvPurchase1.Rows[rowindex].Cells[cellindex].Value = dgvPurchase1.Rows[rowindex].Cells[cellindex].Value.ToString() + i;
            }
            if (i == "")
            {
                dgvPurchase1.Rows[rowindex].Cells[cellindex].Value = "";
            }
        }

        /// <summary>
        /// Closes and disposes of the window without saving.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }

        /// <summary>
        /// Recalculates one row in decimal, taking the tax percent from tblTaxMaster rather than
        /// from the grid. Any exception is swallowed, leaving the row and the total as they were.
        /// </summary>
        private void DiscountAtEdit(int row)
        {
            try
            {
                var cells = dgvPurchase1.Rows[row].Cells;
                da = new OleDbDataAdapter("Select I.ID,I.GroupID,G.GroupName,I.ItemName,I.Rate,I.TaxID,T.TaxName,T.TaxPercent,I.Discount,I.ServiceChargeApplicable from tblItem as I,tblGroup as G,tblTaxMaster as T where I.ID=" + Convert.ToInt32(cells[3].Value.ToString()) + " and I.GroupID=G.ID and I.TaxID=T.ID", Util.CON);
                DataTable item = new DataTable();
                da.Fill(item);
                if (cells[3].Value.ToString() != "")
                {
                    decimal qty = Convert.ToDecimal(cells[5].Value.ToString());
                    decimal rate = Convert.ToDecimal(cells[6].Value.ToString());
                    decimal discount = qty * rate * Convert.ToDecimal(cells[7].Value.ToString()) / 100;
                    cells[8].Value = discount.ToString();
                    decimal tax = (qty * rate - discount) * Convert.ToDecimal(item.Rows[0]["TaxPercent"].ToString()) / 100;
                    cells[11].Value = tax.ToString();
                    decimal service = 0;
                    if (item.Rows[0]["ServiceChargeApplicable"].ToString().Trim() != "0")
                    {
                        DataTable charges = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
                        service = qty * rate * Convert.ToDecimal(charges.Rows[0][0].ToString()) / 100;
                    }
                    cells[12].Value = service.ToString();
                    cells[13].Value = (qty * rate - discount + tax + service).ToString();
                }
                calculateTotal();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records the clicked cell for the keypad. A click in the MyButton column asks before
        /// removing the row, then lets ModHook drop the modifiers tied to it and recalculates each
        /// row it reports as changed.
        /// </summary>
        private void dgvPurchase_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            rowindex = dgvPurchase1.SelectedCells[0].RowIndex;
            cellindex = dgvPurchase1.CurrentCell.ColumnIndex;
            if (e.ColumnIndex == dgvPurchase1.Columns["MyButton"].Index && e.RowIndex >= 0)
            {
                if (MessageBox.Show(this, "Do you want to remove this row?", "RetailKey Dine", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // The item ID and qty are read before RemoveAt, because the row is gone
                    // afterwards.
                    int itemId = int.TryParse(Convert.ToString(dgvPurchase1.Rows[e.RowIndex].Cells[3].Value), out var id) ? id : 0;
                    int qty = int.TryParse(Convert.ToString(dgvPurchase1.Rows[e.RowIndex].Cells[5].Value), out var q) ? q : 0;
                    dgvPurchase1.Rows.RemoveAt(e.RowIndex);
                    // modifiers riding on the removed dish go with it
                    foreach (int changed in ModHook.OnDishRemoved(dgvPurchase1, itemId, qty, _modPicks))
                    {
                        DiscountAtEdit(changed);
                    }
                }
                calculateTotal();
            }
        }

        private void btnone_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(1); }
        private void btntwo_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(2); }
        private void btnThree_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(3); }
        private void btnfour_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(4); }
        private void btnFive_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(5); }
        private void btnsix_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(6); }
        private void btnseven_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(7); }
        private void btneight_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(8); }
        private void btnnine_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(9); }
        private void btnZero_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(0); }
        private void btndot_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(10); }
        private void btndel2_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(11); }

        private void dgvPurchase_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            DiscountAtEdit(e.RowIndex);
        }

        /// <summary>
        /// Uses BillNumbers.Next(2) when BillStock is available. Otherwise it returns the tblBillNo
        /// max for Type 2 plus 1, or "1" when there is no row. insertTranmaster advances that
        /// counter inside the save.
        /// </summary>
        private string SerialNo()
        {
            if (BillStock.Available)
            {
                return BillNumbers.Next(2);
            }
            DataTable last = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=2");
            if (last.Rows.Count == 0)
            {
                return "1";
            }
            return (Convert.ToInt32(last.Rows[0][0].ToString()) + 1).ToString();
        }

        /// <summary>
        /// One tile per visible table, tagged with its ID. A table with status 1 is painted red.
        /// </summary>
        private void FetchTable()
        {
            DataTable tables = Util.SelectParticular("tblTableName", "ID,TableName,Status", "Visibility=1");
            for (int i = 0; i < tables.Rows.Count; i++)
            {
                Button button = new Button();
                button.SetResourceReference(FrameworkElement.StyleProperty, "TileButton");
                button.Text = tables.Rows[i]["TableName"].ToString();
                if (Convert.ToInt32(tables.Rows[i][2].ToString()) == 1)
                {
                    button.BackColor = System.Drawing.Color.Red;
                }
                button.Tag = tables.Rows[i][0].ToString();
                button.Click += buttonT_Click;
                pnlTable.Children.Add(button);
            }
        }

        /// <summary>
        /// Payment code stored on the master row. A split with one part gives that part's mode, and
        /// more parts give "5". Otherwise UPI gives "4", card "1" and credit "2", and anything
        /// else, including no radio checked, gives "0".
        /// </summary>
        internal string CounterPaymentMode
        {
            get
            {
                if (_counterParts != null)
                {
                    return _counterParts.Count == 1 ? _counterParts[0].Mode.ToString() : "5";
                }
                if (rbPayUpi.IsChecked == true) { return "4"; }
                if (rbPayCard.IsChecked == true) { return "1"; }
                if (rbPayCredit.IsChecked == true) { return "2"; }
                return "0";
            }
        }

        /// <summary>
        /// Runs only for a new bill, so an update keeps its master row. SubTotal and GrandTotal
        /// both take the typed amount. A VAT bill advances the VAT counter instead of tblBillNo
        /// Type 2.
        /// </summary>
        private void insertTranmaster()
        {
            if (btnSave.Text.Trim() != "&Save") { return; }
            Cmd = new OleDbCommand("Insert into tblTranMaster(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode) VALUES (?,?,?,?,0,?,?,?,2,?,?)", Util.CON);
            Cmd.Parameters.AddWithValue("@id", tranid);
            Cmd.Parameters.AddWithValue("@bill", txtKOT.Text.Trim());
            Cmd.Parameters.AddWithValue("@date", Convert.ToDateTime(txtdate.Text.Trim()).ToString());
            Cmd.Parameters.AddWithValue("@table", TblID);
            Cmd.Parameters.AddWithValue("@waiter", Convert.ToInt32(cmbwaiter.SelectedValue));
            Cmd.Parameters.AddWithValue("@sub", Convert.ToDouble(txtamt.Text.Trim()));
            Cmd.Parameters.AddWithValue("@grand", Convert.ToDouble(txtamt.Text.Trim()));
            Cmd.Parameters.AddWithValue("@login", ClsUtility.LoginAutoID);
            Cmd.Parameters.AddWithValue("@mode", CounterPaymentMode);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
            Cmd.Cancel();
            RedesignHooks.OrderSaved(Util.CON, tran, tranid, OrderType);
            if (_docKind == "VAT")
            {
                RedesignHooks.AdvanceVatCounter(Util.CON, tran);
                return;
            }
            Cmd = new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=2", Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
            Cmd.Cancel();
        }

        /// <summary>
        /// Inserts one detail row per grid row under tranid. The quantity is converted with
        /// ToInt32, so a fractional quantity throws and the whole save rolls back.
        /// </summary>
        private void InsertDetails()
        {
            for (int i = 0; i < dgvPurchase1.Rows.Count; i++)
            {
                var cells = dgvPurchase1.Rows[i].Cells;
                Cmd = new OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,TaxName,TaxPer,TaxAmount,ServiceCharges,Amount) VALUES (?,?,?,?,?,?,?,?,?,?,?)", Util.CON);
                Cmd.Parameters.AddWithValue("@tran", tranid);
                Cmd.Parameters.AddWithValue("@item", Convert.ToInt32(cells[3].Value.ToString()));
                Cmd.Parameters.AddWithValue("@qty", Convert.ToInt32(cells[5].Value.ToString()));
                Cmd.Parameters.AddWithValue("@rate", Convert.ToDouble(cells[6].Value.ToString()));
                Cmd.Parameters.AddWithValue("@disper", Convert.ToDouble(cells[7].Value.ToString()));
                Cmd.Parameters.AddWithValue("@disamt", Convert.ToDouble(cells[8].Value.ToString()));
                Cmd.Parameters.AddWithValue("@taxname", cells[9].Value.ToString());
                Cmd.Parameters.AddWithValue("@taxper", Convert.ToDouble(cells[10].Value.ToString()));
                Cmd.Parameters.AddWithValue("@taxamt", Convert.ToDouble(cells[11].Value.ToString()));
                Cmd.Parameters.AddWithValue("@service", Convert.ToDouble(cells[12].Value.ToString()));
                Cmd.Parameters.AddWithValue("@amount", Convert.ToDouble(cells[13].Value.ToString()));
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes the bill's old detail rows so that InsertDetails can write the edited lines in
        /// an update.
        /// </summary>
        private void DeleteKOT()
        {
            Cmd = new OleDbCommand("delete from tblTranDetail where TranId=" + tranid, Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Prints the bill. The line amounts are qty*rate before discount and tax. The tax,
        /// discount and service summaries are read back from tblTranDetail for tranid, so Print
        /// only works after the save has committed.
        /// </summary>
        private void Print()
        {
            CryDirectSale report = new CryDirectSale();
            report.ReportDefinition.ReportObjects["txtBillNo"].Text = txtKOT.Text.Trim();
            report.ReportDefinition.ReportObjects["txtwaiterName"].Text = cmbwaiter.Text.Trim();

            DataTable lines = new DataTable();
            lines.Columns.Add("Description");
            lines.Columns.Add("Qty", typeof(int));
            lines.Columns.Add("Rate", typeof(double));
            lines.Columns.Add("Amount", typeof(double));
            for (int i = 0; i < dgvPurchase1.Rows.Count; i++)
            {
                var cells = dgvPurchase1.Rows[i].Cells;
                DataRow line = lines.Rows.Add();
                line["Description"] = cells[4].Value.ToString();
                line["Qty"] = cells[5].Value.ToString();
                line["Rate"] = cells[6].Value.ToString();
                line["Amount"] = Convert.ToDouble(cells[5].Value.ToString()) * Convert.ToDouble(cells[6].Value.ToString());
            }

            DataTable taxes = Util.SelectParticular("tblTranDetail", "TaxName,TaxPer,iif(Sum(TaxAmount) is null,0,Sum(TaxAmount)) as TaxAmount,iif(Sum(qty*rate)-sum(DiscountAmount) is null,0,Sum(qty*rate)-sum(DiscountAmount)) as Amount", "TranID=" + tranid + " group by TaxName,TaxPer");
            DataTable discounts = Util.SelectParticular("tblTranDetail", "DiscountPer,iif(Sum(DiscountAmount) is null,0,Sum(DiscountAmount)) as DiscountAmount ,Sum(qty*rate) as Amount", "TranID=" + tranid + "  group by DiscountPer having  Sum(DiscountAmount)>0");
            DataTable services = Util.SelectParticular("tblTranDetail", "iif(Sum(ServiceCharges) is null,0,Sum(ServiceCharges)) as ServiceCharges,iif(Sum(qty*rate) is null,0,Sum(qty*rate)) as Amount", "TranID=" + tranid + " and ServiceCharges > 0");
            DataTable charge = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");

            DataTable summary = new DataTable();
            summary.Columns.Add("GrandTotal");
            summary.Columns.Add("TaxName");
            summary.Columns.Add("TaxAmount", typeof(double));
            // Counter bills on R8 replace the tblTaxMaster grouping with per-slab lines from
            // CounterTaxLines.
            if (IsCounterSale && RedesignHooks.R8Available)
            {
                taxes = CounterTaxLines();
            }
            foreach (DataRow tax in taxes.Rows)
            {
                DataRow s = summary.Rows.Add();
                s["TaxName"] = tax["TaxName"].ToString() + " on " + tax["Amount"].ToString();
                s["TaxAmount"] = tax["TaxAmount"].ToString();
            }
            foreach (DataRow discount in discounts.Rows)
            {
                DataRow s = summary.Rows.Add();
                s["TaxName"] = "Dis " + discount["DiscountPer"].ToString() + "% on " + discount["Amount"].ToString();
                s["TaxAmount"] = discount["DiscountAmount"].ToString();
            }
            foreach (DataRow service in services.Rows)
            {
                DataRow s = summary.Rows.Add();
                // A service row with a zero charge is still added to the summary, but its cells
                // stay empty.
                if (Convert.ToDouble(service["ServiceCharges"].ToString()) > 0)
                {
                    s["TaxName"] = "Service Charge " + charge.Rows[0]["ServiceCharge"].ToString() + "% on " + service["Amount"].ToString();
                    s["TaxAmount"] = service["ServiceCharges"].ToString();
                }
            }
            DataRow total = summary.Rows.Add();
            // The grand-total row rounds the amount box to whole units again.
            total["GrandTotal"] = Math.Round(Convert.ToDouble(txtamt.Text.Trim())).ToString("0.00");

            report.SetDataSource(lines);
            report.OpenSubreport("CrySubSaleTax.rpt").SetDataSource(summary);
            report.PrintToPrinter(1, false, 0, 10);
        }

        /// <summary>
        /// Returns a message while the grid holds any row, and null for an empty grid.
        /// </summary>
        protected override string UnsavedWork
        {
            get
            {
                return dgvPurchase1.Rows.Count > 0 ? $"This order has {dgvPurchase1.Rows.Count} item line(s) and is not saved." : null;
            }
        }

        /// <summary>
        /// Closes this window and shows a new empty one with the same OrderType. ShowDialog blocks,
        /// so the callers' finally blocks run only after that new window closes.
        /// </summary>
        public void R_efresh()
        {
            CloseWithoutAsking = true;
            Dispose();
            Close();
            new frmDirectSale(0, 0) { OrderType = OrderType }.ShowDialog();
        }

        /// <summary>
        /// Plain save in a fixed order: validate, confirm, recalculate, open the connection, begin
        /// the transaction, claim the number, write the master, delete old details on update, write
        /// the details, run the hook, commit, sync stock, print, refresh.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string message = ValidateFields();
                if (message != "")
                {
                    MessageBox.Show(message);
                    return;
                }
                // When this is false the save stops before any transaction, with no message from
                // this method.
                if (!RedesignHooks.SaveBillWithoutAsking) { return; }
                Recalculate();
                // Runs after Recalculate, so counter slabs replace the service-charge and
                // tblTaxMaster values on counter bills.
                ApplyCounterTax();
                if (Util.CON.State == ConnectionState.Closed) { Util.CON.Open(); }
                tran = Util.CON.BeginTransaction();
                if (btnSave.Text.Trim() == "&Save")
                {
                    // The number claim may change tranid and txtKOT inside the transaction;
                    // updates keep their existing ID.
                    RedesignHooks.ClaimInSave(Util.CON, tran, _docKind == "VAT" ? 4 : 2, ref tranid, txtKOT);
                }
                insertTranmaster();
                // Compared without Trim, unlike the "&Save" checks.
                if (btnSave.Text == "&Update") { DeleteKOT(); }
                InsertDetails();
                CounterTaxHook();
                tran.Commit();
                Util.CON.Close();
                BillStock.SyncAfterBill(this);
                if (AfterSave.Enabled)
                {
                    AfterSave.Receipt(this, tranid);
                    // A KOT is printed only for new bills, never for updates.
                    if (btnSave.Text != "&Update") { KotPrint.AfterCounterBill(this, tranid); }
                }
                else
                {
                    Print();
                }
                R_efresh();
            }
            catch (Exception ex)
            {
                // The rollback undoes the master, the details and the hook writes together.
                if (tran != null) { try { tran.Rollback(); } catch { } }
                var inv = ex as InventoryException;
                MessageBox.Show(inv != null ? inv.Message : "The transaction failed due to an error");
            }
            finally
            {
                Util.CON.Close();
            }
        }

        private void dgvPurchase_CellLeave(object sender, DataGridViewCellEventArgs e)
        {
            DiscountAtEdit(e.RowIndex);
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        /// <summary>
        /// Lists TranType 2 bills newest first, with the ID column hidden.
        /// </summary>
        private void fillsaledetails()
        {
            DataTable sales = Util.SelectParticular("tblTranMaster as T", "T.ID,T.BillNo,T.BillDate", "T.TranType=2 order by T.ID desc");
            dgvKotdetails.DataSource = sales;
            dgvKotdetails.Columns[0].Visible = false;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            pnlkotdetails.Visible = false;
        }

        private void btnview_Click(object sender, RoutedEventArgs e)
        {
            pnlkotdetails.Visible = true;
            fillsaledetails();
        }

        /// <summary>
        /// Loads the picked bill into the grid and header, then disables Save so that the bill can
        /// only be viewed.
        /// </summary>
        private void dgvKotdetails_DoubleClick(object sender, EventArgs e)
        {
            if (dgvKotdetails.Rows.Count == 0) { return; }
            int selected = dgvKotdetails.SelectedCells[0].RowIndex;
            tranid = Convert.ToInt32(dgvKotdetails.Rows[selected].Cells[0].Value.ToString());
            txtKOT.Text = dgvKotdetails.Rows[selected].Cells[1].Value.ToString();
            pnlkotdetails.Visible = false;
            dgvKotdetails.DataSource = null;
            DataTable master = Util.SelectParticular("tblTranMaster", "*", "ID=" + tranid);
            if (master.Rows.Count == 0) { return; }
            dgvPurchase1.Rows.Clear();
            // The leading constant fills the serial column; each line's serial is then rewritten
            // as 1..n.
            DataTable details = Util.SelectParticular("tblTranDetail as TD,tblItem as I ,tblGroup as G", "1,I.GroupID,G.GroupName,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.TaxName,TD.TaxPer,TD.TaxAmount,TD.ServiceCharges,TD.Amount", "TD.ItemID=I.ID and I.groupid=G.id and TD.Tranid=" + tranid);
            int count = 0;
            foreach (DataRow line in details.Rows)
            {
                count++;
                dgvPurchase1.Rows.Add();
                var cells = dgvPurchase1.Rows[dgvPurchase1.Rows.Count - 1].Cells;
                cells[0].Value = count.ToString();
                cells[1].Value = line["GroupID"].ToString();
                cells[2].Value = line["GroupName"].ToString();
                cells[3].Value = line["ItemID"].ToString();
                cells[4].Value = line["ItemName"].ToString();
                cells[5].Value = line["Qty"].ToString();
                cells[6].Value = line["Rate"].ToString();
                cells[7].Value = line["DiscountPer"].ToString();
                cells[8].Value = line["DiscountAmount"].ToString();
                cells[9].Value = line["TaxName"].ToString();
                cells[10].Value = line["TaxPer"].ToString();
                cells[11].Value = line["TaxAmount"].ToString();
                cells[12].Value = line["ServiceCharges"].ToString();
                cells[13].Value = line["Amount"].ToString();
            }
            txtKOT.Text = master.Rows[0]["BillNo"].ToString();
            txtdate.Text = master.Rows[0]["BillDate"].ToString();
            cmbwaiter.SelectedValue = Convert.ToInt32(master.Rows[0]["WaiterID"].ToString());
            txtamt.Text = master.Rows[0]["GrandTotal"].ToString();
            btnSave.Enabled = false;
        }

        /// <summary>
        /// Runs only for a non-zero tranid whose master row has TranType TrancId. It fills the form
        /// and disables every control that could change the bill.
        /// </summary>
        private void viewdetails()
        {
            if (tranid == 0) { return; }
            DataTable master = Util.SelectParticular("tblTranMaster", "*", "ID=" + tranid + " and Trantype=" + TrancId);
            if (master.Rows.Count == 0) { return; }
            txtKOT.Text = master.Rows[0]["BillNo"].ToString();
            txtdate.Text = master.Rows[0]["BillDate"].ToString();
            cmbwaiter.SelectedValue = Convert.ToInt32(master.Rows[0]["WaiterID"].ToString());
            txtamt.Text = master.Rows[0]["GrandTotal"].ToString();
            dgvPurchase1.Rows.Clear();
            DataTable details = Util.SelectParticular("tblTranDetail as TD,tblItem as I ,tblGroup as G", "1,I.GroupID,G.GroupName,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.TaxName,TD.TaxPer,TD.TaxAmount,TD.ServiceCharges,TD.Amount", "TD.ItemID=I.ID and I.groupid=G.id and TD.Tranid=" + tranid);
            int count = 0;
            foreach (DataRow line in details.Rows)
            {
                count++;
                dgvPurchase1.Rows.Add();
                var cells = dgvPurchase1.Rows[dgvPurchase1.Rows.Count - 1].Cells;
                cells[0].Value = count.ToString();
                cells[1].Value = line["GroupID"].ToString();
                cells[2].Value = line["GroupName"].ToString();
                cells[3].Value = line["ItemID"].ToString();
                cells[4].Value = line["ItemName"].ToString();
                cells[5].Value = line["Qty"].ToString();
                cells[6].Value = line["Rate"].ToString();
                cells[7].Value = line["DiscountPer"].ToString();
                cells[8].Value = line["DiscountAmount"].ToString();
                cells[9].Value = line["TaxName"].ToString();
                cells[10].Value = line["TaxPer"].ToString();
                cells[11].Value = line["TaxAmount"].ToString();
                cells[12].Value = line["ServiceCharges"].ToString();
                cells[13].Value = line["Amount"].ToString();
            }
            // a saved bill opens read-only
            btnSave.Enabled = false;
            btnview.Enabled = false;
            btnRefresh.Enabled = false;
            pnlTable.Enabled = false;
            btnone.Enabled = false;
            btntwo.Enabled = false;
            btnThree.Enabled = false;
            btnfour.Enabled = false;
            btnFive.Enabled = false;
            btnsix.Enabled = false;
            btnseven.Enabled = false;
            btneight.Enabled = false;
            btnnine.Enabled = false;
            btndel2.Enabled = false;
            btndot.Enabled = false;
        }
    }
}
