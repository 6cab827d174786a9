/*
 * Runs a restaurant table-billing window: on load it fills the printer list, the table buttons and
 * the waiter list, and a table button then loads that table's bill lines into dgvPurchase. The row
 * helpers (Lines, Base, Cell, N) turn grid rows into the exact total and the pre-tax total, which
 * feed the loyalty dialog, the split-payment dialog and the per-document loyalty plans. Shared
 * state (_loyalty, _payParts, _tendered, _change, Payment, TblID, tranid) is set by those dialogs
 * and table clicks and read at validation time. Opening the loyalty dialog clears any split, so
 * SPLIT / CHANGE has to be pressed after points are chosen. Validation first checks waiter and
 * table, then picks the next transaction id, then runs the customer, credit and redemption checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using TORRAVIO.Controls;
using TORRAVIO.Reporting;

namespace TORRAVIO
{


    public partial class frmTableWiseSale : FormWindow
    {

        /// <summary>
        /// Loyalty plan accepted in LoyaltyWindow; null when none was chosen or the dialog returned
        /// a plan with no lines. PointsValue, ApplyPoints, PlanFor and BillCustomer all read it.
        /// </summary>
        private Inventory.LoyaltyPlan _loyalty;
        /// <summary>
        /// Customer named on a credit part of the last split; it is set only when a part has Mode
        /// 2, and credit approval tries it before any other customer.
        /// </summary>
        private Inventory.Customer _payCreditCustomer;
        /// <summary>
        /// When this holds "VAT", ApplyVatInvoiceHeading retitles the printed report as a VAT
        /// invoice.
        /// </summary>
        private string _docKind;
        private int _orderParentId;
        private TORRAVIO.Data.OleDbCommand Cmd;
        private TORRAVIO.Data.OleDbDataAdapter da;
        private ClsUtility Util;
        private DataTable dt;
        private double subtotal;
        private TORRAVIO.Data.OleDbTransaction tran;
        private int iCstCouponAvailID;
        /// <summary>
        /// Starts as the ID given to the constructor; validation replaces it with the next free id
        /// when the Save button reads "&amp;Save".
        /// </summary>
        private int tranid;
        private int tranidp;
        /// <summary>
        /// Row and column of the dgvPurchase cell that key() writes into.
        /// </summary>
        private int rowindex;
        private int cellindex;
        private int TblID;
        private int TrancId;
        /// <summary>
        /// Payment mode code: 2 is treated as credit and 5 as mixed. After a split it takes the
        /// mode of the single part, or 5 when there are several parts.
        /// </summary>
        private int Payment;
        private int CONTROLID;
        private int paymentMode;
        private int ItakeAwayCustomerID;
        private double disAmt;
        private double dispercentage;
        private double cgst;
        private double sgst;
        private double igst;
        private double VATAMT;
        /// <summary>
        /// Static, so every instance of this window shares one value.
        /// </summary>
        private static double totamt;
        private int IDelivaryTypeID;
        private int tblGrid;
        /// <summary>
        /// While 0, validation requires both a waiter and a table.
        /// </summary>
        private int IFlag;
        private SPLITfrmTableWiseSale frmRate;
        /// <summary>
        /// Parts entered in SplitPaymentWindow; null until a split is accepted and reset to null
        /// when the loyalty plan changes.
        /// </summary>
        private List<Inventory.PayPart> _payParts;
        private decimal _tendered;
        private decimal _change;
        private Inventory.Coupon _coupon;
        private double tempDis;
        private double disper;
        private double AfterDisAmount;

        internal System.Windows.Controls.TextBlock lblCustomerName;
        internal ComboBoxEx cmbPrinter;
        internal System.Windows.Controls.Button btnTakeAwayList;
        internal System.Windows.Controls.Border pnlTable;
        internal System.Windows.Controls.TextBlock label4;
        internal DataGridView dgvtaxDetails;
        internal System.Windows.Controls.WrapPanel pnlTableButtons;
        internal System.Windows.Controls.Grid panel1;
        internal System.Windows.Controls.TextBlock label2;
        internal System.Windows.Controls.TextBox txtKOT;
        internal System.Windows.Controls.TextBlock label5;
        internal ComboBoxEx cmbwaiter;
        internal System.Windows.Controls.TextBlock label20;
        internal System.Windows.Controls.TextBox customername;
        internal System.Windows.Controls.TextBlock label21;
        internal System.Windows.Controls.TextBox mobileno;
        internal System.Windows.Controls.TextBlock label3;
        internal DateTimePicker txtdate;
        internal System.Windows.Controls.TextBlock label7;
        internal System.Windows.Controls.TextBlock label1;
        internal DataGridView dgvPurchase;
        internal TouchKeyboard KeyBoard;
        internal System.Windows.Controls.Button btnCoupon;
        internal System.Windows.Controls.Button btnReddem;
        internal System.Windows.Controls.TextBlock lblTotalAmount;
        internal System.Windows.Controls.TextBox txtTotalAMount;
        internal System.Windows.Controls.TextBlock label26;
        internal System.Windows.Controls.TextBox txtdisper;
        internal System.Windows.Controls.TextBlock label30;
        internal System.Windows.Controls.TextBox txtdisamt;
        internal System.Windows.Controls.TextBlock label6;
        internal System.Windows.Controls.TextBox GSTAMT;
        internal System.Windows.Controls.TextBlock label27;
        internal System.Windows.Controls.TextBox VATAMOUNT;
        internal System.Windows.Controls.TextBlock label24;
        internal System.Windows.Controls.TextBox SERV;
        internal System.Windows.Controls.TextBlock label25;
        internal System.Windows.Controls.TextBox servgst;
        internal System.Windows.Controls.TextBlock label13;
        internal System.Windows.Controls.TextBox txtRedemPoint;
        internal System.Windows.Controls.TextBlock label8;
        internal System.Windows.Controls.TextBox txtPointsAmount;
        internal System.Windows.Controls.TextBlock label9;
        internal System.Windows.Controls.TextBox txtamt;
        internal System.Windows.Controls.Button btnCash;
        internal System.Windows.Controls.Button btnCreditcard;
        internal System.Windows.Controls.Button CREDITB;
        internal System.Windows.Controls.Button CHQE;
        internal System.Windows.Controls.Button btnUpi;
        internal System.Windows.Controls.Button btnSplit;
        internal System.Windows.Controls.Border CREDITBOX;
        internal System.Windows.Controls.TextBlock lblCardName;
        internal System.Windows.Controls.TextBox txtCardNo;
        internal System.Windows.Controls.TextBlock lblCardAmount;
        internal System.Windows.Controls.TextBox txtCardAmount;
        internal System.Windows.Controls.Border CHEQUEBOX;
        internal System.Windows.Controls.TextBlock label22;
        internal System.Windows.Controls.TextBox bankname;
        internal System.Windows.Controls.TextBlock label23;
        internal System.Windows.Controls.TextBox chqueno;
        internal System.Windows.Controls.Button btnSave;
        internal System.Windows.Controls.Button button3;
        internal System.Windows.Controls.Button btnview;
        internal System.Windows.Controls.Button btnRefresh;
        internal System.Windows.Controls.Button btnClose;
        internal System.Windows.Controls.Grid pnlkotdetails;
        internal System.Windows.Controls.TextBlock label10;
        internal System.Windows.Controls.CheckBox chkTableWise;
        internal System.Windows.Controls.CheckBox chkTakeAway;
        internal System.Windows.Controls.Button button1;
        internal DataGridView dgvKotdetails;
        internal System.Windows.Controls.Grid pnlCustomerdata;
        internal System.Windows.Controls.Border tableLayoutPanel1;
        internal System.Windows.Controls.Grid panel5;
        internal System.Windows.Controls.Button btnHide;
        internal System.Windows.Controls.StackPanel panel2;
        internal System.Windows.Controls.TextBlock label11;
        internal System.Windows.Controls.TextBox txtFilter;
        internal System.Windows.Controls.CheckBox chkByName;
        internal System.Windows.Controls.CheckBox chkContactNo;
        internal System.Windows.Controls.Border panel3;
        internal DataGridView dataGridView1;
        internal DataGridViewButtonColumn btnEdit;
        internal System.Windows.Controls.Grid pnlRedemCoupon;
        internal System.Windows.Controls.Border tableLayoutPanel2;
        internal System.Windows.Controls.TabControl tabControl1;
        internal System.Windows.Controls.TabItem tabPage1;
        internal System.Windows.Controls.StackPanel tableLayoutPanel3;
        internal System.Windows.Controls.TextBlock lblHeader;
        internal System.Windows.Controls.Button btnCloseCoupon;
        internal System.Windows.Controls.Grid panel6;
        internal System.Windows.Controls.TextBlock label12;
        internal System.Windows.Controls.TextBox txtMobileNumber;
        internal System.Windows.Controls.Button btnSearch;
        internal System.Windows.Controls.TabItem tabPage2;
        internal System.Windows.Controls.TextBlock label14;
        internal System.Windows.Controls.Button btnCountinue;
        internal System.Windows.Controls.Border groupBox1;
        internal System.Windows.Controls.TextBlock label16;
        internal System.Windows.Controls.TextBox textBox1;
        internal System.Windows.Controls.TextBlock label17;
        internal System.Windows.Controls.TextBox textBox2;
        internal System.Windows.Controls.TextBlock label15;
        internal System.Windows.Controls.TextBox txtPreviousPoints;
        internal System.Windows.Controls.TextBlock lblAvailPoints;
        internal System.Windows.Controls.TextBox txtAmountofPoints;
        internal System.Windows.Controls.Button btnSelect;
        internal DataGridView dgvCustomerDetails;
        internal System.Windows.Controls.TabItem tabPage3;
        internal System.Windows.Controls.TextBlock label19;
        internal System.Windows.Controls.Button button2;
        internal System.Windows.Controls.TextBlock label18;
        internal System.Windows.Controls.TextBox txtCustomerName;
        internal System.Windows.Controls.Button btnSaveCst;

        /// <summary>
        /// Re-applies the bill discount percentage to the lines and shows the totals, but only when
        /// TableBillTax reports the grid active. document -1 covers every row. When a VATPER column
        /// exists, 0 picks rows with VATPER above zero and 1 picks the others. The whole-bill
        /// discount label flag is passed only for document -1 with a non-zero percentage. The
        /// redeem box is handed over only when the Available26 loyalty feature is off.
        /// </summary>
        void ItemDiscountTotals(int document = -1)
        {
            if (!TableBillTax.Active(dgvPurchase)) return;
            double per = TableBillTax.BillPer(txtdisper);
            Func<DataGridViewRow, bool> pick = null;
            if (document >= 0 && dgvPurchase.Columns.Contains("VATPER"))
                pick = r => TableBillTax.Num(r.Cells["VATPER"].Value) > 0 == (document == 0);
            TableBillTax.Show(TableBillTax.Apply(dgvPurchase, per, pick),
                per != 0 && document < 0, txtTotalAMount, txtamt, GSTAMT, VATAMOUNT, txtdisamt,
                Inventory.Sales.Available26 ? null : txtRedemPoint);
        }

        /// <summary>
        /// Falls back to Qty × Rate − DiscountAmount only when the AfterDiscount column is absent.
        /// For example, 2 × 150 − 30 gives 270. If the column exists, its value is returned as is,
        /// zero included.
        /// </summary>
        double AfterDiscountOf(DataGridViewRow r)
        {
            if (!dgvPurchase.Columns.Contains("AfterDiscount"))
                return TableBillTax.Num(r.Cells["Qty"].Value) * TableBillTax.Num(r.Cells["Rate"].Value) - TableBillTax.Num(r.Cells["DiscountAmount"].Value);
            return TableBillTax.Num(r.Cells["AfterDiscount"].Value);
        }

        /// <summary>
        /// With 10 in the discount box this gives "DISCOUNT 10% ". Without a positive percentage it
        /// gives just "DISCOUNT ", with the trailing space kept either way.
        /// </summary>
        string DiscountLabel()
        {
            return TableBillTax.BillPer(txtdisper) > 0
                ? "DISCOUNT " + txtdisper.Text + "% " : "DISCOUNT ";
        }

        /// <summary>
        /// Converts through TableBillTax.Num, which yields a double, into decimal. A double outside
        /// decimal's range throws OverflowException on the cast.
        /// </summary>
        static decimal N(object v) { return (decimal)TableBillTax.Num(v); }

        
        /// <summary>
        /// Sums each selected line's base plus its CGST, SGST, VAT and other tax amounts. For
        /// example, a base of 270 with 6.75 CGST and 6.75 SGST contributes 283.50. document selects
        /// rows exactly as in Lines.
        /// </summary>
        decimal ExactTotal(int document = -1)
        {
            return Lines(document).Sum(r => Base(r)
                + N(Cell(r, "CGSTAmt")) + N(Cell(r, "SGSTAmt"))
                + N(Cell(r, "VATAMT")) + N(Cell(r, "OTHERAMT")));
        }

        /// <summary>
        /// Pre-tax sum over the same rows; ExactTotal minus this is the tax that btnSplit_Click
        /// passes to the split window.
        /// </summary>
        decimal BeforeTax(int document = -1)
        {
            return Lines(document).Sum(r => Base(r));
        }

        /// <summary>
        /// Lazy iterator, so the grid is re-read on every enumeration. Rows are filtered only when
        /// document is 0 or above and a VATPER column exists: 0 keeps rows with VATPER above zero,
        /// and any other non-negative value keeps rows at or below zero.
        /// </summary>
        IEnumerable<DataGridViewRow> Lines(int document)
        {
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                DataGridViewRow r = dgvPurchase.Rows[i];
                if (document >= 0 && dgvPurchase.Columns.Contains("VATPER")
                    && (N(r.Cells["VATPER"].Value) > 0) != (document == 0)) continue;
                yield return r;
            }
        }

        /// <summary>
        /// Lets callers ask for optional tax columns; for a column the grid lacks, it returns null
        /// instead of indexing a missing cell.
        /// </summary>
        object Cell(DataGridViewRow r, string col)
        {
            return dgvPurchase.Columns.Contains(col) ? r.Cells[col].Value : null;
        }

        /// <summary>
        /// Unlike AfterDiscountOf, this recomputes Qty × Rate − DiscountAmount whenever
        /// AfterDiscount reads as zero, not only when the column is missing.
        /// </summary>
        decimal Base(DataGridViewRow r)
        {
            decimal afterDis = N(Cell(r, "AfterDiscount"));
            return afterDis != 0 ? afterDis
                : N(Cell(r, "Qty")) * N(Cell(r, "Rate")) - N(Cell(r, "DiscountAmount"));
        }

        
        /// <summary>
        /// With a plan, this is the plan's value. Without one, the points-amount box counts only
        /// while the redeem-points box is non-blank; otherwise it is 0.
        /// </summary>
        decimal PointsValue
        {
            get { return _loyalty != null ? _loyalty.Value
                : (txtRedemPoint.Text.Trim() == "" ? 0m : N(txtPointsAmount.Text)); }
        }

        void ClearLoyalty()
        {
            _loyalty = null;
            txtRedemPoint.Text = "";
            txtPointsAmount.Text = "";
        }

        /// <summary>
        /// Does nothing unless the loyalty feature is on and the plan has a non-zero value.
        /// Document 0 is passed zero points to offset, while -1 and 1 get the full plan value, so
        /// points come off only one side of a split bill.
        /// </summary>
        void ApplyPoints(int document = -1)
        {
            if (!Inventory.Sales.Available26 || _loyalty == null || _loyalty.Value == 0) return;
            txtamt.Text = Inventory.Loyalty.Payable(ExactTotal(document),
                document == 0 ? 0m : _loyalty.Value).ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Refuses when the bill has no lines or the KOT box is filled. With no plan yet, it seeds
        /// one line from the customer matching the mobile number, using that customer's current
        /// points balance. On OK, a plan with no lines becomes null. The points boxes are left
        /// blank for zero values, the primary line fills mobile and name, and txtamt is
        /// recalculated. The stored split parts, tendered amount and change are then cleared,
        /// because they were worked out against the old payable amount.
        /// </summary>
        void OpenLoyalty()
        {
            if (dgvPurchase.Rows.Count == 0 || txtKOT.Text.Trim() != "")
            {
                MessageBox.Show(this, "Choose the table first."); return;
            }
            Inventory.LoyaltyPlan plan = _loyalty;
            if (plan == null)
            {
                Inventory.Customer c = Inventory.Sales.CustomerByMobile(mobileno.Text.Trim());
                if (c != null) { plan = new Inventory.LoyaltyPlan(); plan.Lines.Add(new Inventory.LoyaltyLine
                    { CustomerId = c.Id, Name = c.Name, Mobile = c.Mobile, Balance = Inventory.Sales.Points(c.Id) }); }
            }
            LoyaltyWindow win = new LoyaltyWindow(ExactTotal(), BeforeTax(), plan, null, "the bill") { Owner = this };
            if (win.ShowDialog() != TORRAVIO.DialogResult.OK) return;
            _loyalty = win.Plan.Lines.Count == 0 ? null : win.Plan;
            txtRedemPoint.Text = _loyalty == null || _loyalty.PointsUsed == 0 ? ""
                : _loyalty.PointsUsed.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            txtPointsAmount.Text = _loyalty == null || _loyalty.Value == 0 ? ""
                : _loyalty.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            Inventory.LoyaltyLine primary = _loyalty == null ? null : _loyalty.Primary;
            if (primary != null) { mobileno.Text = primary.Mobile; customername.Text = primary.Name; }
            decimal pts = Inventory.Loyalty.Payable(ExactTotal(), _loyalty == null ? 0m : _loyalty.Value);
            txtamt.Text = pts.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            _payParts = null; _tendered = _change = 0;
        }

        /// <summary>
        /// Returns the shared plan itself unless the bill is split into two documents (typecount
        /// 2). In that case it returns a clone, so _loyalty is never changed. Index 0 maps to side
        /// 0, which gets no points used and no points offset; any other index maps to side 1, which
        /// carries the full plan value. Each line's EarnBase is rescaled in proportion to the
        /// side's eligible base. For example, with lines of 300 and 100 and a side base of 200,
        /// they become 150 and 50. A zero total sets every line to 0.
        /// </summary>
        Inventory.LoyaltyPlan PlanFor(int i, int typecount)
        {
            if (_loyalty == null || !Inventory.Sales.Available26) return null;
            if (typecount != 2) return _loyalty;
            int side = (i != 0) ? 1 : 0;
            Inventory.LoyaltyPlan copy = _loyalty.Clone();
            decimal otherPoints = (side == 1) ? copy.Value : 0m;
            decimal exact = ExactTotal(side);
            decimal pay = Inventory.Loyalty.Payable(exact, otherPoints);
            decimal sideBase = Inventory.Loyalty.Eligible(pay, BeforeTax(side), _loyalty.Value);
            decimal total = copy.Lines.Sum(l => l.EarnBase);
            foreach (Inventory.LoyaltyLine line in copy.Lines)
            {
                if (side == 0) line.PointsUsed = 0;
                line.EarnBase = total == 0 ? 0
                    : Inventory.Sales.R2(sideBase * line.EarnBase / total);
            }
            return copy;
        }

        /// <summary>
        /// Null while the loyalty feature is off. Otherwise it prefers the customer on the plan's
        /// primary line, and falls back to a lookup by the mobile number typed on the bill.
        /// </summary>
        Inventory.Customer BillCustomer()
        {
            if (!Inventory.Sales.Available26) return null;
            Inventory.LoyaltyLine p = _loyalty != null ? _loyalty.Primary : null;
            return p != null ? Inventory.Sales.CustomerById(p.CustomerId)
                : Inventory.Sales.CustomerByMobile(mobileno.Text.Trim());
        }

        /// <summary>
        /// Acts only for the "VAT" document kind, and the report must contain objects named
        /// txtDocTitle and txtTaxIdLabel. The supplied GSTIN line is reused to show the VAT TIN.
        /// </summary>
        void ApplyVatInvoiceHeading(ReportDocument cry, TextObject gstinLine)
        {
            if (_docKind != "VAT") return;
            cry.ReportDefinition.ReportObjects["txtDocTitle"].Text = "VAT INVOICE";
            cry.ReportDefinition.ReportObjects["txtTaxIdLabel"].Text = "VAT TIN";
            gstinLine.Text = RedesignHooks.VatTin();
        }
        DataTable grouptax = new DataTable();
        string iCustomeMobileNo = string.Empty;
        string ICustomerMobile = string.Empty;

        /// <summary>
        /// ID becomes tranid and TID becomes TrancId. The button3 handler is removed and added
        /// again after the RedesignHooks lambda, so the hook for the current table runs before
        /// button3_Click. Each checkbox has both Checked and Unchecked wired to one handler, so the
        /// handler sees every change of state.
        /// </summary>
        public frmTableWiseSale(int ID, int TID)
        {
            InitializeComponent();
            Util = new ClsUtility();
            tranid = ID;
            TrancId = TID;
            this.button3.Click -= new System.Windows.RoutedEventHandler(this.button3_Click);
            this.button3.Click += (o, e) => RedesignHooks.BillRequested(TblID);
            this.button3.Click += new System.Windows.RoutedEventHandler(this.button3_Click);
            Compat.KeyPress(this.txtFilter, new KeyPressEventHandler(this.txtFilter_KeyPress));
            Compat.KeyPress(this.chqueno, new KeyPressEventHandler(this.chqueno_KeyPress));
            Compat.KeyPress(this.txtMobileNumber, new KeyPressEventHandler(this.txtMobileNumber_KeyPress));
            Compat.KeyPress(this.txtCardAmount, new KeyPressEventHandler(this.txtCardAmount_KeyPress));
            Compat.KeyPress(this.txtdisper, new KeyPressEventHandler(this.txtdisper_KeyPress));
            Compat.KeyPress(this.mobileno, new KeyPressEventHandler(this.mobileno_KeyPress));
            this.chkByName.Checked += new System.Windows.RoutedEventHandler(this.chkByName_CheckedChanged);
            this.chkByName.Unchecked += new System.Windows.RoutedEventHandler(this.chkByName_CheckedChanged);
            this.chkContactNo.Checked += new System.Windows.RoutedEventHandler(this.chkContactNo_CheckedChanged);
            this.chkContactNo.Unchecked += new System.Windows.RoutedEventHandler(this.chkContactNo_CheckedChanged);
            this.chkTakeAway.Checked += new System.Windows.RoutedEventHandler(this.chkTakeAway_CheckedChanged);
            this.chkTakeAway.Unchecked += new System.Windows.RoutedEventHandler(this.chkTakeAway_CheckedChanged);
            this.chkTableWise.Checked += new System.Windows.RoutedEventHandler(this.chkTableWise_CheckedChanged);
            this.chkTableWise.Unchecked += new System.Windows.RoutedEventHandler(this.chkTableWise_CheckedChanged);
            this.Loaded += new System.Windows.RoutedEventHandler(this.frmTableWiseSale_Load);
            this.dgvPurchase.CellEndEdit += new DataGridViewCellEventHandler(this.dgvPurchase_CellEndEdit);
            DirectPortUi.AttachCellLeave(this.dgvPurchase, this.dgvPurchase_CellLeave);
            this.dgvKotdetails.DoubleClick += new EventHandler(this.dgvKotdetails_DoubleClick);
            this.dgvCustomerDetails.CellContentClick += new DataGridViewCellEventHandler(this.dgvCustomerDetails_CellContentClick);
            this.dataGridView1.CellContentClick += new DataGridViewCellEventHandler(this.dataGridView1_CellContentClick);
        }

        /// <summary>
        /// Lists every installed printer. When the default printer is among them, SelectedIndex is
        /// set to 0, the first entry listed; if it is not found, nothing is selected.
        /// </summary>
        void setPrinter()
        {
            string defaultPrinterName = Printers.Default;

            this.cmbPrinter.Items.Clear();
            foreach (string printer in Printers.Installed)
            {
                this.cmbPrinter.Items.Add(printer);
                if (printer == defaultPrinterName)
                {
                    this.cmbPrinter.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Save starts disabled; in this code a successful split is what enables it again.
        /// </summary>
        void frmTableWiseSale_Load(object sender, System.Windows.RoutedEventArgs e)
        {
            setPrinter();
            FetchTable();
            this.Util.FillComboBox(this.cmbwaiter, this.Util.CON, "Select ID,WaiterName from tblWaiter", "WaiterName", "ID");
            this.btnSave.Enabled = false;
            this.viewdetails();
        }

        /// <summary>
        /// Table buttons carry their table id in Tag. If the sender is not a Button, TblID keeps
        /// its previous value and that table is shown again.
        /// </summary>
        void buttonT_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var _sender = sender as System.Windows.Controls.Button;

            if (_sender != null)
            {
                TblID = Convert.ToInt32(_sender.Tag.ToString());
            }
            ShowTableDetails();
        }

        /// <summary>
        /// Returns "" when everything passes, otherwise the message to show. With the button text
        /// "&amp;Save", the next id is max(ID)+1 from tblTranMaster, for example 41 gives 42, or 1
        /// when the table is empty and max returns nothing. The customer checks then run in saving
        /// mode.
        /// </summary>
        string ValidateFields()
        {
            if (IFlag == 0)
            {
                if (this.cmbwaiter.Text == "")
                {
                    this.cmbwaiter.Focus();
                    return "Please Select Waiter";
                }
                if (TblID == 0)
                {
                    return "Please Select Table";
                }
            }

            if (this.btnSave.Text.Trim() == "&Save")
            {
                this.da = new TORRAVIO.Data.OleDbDataAdapter("select max(ID) from tblTranMaster", this.Util.CON);
                DataTable dtable = new DataTable();
                this.da.Fill(dtable);
                if (dtable.Rows[0][0].ToString() == "")
                {
                    this.tranid = 1;
                }
                else
                {
                    this.tranid = Convert.ToInt32(dtable.Rows[0][0].ToString()) + 1;
                }
            }
            string cst = CustomerOnBill(true);
            if (cst != null) return cst;
            return "";
        }

        /// <summary>
        /// Returns null to allow the bill, or a message that blocks it. When Inventory.Sales is
        /// unavailable, it only offers to add an unknown mobile number to tblClient and never
        /// blocks. Otherwise, in saving mode, the checks run in a set order: credit needs a mobile
        /// that passes CheckMobile, mixed payment needs split parts, and typed redeem points are
        /// checked only when no loyalty plan is set. Credit over the limit must then be approved.
        /// After that the mobile itself is checked, and an unregistered number is offered for
        /// registration.
        /// </summary>
        string CustomerOnBill(bool saving)
        {
            string mob = this.mobileno.Text.Trim();

            if (!Inventory.Sales.Available)
            {
                if (mob == "" || this.Util.SelectParticular("tblClient", "ID", "ContactMobile='" + this.Util.FixQuotes(mob) + "'").Rows.Count > 0)
                    return null;
                if (MessageBox.Show(this, "This customer is not registered. Do you want to add this customer?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    this.Util.MultipleTransactions("insert into tblclient(MainName,ContactMobile) values('" + this.Util.FixQuotes(this.customername.Text.Trim()) + "','" + this.Util.FixQuotes(mob) + "')");
                }
                return null;
            }

            if (saving && Payment == 2)
            {
                string dup = Inventory.Sales.CheckMobile(mob);
                if (dup != null)
                {
                    this.mobileno.Focus();
                    return "Credit bill: " + dup + "\nThe amount is added to what this customer owes and is collected later in CREDIT COLLECTION.";
                }
            }

            //Mixed payment has no single method until the bill has been split.
            if (saving && Payment == 5 && (_payParts == null || _payParts.Count == 0))
            {
                return "Press SPLIT / CHANGE and enter how the bill is paid.";
            }

            double pts;
            if (saving && _loyalty == null && double.TryParse(this.txtRedemPoint.Text, out pts) && pts > 0)
            {
                string shortage = Inventory.Sales.CheckRedeem(mob, (decimal)pts);
                if (shortage != null) return shortage;
            }

            //Approve a credit above the customer's limit.
            if (saving && Inventory.Sales.Available28)
            {
                decimal creditAmt;
                // The credit amount is the whole payable amount for a credit bill; otherwise it is
                // the sum of the Mode 2 parts of the split, or 0 with no split.
                if (Payment == 2 && double.TryParse(this.txtamt.Text.Trim(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double cAmt))
                    creditAmt = (decimal)cAmt;
                else
                    creditAmt = _payParts == null ? 0m
                        : _payParts.Where(p => p.Mode == 2).Sum(p => p.Amount);
                // The customer is taken from the split's credit part first, then the bill
                // customer, then a lookup by mobile; with none found, id 0 is passed to the
                // approval.
                Inventory.Customer cu = _payCreditCustomer
                    ?? BillCustomer()
                    ?? (mob == "" ? null : Inventory.Sales.CustomerByMobile(mob));
                int cid = cu != null ? cu.Id : 0;
                if (creditAmt > 0 && !Inventory.Sales.ApproveCredit(this, cid, creditAmt))
                    return "Not saved: the credit is above the customer's limit and was not approved.";
            }

            if (mob == "") return null;

            string msg = Inventory.Sales.CheckMobile(mob);
            if (msg != null) { this.mobileno.Focus(); return msg; }

            if (Inventory.Sales.CustomerByMobile(mob) == null)
            {
                // A credit bill registers the customer without asking. If the name box is empty,
                // the stored name becomes "Customer " followed by the mobile number, and a save
                // failure is returned as the message.
                if (Payment == 2 || MessageBox.Show(this, "This customer is not registered. Do you want to add this customer?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                    try { Inventory.Sales.SaveCustomer(new Inventory.Customer(0,
                            this.customername.Text.Trim() == "" ? "Customer " + mob : this.customername.Text.Trim(), mob, "", "")); }
                    catch (Inventory.InventoryException ex) { return ex.Message; }
            }
            return null;
        }

        /// <summary>
        /// Needs the Inventory.Sales database and a payable amount above zero, parsed with the
        /// invariant culture. The window receives the bill customer, the discount amount and the
        /// tax, which is ExactTotal − BeforeTax rounded to 2 places. On OK, the parts, tendered
        /// amount and change are stored, and the credit customer is kept only when some part is
        /// credit. The card and cheque boxes are hidden because the parts now describe the payment.
        /// Save is enabled and any change due is shown.
        /// </summary>
        void btnSplit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!Inventory.Sales.Available)
            {
                MessageBox.Show(this, "The database has not been updated yet (update 7)."); return;
            }
            if (!double.TryParse(this.txtamt.Text.Trim(),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double amount) || amount <= 0)
            {
                MessageBox.Show(this, "Choose the table first.");
                return;
            }

            // This local disAmt hides the field of the same name, so the field is not changed
            // here.
            decimal disAmt = 0m; decimal.TryParse(this.txtdisamt.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out disAmt);
            SplitPaymentWindow win = new SplitPaymentWindow((decimal)amount, BillCustomer(),
                "",
                disAmt, Math.Round(ExactTotal() - BeforeTax(), 2)) { Owner = this };

            if (win.ShowDialog() != TORRAVIO.DialogResult.OK) return;

            this._payParts = win.Parts;
            this._tendered = win.Tendered;
            this._change = win.Change;
            this._payCreditCustomer = null;
            foreach (var p in _payParts) if (p.Mode == 2) { this._payCreditCustomer = win.CreditCustomer; break; }

            /* The customer typed into a credit part is the bill's customer. */
            if (this._payCreditCustomer != null && _loyalty == null && this.mobileno.Text.Trim() == "")
            {
                this.mobileno.Text = this._payCreditCustomer.Mobile;
                this.customername.Text = this._payCreditCustomer.Name;
            }

            this.CREDITBOX.Visible = false;
            this.CHEQUEBOX.Visible = false;
            Payment = _payParts.Count == 1 ? _payParts[0].Mode : 5;
            this.btnSave.Enabled = true;

            if (_change > 0)
                MessageBox.Show(this, "Change to give: " + Inventory.Stock.Money(_change), "Change");

            this.btnSave.Focus();
        }

        /// <summary>
        /// Same as ValidateFields, except that the next id comes from tblTranMasterp and the
        /// customer checks run in non-saving mode. In that mode only the mobile check and the
        /// registration offer apply.
        /// </summary>
        string ValidateFieldspreview()
        {
            if (IFlag == 0)
            {
                if (this.cmbwaiter.Text == "")
                {
                    this.cmbwaiter.Focus();
                    return "Please Select Waiter";
                }
                if (TblID == 0)
                {
                    return "Please Select Table";
                }
            }

            if (this.btnSave.Text.Trim() == "&Save")
            {
                this.da = new TORRAVIO.Data.OleDbDataAdapter("select max(ID) from tblTranMasterp", this.Util.CON);
                DataTable dtable = new DataTable();
                this.da.Fill(dtable);
                if (dtable.Rows[0][0].ToString() == "")
                {
                    this.tranid = 1;
                }
                else
                {
                    this.tranid = Convert.ToInt32(dtable.Rows[0][0].ToString()) + 1;
                }
            }
            string cst = CustomerOnBill(false);
            if (cst != null) return cst;
            return "";
        }

        /// <summary>
        /// Adds column 13 of every row to the subtotal field, then writes it to txtamt rounded to a
        /// whole number with midpoint away from zero. For example, 283.50 shows as 284.00. The
        /// subtotal is reset after use so the next call starts from zero. Service charge and its
        /// GST are shown as 0, and any exception is swallowed, leaving the boxes unchanged.
        /// </summary>
        public void calculateTotal()
        {
            try
            {
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    this.subtotal += Convert.ToDouble(dgvPurchase.Rows[i].Cells[13].Value.ToString());
                }
                double servcharge = Math.Round(Math.Round(Convert.ToDouble((Convert.ToDouble(this.txtTotalAMount.Text) * 10 / 100).ToString()), 2) * 5 / 100, 2);

                this.SERV.Text = "0";
                this.servgst.Text = "0";

                this.txtamt.Text = Math.Round(this.subtotal, MidpointRounding.AwayFromZero).ToString("0.00");
                this.subtotal = 0;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Touch-keypad index mapping: 0–9 give their digit, 10 gives ".", and 11 gives an empty
        /// string. Any other index does nothing.
        /// </summary>
        void switchcaseNumeric(int i)
        {
            switch (i)
            {
                case 0:
                    key("0");
                    break;
                case 1:
                    key("1");
                    break;
                case 2:
                    key("2");
                    break;
                case 3:
                    key("3");
                    break;
                case 4:
                    key("4");
                    break;
                case 5:
                    key("5");
                    break;
                case 6:
                    key("6");
                    break;
                case 7:
                    key("7");
                    break;
                case 8:
                    key("8");
                    break;
                case 9:
                    key("9");
                    break;
                case 10:
                    key(".");
                    break;
                case 11:
                    key("");
                    break;
            }
        }

        /// <summary>
        /// Replaces the cell's whole value instead of appending to it, so each key press leaves a
        /// single character, or blank for index 11.
        /// </summary>
        void key(string i)
        {
            dgvPurchase.Rows[rowindex].Cells[cellindex].Value = i;
        }

        /// <summary>
        /// Closes the window and then disposes it.
        /// </summary>
        void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }
    }
}
