/*
 * Runs the split-billing screen for open restaurant tables and takeaway orders. The user picks a
 * table tile or a takeaway customer, its unbilled order lines load into dgvPurchase behind a Check
 * column, and the ticked lines drive the discount, GST, VAT and points totals shown in the text
 * boxes. Saving writes a tblTranMaster row and tblTranDetail rows inside one OleDb transaction
 * held in the tran field, flags the source lines as billed, bumps the tblBillNo counter and prints
 * a receipt. For item-wise splits, button7 moves ticked lines into dt1 under a running pax number,
 * and PrintITEMWISE prints one receipt per pax. Much state lives in fields such as tranid, TblID,
 * Payment, dt1, dtDetails, grouptax and the shared subtotal, so each handler relies on earlier
 * ones having set them; for example, a table must be chosen before splitting or saving.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using System.Data;
using TORRAVIO.Data;
using System.Drawing;
using System.Linq;
using System.Printing;
using TORRAVIO.Reporting;
using TORRAVIO.TableWiseSplitSaleUi;

namespace TORRAVIO
{
    public partial class TableWiseSplitSale : FormWindow
    {
        /// <summary>
        /// Shared command object that is replaced for each statement. Every write made during a
        /// save sets its Transaction to tran, so the statement joins the open transaction.
        /// </summary>
        OleDbCommand Cmd;
        OleDbDataAdapter da;
        ClsUtility Util;
        DataTable dt;
        /// <summary>
        /// Scratch accumulator shared by several total routines. Each routine resets or overwrites
        /// it, so the value left between calls carries no meaning.
        /// </summary>
        double subtotal;
        /// <summary>
        /// Transaction opened by btnSave_Click or by the print-split routines. The insert and
        /// delete helpers attach their commands to it, so they must run after BeginTransaction and
        /// before Commit.
        /// </summary>
        OleDbTransaction tran;
        /// <summary>
        /// tranid is the master ID that a save writes and that the detail rows link to. TblID is
        /// the chosen table, taken from a tile's Tag or from a loaded bill. TrancId filters
        /// viewdetails by TranType. byitemcount numbers the pax groups of an item-wise split and
        /// reaches 1 on the first button7 click.
        /// </summary>
        int iCstCouponAvailID = 0, tranid, tranidp, rowindex, cellindex, TblID, TrancId, byamountcount, byitemcount = 0;
        decimal byitemprice, byamountprice = 0;
        /// <summary>
        /// Payment is the code written to PaymentMode: btnCash sets 0, btnCreditcard 1, CREDITB 2,
        /// CHQE 3 and btnUpi 4. SerialNo and the bill counters treat 0 as bill type 1 and every
        /// other code as type 3. CONTROLID is 1 while a save runs and is reset in its finally
        /// block.
        /// </summary>
        int Payment; int CONTROLID = 0, paymentMode;
        /// <summary>
        /// Client ID of the takeaway customer picked in dataGridView1. It stays 0 in table mode and
        /// is written into TakeAwayCustomerid and used to update tblClient.
        /// </summary>
        int ItakeAwayCustomerID = 0;
        double disAmt, dispercentage, cgst, sgst, igst = 0;

        /// <summary>
        /// Runs only when TableBillTax reports the grid active. It reads the bill percentage from
        /// txtdisper and applies it to the ticked rows only. The lambda reads the Check cell's
        /// edited value, so a tick still being edited counts. The result goes to TableBillTax.Show
        /// together with the totals, GST, VAT, discount and points boxes, plus a flag that is true
        /// when the percentage is nonzero. When the grid is not active, the boxes keep what the
        /// caller wrote.
        /// </summary>
        private void ItemDiscountTotals()
        {
            if (!TableBillTax.Active(dgvPurchase)) return;
            double pct = TableBillTax.BillPer(txtdisper);
            TableBillTax.Show(TableBillTax.Apply(dgvPurchase, pct,
                r => (bool)r.Cells["Check"].EditedFormattedValue),
                pct != 0.0, txtTotalAMount, txtamt, GSTAMT, VATAMOUNT, txtdisamt, txtRedemPoint);
        }

        /// <summary>
        /// Per-line rows of id, rate, taxable amount and CGST percent (stored in hsncode).
        /// grouptotal or grouptotalitemwise build it, and the two print routines group it by that
        /// percent to produce tax lines.
        /// </summary>
        DataTable grouptax = new DataTable();
        /// <summary>
        /// Builds the discount caption for the printed bill. With txtdisper at 10 it returns
        /// "DISCOUNT 10% "; with no positive percentage it returns just "DISCOUNT ".
        /// </summary>
        private string DiscountLabel()
        {
            if (TableBillTax.BillPer(txtdisper) > 0)
                return "DISCOUNT " + txtdisper.Text + "% ";
            return "DISCOUNT ";
        }

        /// <summary>
        /// dt1 collects the lines that button7 moves into pax groups, with the pax number in its
        /// first column. dtDetails holds the open table's unbilled lines bound to dgvPurchase, and
        /// lines are removed from it as they are split off.
        /// </summary>
        DataTable dt1, dtDetails, dt2;
        /// <summary>
        /// Set to 1 by button5 (whole-bill mode) and to 0 by button4 (item-wise mode). button6
        /// recalculates only while this is 0.
        /// </summary>
        int splitflg;

        /// <summary>
        /// Static, so every instance of the screen shares it. AfterDiscountCalculation resets it to
        /// 0.
        /// </summary>
        private static double totamt = 0;
        private int IDelivaryTypeID;

        /// <summary>
        /// Chooses which loader a double-click on dgvKotdetails runs: 1 after chkTableWise is
        /// checked, 0 after chkTakeAway. The field starts at 0, so the takeaway loader runs until
        /// table mode is picked.
        /// </summary>
        private int tblGrid;

        /// <summary>
        /// disper holds the discount percentage parsed by txtdisper_TextChanged.
        /// AfterDiscountCalculation reads it when it computes line discounts.
        /// </summary>
        double tempDis, disper, AfterDisAmount;

        /// <summary>
        /// Set to 1 when a takeaway customer is picked. ValidateFields then skips the waiter and
        /// table checks.
        /// </summary>
        int IFlag;

        /// <summary>
        /// Mobile number of the customer chosen for loyalty points. btnSearch_Click or
        /// btnSaveCst_Click sets it, or FillTotalPoints copies it from mobileno when it is empty.
        /// Whether it is empty decides which branch FillTotalPoints takes.
        /// </summary>
        string iCustomeMobileNo = string.Empty;
        /// <summary>
        /// Holds the third cell of the chosen takeaway row. insertTakeTRansMaster uses it,
        /// unquoted, as the ID of the tblOrderStatus row it closes.
        /// </summary>
        string ICustomerMobile = string.Empty;

        /// <summary>
        /// ID and TID seed tranid and TrancId. A nonzero ID makes the load handler show that bill
        /// read-only through viewdetails. R_efresh passes 0, 0 for a fresh screen.
        /// </summary>
        public TableWiseSplitSale(int ID, int TID)
        {
            InitializeComponent();
            Util = new ClsUtility();
            tranid = ID;
            TrancId = TID;

            // Key filters are attached through Compat. Each handler blocks a character by setting
            // Handled.
            Compat.KeyPress(this.txtFilter, new KeyPressEventHandler(this.txtFilter_KeyPress));
            Compat.KeyPress(this.chqueno, new KeyPressEventHandler(this.chqueno_KeyPress));
            Compat.KeyPress(this.txtMobileNumber, new KeyPressEventHandler(this.txtMobileNumber_KeyPress));
            Compat.KeyPress(this.txtCardAmount, new KeyPressEventHandler(this.txtCardAmount_KeyPress));
            Compat.KeyPress(this.txtdisper, new KeyPressEventHandler(this.txtdisper_KeyPress));
            Compat.KeyPress(this.mobileno, new KeyPressEventHandler(this.mobileno_KeyPress));
            Compat.KeyPress(this.textBox3, new KeyPressEventHandler(this.textBox3_KeyPress));
            // Checked and Unchecked go to the same handler, which acts only when the box becomes
            // checked.
            chkTableWise.Checked += new RoutedEventHandler(this.chkTableWise_CheckedChanged);
            chkTableWise.Unchecked += new RoutedEventHandler(this.chkTableWise_CheckedChanged);

            chkTakeAway.Checked += new RoutedEventHandler(this.chkTakeAway_CheckedChanged);
            chkTakeAway.Unchecked += new RoutedEventHandler(this.chkTakeAway_CheckedChanged);

            chkByName.Checked += new RoutedEventHandler(this.chkByName_CheckedChanged);
            chkByName.Unchecked += new RoutedEventHandler(this.chkByName_CheckedChanged);
            chkContactNo.Checked += new RoutedEventHandler(this.chkContactNo_CheckedChanged);
            chkContactNo.Unchecked += new RoutedEventHandler(this.chkContactNo_CheckedChanged);
            // The toggle handler is subscribed before dgvPurchase_CellContentClick. A click
            // therefore flips the Check value first, and the recalculation that follows sees the
            // new state.
            this.dgvPurchase.CellContentClick += new TORRAVIO.Controls.DataGridViewCellEventHandler(this.dgvPurchase_CheckToggle);

            // Whenever code assigns a numeric Width to the grid, this callback clears it again, so
            // the grid keeps its layout-driven width. The widths assigned in the load handler,
            // ShowTableDetails, button4 and button5 are undone this way.
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(FrameworkElement.WidthProperty, typeof(FrameworkElement)).AddValueChanged(dgvPurchase, (s, a) => { if (!double.IsNaN(dgvPurchase.Width)) dgvPurchase.ClearValue(FrameworkElement.WidthProperty); });

            this.dgvPurchase.CellContentClick += new TORRAVIO.Controls.DataGridViewCellEventHandler(this.dgvPurchase_CellContentClick);
        }

        /// <summary>
        /// Doubles each single quote so that a value can sit inside a quoted SQL or RowFilter
        /// literal: O'Neil becomes O''Neil. A null value gives an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Flips the Check cell of the clicked row: null or false becomes true, and true becomes
        /// false. Header clicks (row -1), other columns and a hidden Check column are ignored, so
        /// clicks do nothing while button5 has hidden column 0.
        /// </summary>
        private void dgvPurchase_CheckToggle(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= dgvPurchase.Columns.Count) return;
            if (dgvPurchase.Columns[e.ColumnIndex].Name != "Check" || !dgvPurchase.Columns[e.ColumnIndex].Visible) return;
            object cur = dgvPurchase.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            dgvPurchase.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = !(cur is bool b && b);
        }
        private void tglKeyboard_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            // Shows the touch keyboard while the toggle is on. A null IsChecked counts as off.
            KeyBoard.Visible = tglKeyboard.IsChecked.GetValueOrDefault();
        }
        /// <summary>
        /// Refills cmbPrinter with the installed printer names in the order Printers.Installed
        /// returns them. When a name equals the default printer, SelectedIndex is set to 0.
        /// </summary>
        void setPrinter()
        {
            string printerName = Printers.Default;
            cmbPrinter.Items.Clear();
            foreach (string p in Printers.Installed)
            {
                cmbPrinter.Items.Add(p);
                if (p == printerName) cmbPrinter.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Replaces dt1 with an empty table of 20 untyped columns and binds it to dataGridView2.
        /// The columns repeat dgvPurchase from column 1 onward with pax in front. That order
        /// matters because button7 copies cells 1 to 19 by position, and PrintITEMWISE and
        /// calculateTotalitemwise read dt1 by index (5 name, 6 qty, 7 rate, 17 total).
        /// </summary>
        private void filldata()
        {
            dt1 = new DataTable();
            dt1.Columns.Add("pax");
            dt1.Columns.Add("ID");
            dt1.Columns.Add("KOTNO");
            dt1.Columns.Add("TableIDNo");
            dt1.Columns.Add("ItemID");
            dt1.Columns.Add("ItemName");
            dt1.Columns.Add("Qty");
            dt1.Columns.Add("Rate");
            dt1.Columns.Add("DiscountPer");
            dt1.Columns.Add("DiscountAmount");
            dt1.Columns.Add("Amount");
            dt1.Columns.Add("CGSTPer");
            dt1.Columns.Add("CGSTAmt");
            dt1.Columns.Add("SGSTPer");
            dt1.Columns.Add("SGSTAmt");
            dt1.Columns.Add("VATPer");
            dt1.Columns.Add("VATAmt");
            dt1.Columns.Add("TOTAL");
            dt1.Columns.Add("TableStatus");
            dt1.Columns.Add("AfterDiscount");

            dataGridView2.DataSource = dt1;
        }
        /// <summary>
        /// Hides the split grid and button7 until item-wise mode starts and builds the same empty
        /// dt1 as filldata. It then lists printers, draws table tiles and fills the waiter combo
        /// from tblWaiter. Save stays disabled until a payment button is pressed. Finally it shows
        /// a saved bill when the constructor received an ID.
        /// </summary>
        private void TableWiseSplitSale_Load(object sender, System.Windows.RoutedEventArgs e)
        {
            dataGridView2.Visible = false;
            button7.Visible = false;

            dgvPurchase.Width = 953;
            dt1 = new DataTable();
            dt1.Columns.Add("pax");
            dt1.Columns.Add("ID");
            dt1.Columns.Add("KOTNO");
            dt1.Columns.Add("TableIDNo");
            dt1.Columns.Add("ItemID");
            dt1.Columns.Add("ItemName");
            dt1.Columns.Add("Qty");
            dt1.Columns.Add("Rate");
            dt1.Columns.Add("DiscountPer");
            dt1.Columns.Add("DiscountAmount");
            dt1.Columns.Add("Amount");
            dt1.Columns.Add("CGSTPer");
            dt1.Columns.Add("CGSTAmt");
            dt1.Columns.Add("SGSTPer");
            dt1.Columns.Add("SGSTAmt");
            dt1.Columns.Add("VATPer");
            dt1.Columns.Add("VATAmt");
            dt1.Columns.Add("TOTAL");
            dt1.Columns.Add("TableStatus");
            dt1.Columns.Add("AfterDiscount");
            dataGridView2.DataSource = dt1;
            setPrinter();
            FetchTable();
            // Binds WaiterName as the display text and ID as the SelectedValue. insertTranmaster
            // reads that value as the waiter ID.
            this.Util.FillComboBox(cmbwaiter, this.Util.CON, "Select ID,WaiterName from tblWaiter", "WaiterName", "ID");
            btnSave.Enabled = false;
            viewdetails();
        }
        /// <summary>
        /// A tile's Tag holds the table ID set by FetchTable. A sender that is not a button leaves
        /// TblID unchanged, but the details are still reloaded.
        /// </summary>
        private void buttonT_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Button b = sender as Button; if (b != null) TblID = Convert.ToInt32(b.Tag.ToString());

            ShowTableDetails();
        }

        /// <summary>
        /// Returns an error message, or an empty string when the save may proceed. It also has side
        /// effects. In Save mode it sets tranid to MAX(ID)+1 of tblTranMaster, for example a
        /// highest ID of 57 gives 58. It may also insert an unknown customer after a Yes/No prompt.
        /// </summary>
        private String ValidateFields()
        {
            // Table mode only. With a takeaway customer (IFlag 1), neither a waiter nor a table is
            // required.
            if (IFlag == 0)
            {
                if (this.cmbwaiter.Text == "")
                {
                    this.cmbwaiter.Focus();
                    return "Please Select Waiter";

                }
                else
                {
                    if (TblID == 0)
                    {
                        return "Please Select Table";
                    }
                }
            }
            // A button caption of "&Save" marks a new bill. In update mode the existing tranid is
            // kept.
            if (btnSave.Text.Trim() == "&Save")
            {
                da = new OleDbDataAdapter("select max(ID) from tblTranMaster", this.Util.CON);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // MAX over an empty table yields a null, which ToString turns into "", so the
                // first bill gets ID 1.
                if (dt.Rows[0][0].ToString() == "")
                {
                    tranid = 1;
                }
                else
                {
                    tranid = (Convert.ToInt32(dt.Rows[0][0].ToString()) + 1);

                }
            }

            DataTable dtt = new DataTable();

            // Looks up the customer by the mobileno box. The registration prompt that follows does
            // not stop validation; it goes on whichever answer is given.
            dtt = this.Util.SelectParticular("tblClient", "*", " ContactMobile='" + SqlText(this.mobileno.Text) + "' ");
            if (dtt == null || dtt.Rows.Count == 0)
            {
                if (MessageBox.Show(this, "This customer is not registered. Do you want to add this customer?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    // Opens the shared connection if it is closed before the insert. It stays open
                    // afterwards, and btnSave_Click's finally block closes it.
                    if (Util.CON.State == System.Data.ConnectionState.Closed)
                    {
                        Util.CON.Open();
                    }
                    string sqql3 = "insert into tblclient(MainName,ContactMobile) values('" + SqlText(this.customername.Text) + "','" + SqlText(this.mobileno.Text) + "')";
                    Util.MultipleTransactions(sqql3);
                }
            }

            // At least one ticked row is required. EditedFormattedValue counts a tick that is
            // still being edited.
            string row = "";
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                {
                    row = "find";

                }
            }
            if (row == "")
            {
                return "Please Select item.";
            }
            return "";
        }

        /// <summary>
        /// Sums every row of dgvPurchase, ticked or not. Qty × Rate goes into txtTotalAMount, cell
        /// 17 (TOTAL, built by the query as taxes plus amount minus discount) into txtamt,
        /// CGST+SGST into GSTAMT and VAT into VATAMOUNT, each rounded away from zero. The boxes are
        /// rewritten on every pass, so the last pass leaves the full totals. Example: TOTAL values
        /// of 105.5 and 210 give 315.5, which shows as 316.00. A conversion error is swallowed and
        /// leaves whatever was written so far.
        /// </summary>
        public void calculateTotal()
        {
            try
            {
                double billTotal = 0;
                double vat = 0;
                cgst = 0.0;
                sgst = 0.0;
                subtotal = 0;
                SERV.Text = "0";
                servgst.Text = "0";
                txtamt.Text = "0";
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    billTotal += (Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value));
                    subtotal = subtotal + Convert.ToDouble(dgvPurchase.Rows[i].Cells[17].Value.ToString());

                    cgst += Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                    sgst += Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                    vat += Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAmt"].Value);

                    // Rounding uses MidpointRounding.AwayFromZero, so GST of 12.5 displays as
                    // 13.00, not the to-even 12.00.
                    GSTAMT.Text = (Math.Round((cgst + sgst), MidpointRounding.AwayFromZero)).ToString("0.00");
                    VATAMOUNT.Text = (Math.Round((vat), MidpointRounding.AwayFromZero)).ToString("0.00");
                    txtTotalAMount.Text = (Math.Round((billTotal), MidpointRounding.AwayFromZero)).ToString("0.00");

                    // The service charge is the rounded total times the rate written inline here,
                    // rounded to 2 places. Service GST is 5% of that, also rounded to 2 places.
                    // Both go to SERV and servgst, which the print routines and the saved serv
                    // column read.
                    double SERVICE = Math.Round(Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * (0) / 100).ToString()), 2);

                    double SERVICEGST = Math.Round((SERVICE * 5 / 100), 2);
                    SERV.Text = SERVICE.ToString();
                    servgst.Text = SERVICEGST.ToString();

                    txtamt.Text = (Math.Round(((subtotal) + SERVICE + SERVICEGST), MidpointRounding.AwayFromZero)).ToString("0.00");
                }
                subtotal = 0;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Maps keypad index 0 to 9 to that digit, 10 to a decimal point and 11 to an empty string.
        /// key writes the result into the cell at rowindex and cellindex; any other index does
        /// nothing.
        /// </summary>
        private void switchcaseNumeric(int i)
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
                default:
                    break;
            }
        }
        /// <summary>
        /// Replaces the whole cell value rather than appending to it, so each key press leaves a
        /// single character. rowindex and cellindex must point at an existing cell.
        /// </summary>
        private void key(string i)
        {
            dgvPurchase.Rows[rowindex].Cells[cellindex].Value = i;
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closes the window first, then disposes it.
            Close();
            this.Dispose();
        }

        private void dgvPurchase_CellClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
        }

        private void dgvPurchase_CellEndEdit(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Builds the next bill number. When BillStock is available, BillNumbers supplies it with
        /// type 1 for cash (Payment 0) and type 3 for any other mode. Otherwise it reads
        /// MAX(BillNo) from tblBillNo for that type, adds one and prefixes it: a cash counter of 41
        /// gives "CA42", and another counter at 9 gives "CD10". With no row it returns "CA1" or
        /// "CD1". insertTranmaster increments the same counter, so the next call moves on.
        /// </summary>
        private string SerialNo()
        {
            if (TORRAVIO.Inventory.BillStock.Available)
            {
                return TORRAVIO.Inventory.BillNumbers.Next(Payment == 0 ? 1 : 3);
            }
            if (Payment == 0)
            {
                DataTable dtCash = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=1");
                if (dtCash.Rows.Count == 0)
                {
                    return "CA1";
                }
                int next = Convert.ToInt32(dtCash.Rows[0][0].ToString()) + 1;
                return "CA" + next.ToString();
            }
            DataTable dtOther = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=3");
            if (dtOther.Rows.Count == 0)
            {
                return "CD1";
            }
            int nextNo = Convert.ToInt32(dtOther.Rows[0][0].ToString()) + 1;
            return "CD" + nextNo.ToString();
        }

        /// <summary>
        /// Adds one tile per table that has an open master row (TableStatus 0). The tile text is
        /// the table name and the Tag is the table ID. Every listed row already has status 0, so
        /// every tile is coloured red.
        /// </summary>
        private void FetchTable()
        {
            // Joins tables to their masters. A table with no master row at status 0 gets no tile.
            DataTable dtTables = Util.SelectParticular("tblTableName as TN,tblTranMaster as T", "Distinct TN.ID,TN.TableName,TN.Status,T.TableIDNo,T.TableStatus", "TN.ID=T.TableIDNo and T.TableStatus=0");
            for (int i = 0; i < dtTables.Rows.Count; i++)
            {
                Button button = new Button();
                button.SetResourceReference(FrameworkElement.StyleProperty, "TileButton");
                button.Text = dtTables.Rows[i]["TableName"].ToString();
                if (Convert.ToInt32(dtTables.Rows[i]["TableStatus"].ToString()) == 0)
                {
                    button.BackColor = System.Drawing.Color.Red;
                }
                button.Tag = dtTables.Rows[i][0].ToString();
                button.Click += new RoutedEventHandler(buttonT_Click);
                pnlTableTiles.Children.Add(button);
            }
        }

        /// <summary>
        /// Writes the master row for a table bill into tblTranMaster inside tran, then increments
        /// the matching tblBillNo counter (type 1 for cash, 3 otherwise). It does this only in Save
        /// mode; in Update mode nothing is written here. TableStatus is stored as 1 and TranType as
        /// 3, which is what fillsaledetails and FIllTablewise later query for.
        /// </summary>
        private void insertTranmaster()
        {
            double disampt = 0, pointsamt = 0;
            // txtdisper is parsed as an int, so a value such as 12.5 throws and btnSave_Click
            // rolls the whole save back. Redeemed points must be a whole number for the same
            // reason.
            int dispercentage = 0;
            int pointsapplied = 0;
            if (txtRedemPoint.Text != "")
            {
                pointsapplied = Convert.ToInt32(txtRedemPoint.Text);
            }
            if (btnSave.Text.Trim() == "&Save")
            {
                if (txtdisper.Text == "")
                    dispercentage = 0;
                else
                    dispercentage = Convert.ToInt32(txtdisper.Text);

                if (txtdisamt.Text == "")
                    disampt = 0;
                else
                    disampt = Convert.ToDouble(txtdisamt.Text);

                if (txtPointsAmount.Text == "")
                    pointsamt = 0;
                else
                    pointsamt = Convert.ToDouble(txtPointsAmount.Text);

                // The bill date is the current clock formatted as month abbreviation/day/year.
                string bill = DateTime.Now.ToString("MMM/dd/yyyy");
                // Values are concatenated into the SQL text: free-text fields pass through SqlText
                // and numbers are written from their parsed values. SubTotal takes txtTotalAMount,
                // GrandTotal takes txtamt, and serv takes SERV's text as it stands.
                Cmd = new OleDbCommand("Insert into tblTranMaster(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount,[PointsApplied],disper,disamt,pointamt,[bank],[cheque_no],[customer_name],[customer_no],[serv]) " +
                    "VALUES (" + tranid.ToString() + ",'" + txtKOT.Text.Trim() + "', '" + bill + "', " + TblID.ToString() + ",1," + Convert.ToInt32(cmbwaiter.SelectedValue).ToString() + "," + Convert.ToDouble(txtTotalAMount.Text.Trim()).ToString() + "," + Convert.ToDouble(txtamt.Text.Trim()).ToString() + ",3," + ClsUtility.LoginAutoID.ToString() + ",'" + Payment.ToString() + "','" + SqlText(txtCardNo.Text.Trim()) + "','" + SqlText(txtCardAmount.Text.Trim()) + "'," + pointsapplied.ToString() + "," + dispercentage.ToString() + "," + disampt.ToString() + "," + pointsamt.ToString() + ",'" + SqlText(bankname.Text.ToString()) + "','" + SqlText(chqueno.Text.ToString()) + "','" + SqlText(customername.Text.ToString()) + "','" + SqlText(mobileno.Text.ToString()) + "'," + SERV.Text.ToString() + ")", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
                if (Payment == 0)
                {
                    Cmd = new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=1", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();
                }
                else
                {
                    Cmd = new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=3", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();
                }
            }
        }

        /// <summary>
        /// Copies each ticked row into tblTranDetail under tranid, reading cells by position in the
        /// ShowTableDetails layout. The mapping is 4 item, 6 qty (parsed as int), 7 rate, 8
        /// discount %, 9 discount amount, 10 amount, 2 KOT number, 1 source detail ID as KotID, and
        /// 11 to 16 CGST/SGST/VAT percent and amount, with VAT going into the IGST columns.
        /// </summary>
        private void InsertDetails()
        {
            int billed = 0;
            for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
            {
                if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                {
                    Cmd = new OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid.ToString() + "," + Convert.ToInt32(this.dgvPurchase.Rows[i].Cells[4].Value.ToString()).ToString() + "," + Convert.ToInt32(this.dgvPurchase.Rows[i].Cells[6].Value.ToString()).ToString() + "," + Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[7].Value.ToString()).ToString() + "," + Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[8].Value.ToString()).ToString() + "," + Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[9].Value.ToString()).ToString() + ",'" + this.dgvPurchase.Rows[i].Cells[10].Value.ToString() + "','" + this.dgvPurchase.Rows[i].Cells[2].Value.ToString() + "'," + this.dgvPurchase.Rows[i].Cells[1].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[11].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[12].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[13].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[14].Value.ToString() + ", " + this.dgvPurchase.Rows[i].Cells[15].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[16].Value.ToString() + ")", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();
                    // Flags the source detail row as billed so that ShowTableDetails no longer
                    // lists it on the next load of this table.
                    Cmd = new OleDbCommand("update tblTranDetail SET isbilled=1 where id=" + this.dgvPurchase.Rows[i].Cells[1].Value.ToString() + " ", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();
                    billed++;
                }
            }
            // The table closes only when every grid row was ticked. Its tblTableName status
            // becomes 0 and all its open masters get TableStatus 1, which also drops its tile on
            // the next FetchTable. With 5 rows and 3 ticked, the table stays open with the 2
            // unbilled lines.
            if (dgvPurchase.Rows.Count == billed)
            {
                Cmd = new OleDbCommand("update tblTableName set Status=0 where ID=" + TblID.ToString(), Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
                Cmd = new OleDbCommand("update tblTranMaster set TableStatus=1 where TableIDNo=" + TblID.ToString() + " and TableStatus=0", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
            }
        }

        /// <summary>
        /// Removes every detail row of tranid within tran. btnSave_Click calls it in Update mode
        /// before the ticked rows are inserted again, so those rows take the old ones' place.
        /// </summary>
        private void DeleteKOT()
        {
            Cmd = new OleDbCommand("delete from tblTranDetail where TranId=" + tranid.ToString(), Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same deletion for the temporary detail table used by the print-split routines.
        /// </summary>
        private void DeleteKOTp()
        {
            Cmd = new OleDbCommand("delete from tblTranDetailp where TranId=" + tranid.ToString(), Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rebuilds grouptax from the ticked rows of dgvPurchase for Printdis. When item tax is
        /// active, each row's amount is TableBillTax.Base. Otherwise it is AfterDiscount when the
        /// bill percentage is above 0, or Qty × Rate when there is no discount. The id is the KOT
        /// number from cell 2, and the CGST percent goes into hsncode. An empty txtdisper is set to
        /// "0" as a side effect.
        /// </summary>
        private void grouptotal()
        {
            bool itemTax = TableBillTax.Active(dgvPurchase);
            grouptax = new DataTable();
            if (grouptax.Rows.Count == 0)
            {
                grouptax.Columns.Add("id");
                grouptax.Columns.Add("Rate", typeof(double));
                grouptax.Columns.Add("gsamt", typeof(double));
                // hsncode is typed double, so the CGST percent text is parsed when a row is added,
                // and a non-numeric value throws there.
                grouptax.Columns.Add("hsncode", typeof(double));
            }
            if (txtdisper.Text == "")
            {
                txtdisper.Text = "0";
            }
            if (Convert.ToDouble(txtdisper.Text) > 0)
            {
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                    {
                        int id = Convert.ToInt32(dgvPurchase.Rows[i].Cells[2].Value);
                        double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                        double amount = itemTax ? TableBillTax.Base(dgvPurchase.Rows[i]) : Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value);
                        string hsn = dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString();
                        grouptax.Rows.Add(new object[] { id, rate, amount, hsn });
                    }
                }
                return;
            }
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                {
                    int id = Convert.ToInt32(dgvPurchase.Rows[i].Cells[2].Value);
                    double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                    double amount = itemTax ? TableBillTax.Base(dgvPurchase.Rows[i]) : Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                    string hsn = dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString();
                    grouptax.Rows.Add(new object[] { id, rate, amount, hsn });
                }
            }
        }

        /// <summary>
        /// Same as grouptotal, but over one pax's rows taken from dt1. It takes every row without
        /// checking ticks, using AfterDiscount with a discount and Qty × Rate without one. Column 2
        /// of dt1 is also the KOT number.
        /// </summary>
        private void grouptotalitemwise(DataTable dtt)
        {
            grouptax = new DataTable();
            if (grouptax.Rows.Count == 0)
            {
                grouptax.Columns.Add("id");
                grouptax.Columns.Add("Rate", typeof(double));
                grouptax.Columns.Add("gsamt", typeof(double));
                grouptax.Columns.Add("hsncode", typeof(double));
            }
            if (txtdisper.Text == "")
            {
                txtdisper.Text = "0";
            }
            if (Convert.ToDouble(txtdisper.Text) > 0)
            {
                for (int i = 0; i < dtt.Rows.Count; i++)
                {
                    int id = Convert.ToInt32(dtt.Rows[i][2].ToString());
                    double rate = Convert.ToDouble(dtt.Rows[i]["Rate"].ToString());
                    double amount = Convert.ToDouble(dtt.Rows[i]["AfterDiscount"].ToString());
                    string hsn = dtt.Rows[i]["CGSTPer"].ToString();
                    grouptax.Rows.Add(new object[] { id, rate, amount, hsn });
                }
                return;
            }
            for (int i = 0; i < dtt.Rows.Count; i++)
            {
                int id = Convert.ToInt32(dtt.Rows[i][2].ToString());
                double rate = Convert.ToDouble(dtt.Rows[i]["Rate"].ToString());
                double amount = Convert.ToDouble(dtt.Rows[i]["Qty"].ToString()) * Convert.ToDouble(dtt.Rows[i]["Rate"].ToString());
                string hsn = dtt.Rows[i]["CGSTPer"].ToString();
                grouptax.Rows.Add(new object[] { id, rate, amount, hsn });
            }
        }

        /// <summary>
        /// Builds a tax summary for the open table from the database rather than from the grid. It
        /// adds one row per tax name and percentage with its amount and taxable base. It adds one
        /// per discount percentage whose total discount is above 0, and one per service-charge
        /// group above 0. A tax group of 40 on a base of 800 appears as its name followed by " on
        /// 800" with 40.
        /// </summary>
        private void ShowTaxDetails()
        {
            DataTable dtTax = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "TD.TaxName,TD.TaxPer,Sum(TD.TaxAmount) as TaxAmount,Sum(TD.qty*TD.rate)-sum(TD.DiscountAmount) as Amount,T.TableStatus", "T.TableIDNo=" + TblID.ToString() + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1 group by T.TableStatus, TD.TaxName,TD.TaxPer");
            DataTable dtDiscount = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "TD.DiscountPer,Sum(TD.DiscountAmount) as DiscountAmount ,Sum(TD.qty*TD.rate) as Amount,T.TableStatus", "T.TableIDNo=" + TblID.ToString() + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1  group by T.TableStatus, TD.DiscountPer having  Sum(TD.DiscountAmount)>0");
            DataTable dtService = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "Sum(TD.ServiceCharges) as ServiceCharges,Sum(TD.qty*TD.rate) as Amount,T.TableStatus", "T.TableIDNo=" + TblID.ToString() + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1 group by T.TableStatus,TD.ServiceCharges having Sum(TD.ServiceCharges)>0");
            DataTable dtServiceRate = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
            DataTable taxes = new DataTable();
            taxes.Columns.Add("TaxName");
            taxes.Columns.Add("TaxAmount", typeof(double));
            for (int i = 0; i < dtTax.Rows.Count; i++)
            {
                taxes.Rows.Add();
                taxes.Rows[taxes.Rows.Count - 1]["TaxName"] = dtTax.Rows[i]["TaxName"].ToString() + " on " + dtTax.Rows[i]["Amount"].ToString();
                taxes.Rows[taxes.Rows.Count - 1]["TaxAmount"] = dtTax.Rows[i]["TaxAmount"].ToString();
            }
            for (int i = 0; i < dtDiscount.Rows.Count; i++)
            {
                taxes.Rows.Add();
                taxes.Rows[taxes.Rows.Count - 1]["TaxName"] = "Dis " + dtDiscount.Rows[i]["DiscountPer"].ToString() + "% on " + dtDiscount.Rows[i]["Amount"].ToString();
                taxes.Rows[taxes.Rows.Count - 1]["TaxAmount"] = dtDiscount.Rows[i]["DiscountAmount"].ToString();
            }
            for (int i = 0; i < dtService.Rows.Count; i++)
            {
                taxes.Rows.Add();
                // Every service line uses the first tblServiceCharges row for its rate, so that
                // table must have a row whenever service groups exist.
                taxes.Rows[taxes.Rows.Count - 1]["TaxName"] = "Service Charge " + dtServiceRate.Rows[0]["ServiceCharge"].ToString() + "% on " + dtService.Rows[i]["Amount"].ToString();
                taxes.Rows[taxes.Rows.Count - 1]["TaxAmount"] = dtService.Rows[i]["ServiceCharges"].ToString();
            }
            dgvtaxDetails.DataSource = taxes;
        }

        /// <summary>
        /// Loads the chosen table's unbilled lines (isbilled 0) from open TranType 1 masters into
        /// dgvPurchase after resetting the totals to 0. The waiter comes from the first open
        /// master. A new Check column is inserted at index 0, and positional reads elsewhere assume
        /// the resulting layout: 1 detail ID, 2 KOT number, 4 item ID, 5 name, 6 qty, 7 rate, 10
        /// amount, 17 total, 19 AfterDiscount.
        /// </summary>
        private void ShowTableDetails()
        {
            if (dgvPurchase.Columns.Count > 0)
            {
                // Drops the Check column added by the previous load, so that only one exists after
                // the new insert at index 0.
                dgvPurchase.Columns.Remove("Check");
            }
            GSTAMT.Text = "0";
            txtamt.Text = "0";
            txtTotalAMount.Text = "0";
            txtdisper.Text = "0";
            txtdisamt.Text = "0";
            SERV.Text = "0";
            servgst.Text = "0";
            double billTotal = 0;
            subtotal = 0;
            double cgst1 = 0;
            double sgst1 = 0;
            double vat = 0;
            dtDetails = new DataTable();
            // Several masters can be open for one table; the waiter is taken from whichever row
            // comes first.
            DataTable dtWaiter = Util.SelectParticular("tblTranMaster", "WaiterID", "TableStatus=0 and TranType=1 and TableIDNo=" + TblID.ToString());
            if (dtWaiter.Rows.Count > 0)
            {
                cmbwaiter.SelectedValue = Convert.ToInt32(dtWaiter.Rows[0]["WaiterID"].ToString());
            }
            dtDetails = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "TD.ID,T.BillNo as KOTNO,T.TableIDNo,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,TD.IGSTPer AS VATPER,TD.IGSTAmt AS VATAMT,(TD.CGSTAmt+TD.SGSTAmt+TD.IGSTAmt+TD.Amount-td.DiscountAmount)AS TOTAL ,T.TableStatus",
                "T.TableIDNo=" + TblID.ToString() + " and T.TableStatus=0 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=1 and isbilled=0");
            dgvPurchase.DataSource = null;
            dgvPurchase.Refresh();
            // AfterDiscount starts as DBNull. RecalateTotal skips a row until
            // AfterDiscountCalculation fills this cell.
            dtDetails.Columns.Add("AfterDiscount", typeof(double));
            TableBillTax.Keep(dtDetails);
            if (dtDetails.Rows.Count > 0)
            {
                TORRAVIO.Controls.DataGridViewCheckBoxColumn check = new TORRAVIO.Controls.DataGridViewCheckBoxColumn();
                dgvPurchase.Visible = true;
                dgvPurchase.DataSource = dtDetails;
                dgvPurchase.Width = 1003;
                check.Width = 45;
                check.Name = "Check";
                // Inserting at index 0 shifts the bound columns right by one, which is why later
                // code reads ItemID at cell 4 rather than 3.
                dgvPurchase.Columns.Insert(0, check);
                dgvPurchase.Columns[2].Width = 35;
                dgvPurchase.Columns[5].Width = 200;
                dgvPurchase.Columns[6].Width = 35;
                // Hides the detail ID, table ID, item ID and (column 18) table status. Code can
                // still read them by index.
                dgvPurchase.Columns[1].Visible = false;
                dgvPurchase.Columns[3].Visible = false;
                dgvPurchase.Columns[4].Visible = false;
                dgvPurchase.Columns[18].Visible = false;
                TableBillTax.Hide(dgvPurchase);
                dgvPurchase.Columns[3].ReadOnly = true;
                dgvPurchase.Columns[5].ReadOnly = true;
                dgvPurchase.Columns[1].ReadOnly = true;
                dgvPurchase.Columns[2].ReadOnly = true;
                dgvPurchase.Columns[7].ReadOnly = true;
                dgvPurchase.Columns[8].ReadOnly = true;
                dgvPurchase.Columns[9].ReadOnly = true;
                dgvPurchase.Columns[10].ReadOnly = true;
                dgvPurchase.Columns[11].ReadOnly = true;
                dgvPurchase.Columns[4].ReadOnly = true;
                dgvPurchase.Columns[6].ReadOnly = true;
                dgvPurchase.Columns[9].ReadOnly = true;
                dgvPurchase.Columns[12].ReadOnly = true;
                dgvPurchase.Columns[13].ReadOnly = true;
                dgvPurchase.Columns[14].ReadOnly = true;
                dgvPurchase.Columns[15].ReadOnly = true;
                dgvPurchase.Columns[16].ReadOnly = true;
                button8.Enabled = true;
                try
                {
                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {
                        billTotal += Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                        subtotal += Convert.ToDouble(dgvPurchase.Rows[i].Cells[15].Value.ToString());
                        cgst1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                        sgst1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                        vat += Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAmt"].Value);
                    }
                    subtotal = 0;
                }
                catch (Exception)
                {
                    // Any conversion failure while summing the loaded rows ends up at this
                    // message.
                    MessageBox.Show("PLEASE SELECT A TABLE");
                }
            }
        }

        /// <summary>
        /// Recomputes a customer's loyalty balance after a save. Points earned are NUMBER_OF_RUPEE
        /// from tblRoyalityPoint row 1 times the grand total in txtamt. The new balance is the
        /// previous balance minus redeemed points plus earned points, rounded away from zero.
        /// Example: previous 50, redeemed 10, factor 0.01 and a bill of 1000 give 50 - 10 + 10 =
        /// 50.00. Every error is swallowed.
        /// </summary>
        public void FillTotalPoints()
        {
            try
            {
                if (iCustomeMobileNo != "")
                {
                    string points = string.Empty;
                    double redeemed = 0;
                    double earned = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1").Rows[0][1].ToString()) * Convert.ToDouble(txtamt.Text);
                    if (txtRedemPoint.Text != "")
                    {
                        redeemed = Convert.ToDouble(txtRedemPoint.Text);
                    }
                    DataTable dtPoints = Util.SelectParticular("tblClient", "RedemPoint", "[ContactMobile]= '" + SqlText(iCustomeMobileNo) + "'");
                    if (dtPoints.Rows.Count > 0)
                    {
                        double previous = Convert.ToDouble(dtPoints.Rows[0][0]);
                        if (txtRedemPoint.Text != "")
                        {
                            points = Math.Round(previous - redeemed + earned, MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                        else
                        {
                            points = Math.Round(previous + earned, MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                    }
                }
                else
                {
                    // This branch takes the number from mobileno and then writes the balance to
                    // tblClient.
                    iCustomeMobileNo = mobileno.Text;
                    string points = string.Empty;
                    double redeemed = 0;
                    double earned = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1").Rows[0][1].ToString()) * Convert.ToDouble(txtamt.Text);
                    if (txtRedemPoint.Text != "")
                    {
                        redeemed = Convert.ToDouble(txtRedemPoint.Text);
                    }
                    DataTable dtPoints = Util.SelectParticular("tblClient", "RedemPoint", "[ContactMobile]= '" + SqlText(iCustomeMobileNo) + "'");
                    if (dtPoints.Rows.Count > 0)
                    {
                        double previous = Convert.ToDouble(dtPoints.Rows[0][0]);
                        if (txtRedemPoint.Text != "")
                        {
                            points = Math.Round(previous - redeemed + earned, MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                        else
                        {
                            points = Math.Round(previous + earned, MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                    }
                    // The balance is written as quoted text. An unknown mobile leaves points
                    // empty, and the update matches no row.
                    string sql = "Update tblClient set [RedemPoint] ='" + points + "' where [ContactMobile] = '" + SqlText(iCustomeMobileNo) + "'";
                    Util.MultipleTransactions(sql);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disposes and closes this window, then opens a brand-new screen with IDs 0, 0 as a modal
        /// dialog. ShowDialog blocks inside the calling handler, so code after a R_efresh call,
        /// such as a finally block, runs only once the new screen closes.
        /// </summary>
        public void R_efresh()
        {
            this.Dispose();
            Close();
            TableWiseSplitSale sale = new TableWiseSplitSale(0, 0);
            sale.ShowDialog();
        }

        /// <summary>
        /// Writes the takeaway bill master inside tran, with both SubTotal and GrandTotal taken
        /// from txtamt, the customer ID, TakeAway 0 and TranType 3. In the same transaction it
        /// clears the client's TakeAwayStatus and increments the bill counter (type 1 for cash, 3
        /// otherwise). It also sets TakeAway 0 on that customer's pending masters and closes the
        /// order-status row. Unlike insertTranmaster, it writes in both Save and Update modes.
        /// </summary>
        public void insertTakeTRansMaster()
        {
            double disampt = 0, pointsamt = 0;
            int dispercentage = 0;
            int pointsapplied = 0;
            if (txtRedemPoint.Text != "")
            {
                pointsapplied = Convert.ToInt32(txtRedemPoint.Text);
            }
            if (txtdisper.Text == "")
                dispercentage = 0;
            else
                dispercentage = Convert.ToInt32(txtdisper.Text);

            if (txtdisamt.Text == "")
                disampt = 0;
            else
                disampt = Convert.ToDouble(txtdisamt.Text);

            if (txtPointsAmount.Text == "")
                pointsamt = 0;
            else
                pointsamt = Convert.ToDouble(txtPointsAmount.Text);

            // BillDate comes from parsing txtdate and formatting it with the current culture, so
            // txtdate must hold a parseable date.
            string sql = "Insert into tblTranMaster(ID,BillNo,BillDate,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount,TakeAwayCustomerid,TakeAway,PointsApplied,disper,disamt,pointamt,bank,cheque_no,customer_name,customer_no) VALUES (" + tranid.ToString() + ",'" + txtKOT.Text.Trim() + "', '" + Convert.ToDateTime(txtdate.Text.Trim()).ToString() + "'," + Convert.ToDouble(txtamt.Text.Trim()).ToString() + "," + Convert.ToDouble(txtamt.Text.Trim()).ToString() + ",3," + ClsUtility.LoginAutoID.ToString() + ",'" + Payment.ToString() + "','" + SqlText(txtCardNo.Text.Trim()) + "','" + SqlText(txtCardAmount.Text.Trim()) + "'," + ItakeAwayCustomerID.ToString() + ",0," + pointsapplied.ToString() + "," + dispercentage.ToString() + "," + disampt.ToString() + "," + pointsamt.ToString() + ",'" + SqlText(bankname.Text) + "','" + SqlText(chqueno.Text) + "','" + SqlText(customername.Text) + "','" + SqlText(mobileno.Text) + "')";
            Cmd = new OleDbCommand(sql, Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
            Cmd.Cancel();
            Cmd = new OleDbCommand("update tblClient set TakeAwayStatus=0 where ID=" + ItakeAwayCustomerID.ToString(), Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
            Cmd.Cancel();
            Cmd = new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=" + (Payment == 0 ? 1 : 3).ToString(), Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
            Cmd.Cancel();
            Cmd = new OleDbCommand("update tblTranMaster set TakeAway=0 where TakeAwayCustomerid=" + ItakeAwayCustomerID.ToString() + " and TakeAway=1", Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
            Cmd.Cancel();
            // ICustomerMobile is inserted unquoted, so it must be numeric; otherwise the statement
            // throws and the save rolls back.
            Cmd = new OleDbCommand("update tblOrderStatus set Status= 3 where ID=" + ICustomerMobile, Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
            Cmd.Cancel();
        }

        /// <summary>
        /// Copies every grid row, ticked or not, into tblTranDetail under tranid. Cells are read by
        /// position: item ID 3, qty 5 (parsed as int), rate 6, discount % 7, discount amount 8,
        /// amount 9, KOT number 2 and source ID 1. Tax cells are read by name, and IGST is written
        /// as 0.
        /// </summary>
        public void InsertTakeAwayDetails()
        {
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                int itemId = Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString());
                int qty = Convert.ToInt32(dgvPurchase.Rows[i].Cells[5].Value.ToString());
                double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                double discountPer = Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString());
                double discountAmount = Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString());
                string amount = dgvPurchase.Rows[i].Cells[9].Value.ToString();
                string kotNo = dgvPurchase.Rows[i].Cells[2].Value.ToString();
                string kotId = dgvPurchase.Rows[i].Cells[1].Value.ToString();
                string cgstPer = dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString();
                string cgstAmt = dgvPurchase.Rows[i].Cells["CGSTAmt"].Value.ToString();
                string sgstPer = dgvPurchase.Rows[i].Cells["SGSTPer"].Value.ToString();
                string sgstAmt = dgvPurchase.Rows[i].Cells["SGSTAMT"].Value.ToString();
                Cmd = new OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid.ToString() + "," + itemId.ToString() + "," + qty.ToString() + "," + rate.ToString() + "," + discountPer.ToString() + "," + discountAmount.ToString() + "," + amount + ",'" + kotNo + "'," + kotId + "," + cgstPer + "," + cgstAmt + "," + sgstPer + "," + sgstAmt + ",0,0)", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Main save path. After BlockVatOrder may veto the save and ValidateFields passes,
        /// CONTROLID becomes 1 so that a second click during the save is ignored. The bill number
        /// is then generated and a transaction opened. Next, either the table path or the takeaway
        /// path runs: master row, delete in Update mode, details, commit, points, stock sync, then
        /// a fresh screen (print only on the table path). Any exception rolls back and shows the
        /// error.
        /// </summary>
        private void btnSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RedesignHooks.BlockVatOrder(this, dgvPurchase))
            {
                return;
            }
            try
            {
                string txterror = "";
                txterror = ValidateFields();
                if (txterror == "" && CONTROLID == 0)
                {
                    // SaveBillWithoutAsking gates the whole save. When it is false, nothing is
                    // written and no message appears.
                    if (RedesignHooks.SaveBillWithoutAsking)
                    {
                        CONTROLID = 1;
                        txtKOT.Text = SerialNo();
                        if (Util.CON.State == System.Data.ConnectionState.Closed)
                        {
                            Util.CON.Open();
                        }

                        tran = Util.CON.BeginTransaction();
                        // tranid is passed by ref together with txtKOT, so the hook can replace
                        // the ID from ValidateFields and the bill number before any row is
                        // written.
                        RedesignHooks.ClaimInSave(Util.CON, tran, Payment == 0 ? 1 : 3, ref tranid, txtKOT);

                        // An empty lblCustomerName means table mode. Picking a takeaway customer
                        // in dataGridView1 fills it.
                        if (lblCustomerName.Text == "")
                        {
                            insertTranmaster();
                            if (btnSave.Text == "&Update")
                            {
                                DeleteKOT();
                            }
                            InsertDetails();
                            // Commit happens before points, stock sync and printing, so a failure
                            // in those later steps leaves the bill saved.
                            this.tran.Commit();
                            FillTotalPoints();

                            Util.CON.Close();
                            TORRAVIO.Inventory.BillStock.SyncAfterBill(this);
                            Printdis();
                            // R_efresh opens the next screen modally, so this handler stays on the
                            // stack until that screen closes.
                            R_efresh();
                        }
                        else
                        {
                            insertTakeTRansMaster();
                            if (btnSave.Text == "&Update")
                            {
                                DeleteKOT();
                            }
                            InsertTakeAwayDetails();
                            this.tran.Commit();
                            FillTotalPoints();

                            Util.CON.Close();
                            TORRAVIO.Inventory.BillStock.SyncAfterBill(this);
                            R_efresh();
                            this.pnlTable.Visible = true;
                        }
                    }
                }
                else
                {
                    MessageBox.Show(txterror);
                }
            }
            catch (Exception ex)
            {
                if (tran != null)
                {
                    // Rollback on a transaction that has already committed throws
                    // InvalidOperationException, which is ignored here so that the error message
                    // still shows.
                    try { tran.Rollback(); } catch (InvalidOperationException) { }
                }
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                // Clears the re-entry guard and closes the shared connection whether the save
                // succeeded or failed.
                CONTROLID = 0;
                Util.CON.Close();
            }
        }

        private void dgvPurchase_CellLeave(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
        }

        private void btnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            R_efresh();
        }
        /// <summary>
        /// Enables Save and hides the card fields without changing Payment.
        /// </summary>
        private void btnPayment_Click(object sender, System.EventArgs e)
        {
            btnSave.Enabled = true;
            lblCardAmount.Visible = false;
            this.txtCardAmount.Visible = false;
            this.lblCardName.Visible = false;
            this.txtCardNo.Visible = false;
        }

        /// <summary>
        /// Card mode: Payment becomes 1 and the card number and amount fields appear. FIllTablewise
        /// refills them from CARDNO and CARDAMOUNT when a card bill is viewed.
        /// </summary>
        private void btnCreditcard_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            btnSave.Enabled = true;
            CREDITBOX.Visible = true;
            CHEQUEBOX.Visible = false;
            Payment = 1;
            txtCardNo.Focus();
            lblCardAmount.Visible = true;
            txtCardAmount.Visible = true;
            lblCardName.Visible = true;
            txtCardNo.Visible = true;
        }

        /// <summary>
        /// Cash mode: Payment becomes 0, which SerialNo and the counters map to bill type 1.
        /// </summary>
        private void btnCash_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            btnSave.Enabled = true;
            btnSave.Focus();
            Payment = 0;
            lblCardAmount.Visible = false;
            txtCardAmount.Visible = false;
            lblCardName.Visible = false;
            txtCardNo.Visible = false;
            CREDITBOX.Visible = false;
            CHEQUEBOX.Visible = false;
        }

        private void KeyBoard_UserKeyPressed(object sender, TORRAVIO.Controls.TouchKeyEventArgs e)
        {
        }
        private void cmbwaiter_SelectedIndexChanged(object sender, System.EventArgs e)
        {
        }
        private void txtCardAmount_KeyPress(object sender, KeyPressEventArgs e)
        {
            // also allow a period/full stop to signify decimal places
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
            {
                // Blocks any character that is not a control key, digit or point.
                e.Handled = true;
            }

            // Allow only single decimal.
            if (e.KeyChar == '.' && ((TextBox)sender).Text.IndexOf('.') > -1)
            {
                // A second point is refused because the box already contains one, so at most one
                // decimal separator can be typed.
                e.Handled = true;
            }
        }
        /// <summary>
        /// Lists saved table bills (TableStatus 1, TranType 3), newest first, with their table
        /// names. Hidden columns 0 and 3 hold the bill ID and table ID, which FIllTablewise reads
        /// by index.
        /// </summary>
        private void fillsaledetails()
        {
            DataTable dtt = Util.SelectParticular("tblTranMaster as T,tblTableName as TB", "T.ID,T.BillNo,T.BillDate,T.TableIDNo,T.GRANDTOTAL AS TOTAL,TB.TableName",
                "T.TableStatus=1 and T.TableIDNo=TB.ID and T.TranType=3 order by T.ID desc");
            dgvKotdetails.DataSource = dtt;
            dgvKotdetails.Columns[0].Visible = false;
            dgvKotdetails.Columns[3].Visible = false;

        }

        /// <summary>
        /// Shows a saved table bill read-only. The selected row of dgvKotdetails supplies tranid
        /// (cell 0), the bill number (cell 1) and the table ID (cell 3). The panel is moved to y
        /// 32000, where button1 also puts it, and its grid is unbound. Master fields then refill
        /// the totals, discount, points, payment and customer boxes. Cheque details appear for
        /// Payment 3 and card details for Payment 1, and Save is disabled.
        /// </summary>
        public void FIllTablewise()
        {
            double cgst1 = 0, sgst1 = 0, tot = 0;
            // With no rows listed, the previous tranid is used as is.
            if (dgvKotdetails.Rows.Count > 0)
            {
                int selectrowindex = dgvKotdetails.SelectedCells[0].RowIndex;
                tranid = Convert.ToInt32(dgvKotdetails.Rows[selectrowindex].Cells[0].Value.ToString());
                txtKOT.Text = dgvKotdetails.Rows[selectrowindex].Cells[1].Value.ToString();
                TblID = Convert.ToInt32(dgvKotdetails.Rows[selectrowindex].Cells[3].Value.ToString());
            }

            pnlkotdetails.Location = new System.Drawing.Point(290, 32000);
            dgvKotdetails.DataSource = null;

            DataTable dt = Util.SelectParticular("tblTranMaster", "*", "ID=" + tranid.ToString());
            if (dt.Rows.Count > 0)
            {
                DataTable dtDetails = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "  T.ID,TD.KOTNO as KOTNO,T.TableIDNo,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,TD.IGSTPer AS VATPER,TD.IGSTAmt AS VATAMT,(TD.CGSTAmt+TD.SGSTAmt+TD.IGSTAmt+TD.Amount-TD.DiscountAmount)AS TOTAL ,T.TableStatus,T.PointsApplied",
                   "TD.Tranid=" + tranid.ToString() + " and T.TableStatus=1 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=3 ");
                dgvPurchase.DataSource = dtDetails;

                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Visible = false;
                dgvPurchase.Columns[3].Visible = false;
                dgvPurchase.Columns[15].Visible = false;
                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Visible = false;
                this.txtKOT.Text = dt.Rows[0]["BillNo"].ToString();
                this.txtdate.Text = dt.Rows[0]["BillDate"].ToString();
                cmbwaiter.SelectedValue = Convert.ToInt32(dt.Rows[0]["WaiterID"].ToString());
                this.txtamt.Text = dt.Rows[0]["GrandTotal"].ToString();
                this.txtTotalAMount.Text = dt.Rows[0]["subtotal"].ToString();
                this.txtRedemPoint.Text = dt.Rows[0]["PointsApplied"].ToString();
                this.txtdisper.Text = dt.Rows[0]["disper"].ToString();
                this.txtdisamt.Text = dt.Rows[0]["disamt"].ToString();
                this.txtPointsAmount.Text = dt.Rows[0]["pointamt"].ToString();
                Payment = Convert.ToInt32(dt.Rows[0]["PaymentMode"].ToString());
                if (Payment == 3)
                {
                    this.CHEQUEBOX.Visible = true;
                    bankname.Text = dt.Rows[0]["bank"].ToString();
                    chqueno.Text = dt.Rows[0]["cheque_no"].ToString();
                }
                else if (Payment == 1)
                {
                    CREDITBOX.Visible = true;
                    txtCardAmount.Text = dt.Rows[0]["CARDAMOUNT"].ToString();
                    this.txtCardNo.Text = dt.Rows[0]["CARDNO"].ToString();
                }
                mobileno.Text = dt.Rows[0]["customer_no"].ToString();
                customername.Text = dt.Rows[0]["customer_name"].ToString();
                SERV.Text = dt.Rows[0]["serv"].ToString();
                // Service GST is recomputed as 5% of serv: 40 gives 2.
                servgst.Text = (Convert.ToDouble(dt.Rows[0]["serv"].ToString()) * 5 / 100).ToString();
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    cgst1 += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                    sgst1 += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                    tot += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["VATAmt"].Value);
                }
                GSTAMT.Text = (Math.Round((cgst1 + sgst1), MidpointRounding.AwayFromZero)).ToString("0.00");
                VATAMOUNT.Text = (Math.Round((tot), MidpointRounding.AwayFromZero)).ToString("0.00");
                btnSave.Enabled = false;
            }
        }

        private void dgvKotdetails_DoubleClick(object sender, System.EventArgs e)
        {
            // tblGrid 1 means the list holds table bills; any other value runs the takeaway
            // loader.
            if (tblGrid == 1)
            {
                FIllTablewise();
            }
            else
            {
                FIllTakeAwayData();
            }
        }
        /// <summary>
        /// Shows a saved takeaway bill (TakeAway 0, TranType 3). Selection and panel handling match
        /// FIllTablewise, and the waiter combo goes through fillCmb, which shows NONE for a null
        /// waiter. txtTotalAMount is then set to the grand total minus GSTAMT, and txtdisamt to the
        /// sum of the lines' discount amounts. Example: a grand total of 525 with GST of 25 shows
        /// 500.
        /// </summary>
        public void FIllTakeAwayData()
        {
            double cgst1 = 0, sgst1 = 0;
            double subtotald = 0;
            if (dgvKotdetails.Rows.Count > 0)
            {
                int selectrowindex = dgvKotdetails.SelectedCells[0].RowIndex;
                tranid = Convert.ToInt32(dgvKotdetails.Rows[selectrowindex].Cells[0].Value.ToString());
                txtKOT.Text = dgvKotdetails.Rows[selectrowindex].Cells[1].Value.ToString();
            }
            pnlkotdetails.Location = new System.Drawing.Point(290, 32000);
            dgvKotdetails.DataSource = null;
            DataTable dt = Util.SelectParticular("tblTranMaster", "*", "ID=" + tranid.ToString());
            if (dt.Rows.Count > 0)
            {
                DataTable dtDetails = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I",
                "T.ID,TD.KOTNO as KOTNO,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,(TD.CGSTAmt+TD.SGSTAmt+TD.Amount-TD.DiscountAmount)AS TOTAL,[PointsApplied]",
                    "TD.Tranid=" + tranid.ToString() + " and T.TakeAway=0 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=3");
                string nn = string.Empty;
                dgvPurchase.DataSource = dtDetails;
                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Visible = false;
                dgvPurchase.Columns[1].Visible = false;
                // Reads the first detail row, so a bill with no detail lines throws here.
                this.txtRedemPoint.Text = dtDetails.Rows[0]["PointsApplied"].ToString();
                this.txtdisper.Text = dtDetails.Rows[0]["DiscountPer"].ToString();
                this.txtKOT.Text = dt.Rows[0]["BillNo"].ToString();
                this.txtCardAmount.Text = dt.Rows[0]["CARDAMOUNT"].ToString();
                this.txtCardNo.Text = dt.Rows[0]["CARDNO"].ToString();


                this.txtdate.Text = dt.Rows[0]["BillDate"].ToString();
                nn = Convert.ToString(dt.Rows[0]["WaiterID"]);
                fillCmb(nn);
                this.txtamt.Text = dt.Rows[0]["GrandTotal"].ToString();
                txtTotalAMount.Text = dt.Rows[0]["subtotal"].ToString();
                this.txtRedemPoint.Text = dt.Rows[0]["PointsApplied"].ToString();
                this.txtdisper.Text = dt.Rows[0]["disper"].ToString();
                this.txtdisamt.Text = dt.Rows[0]["disamt"].ToString();
                this.txtPointsAmount.Text = dt.Rows[0]["pointamt"].ToString();
                for (int i = 0; i < dtDetails.Rows.Count; i++)
                {
                    subtotald = subtotald + Convert.ToDouble(dtDetails.Rows[i]["DiscountAmount"].ToString());
                }
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    cgst1 += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                    sgst1 += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                }
                GSTAMT.Text = (Math.Round((cgst1 + sgst1), MidpointRounding.AwayFromZero)).ToString("0.00");
                btnSave.Enabled = false;
                txtTotalAMount.Text = (Convert.ToDouble(txtamt.Text) - Convert.ToDouble(GSTAMT.Text)).ToString();
                txtdisamt.Text = subtotald.ToString();
            }
        }
        //code to fill combo box if the value in the combo field is empty
        public void fillCmb(string CmbValues)
        {
            // An empty string comes from a DBNull WaiterID. The combo then shows NONE and is
            // locked.
            if (CmbValues != "")
            {
                cmbwaiter.SelectedValue = Convert.ToInt32(CmbValues);
            }
            else
            {
                cmbwaiter.Text = "NONE";
                cmbwaiter.Enabled = false;
            }
        }
        /// <summary>
        /// Brings the saved-bills panel into view at y 32. It locks the payment buttons and the
        /// table panel and hides the redeem button while a bill is being viewed.
        /// </summary>
        private void btnview_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            pnlkotdetails.Location = new System.Drawing.Point(290, 32);
            btnCash.Enabled = false;
            btnCreditcard.Enabled = false;
            this.pnlTable.Enabled = false;
            btnReddem.Visible = false;
        }
        private void button1_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Puts the saved-bills panel back at y 32000, the position the two loaders also use.
            pnlkotdetails.Location = new System.Drawing.Point(290, 32000);
        }
        /// <summary>
        /// Runs on load when the form was opened with a bill ID. It loads that master, filtered by
        /// TrancId as TranType, lists its lines with their group names, and disables Save, payment,
        /// view and refresh so the bill can only be viewed.
        /// </summary>
        private void viewdetails()
        {
            if (tranid != 0)
            {
                DataTable dt = Util.SelectParticular("tblTranMaster", "*", "ID=" + tranid.ToString() + " and Trantype=" + TrancId.ToString());
                if (dt.Rows.Count > 0)
                {
                    string mm = string.Empty;
                    this.txtKOT.Text = dt.Rows[0]["BillNo"].ToString();
                    this.txtdate.Text = dt.Rows[0]["BillDate"].ToString();
                    mm = Convert.ToString(dt.Rows[0]["WaiterID"]);
                    fillCmb(mm);
                    this.txtamt.Text = dt.Rows[0]["GrandTotal"].ToString();

                    DataTable dtDetails = Util.SelectParticular("tblTranDetail as TD,tblItem as I ,tblGroup as G",
                                        "I.GroupID,G.GroupName,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.TaxName,TD.TaxPer,TD.TaxAmount,TD.ServiceCharges,TD.Amount", "TD.ItemID=I.ID and I.groupid=G.id and TD.Tranid=" + tranid.ToString());
                    dgvPurchase.DataSource = dtDetails;
                    dgvPurchase.Columns[0].Visible = false;
                    dgvPurchase.Columns[2].Visible = false;
                    //Code to hide all the buttons in the form
                    btnSave.Enabled = false;
                    btnCash.Enabled = false;
                    btnCreditcard.Enabled = false;
                    btnview.Enabled = false;
                    btnRefresh.Enabled = false;
                }
            }
        }

        private void txtCardNo_Leave(object sender, System.Windows.RoutedEventArgs e)
        {
            txtCardAmount.Focus();
        }

        private void txtCardAmount_Leave(object sender, System.Windows.RoutedEventArgs e)
        {
            btnSave.Focus();
        }

        /// <summary>
        /// Next number is MAX(BillNo)+1 parsed as a 16-bit integer, so a non-numeric BillNo or an
        /// empty table throws.
        /// </summary>
        public void FillKotNo()
        {
            DataTable dt = new DataTable();
            da = new OleDbDataAdapter("Select Max(BillNo) from tblTranMaster", this.Util.CON);
            da.Fill(dt);
            txtKOT.Text = (Convert.ToInt16(dt.Rows[0].ItemArray[0].ToString()) + 1).ToString();
        }

        /// <summary>
        /// Picks a takeaway order. IFlag 1 relaxes validation. Cell 1 becomes the customer ID
        /// (parsed as a 16-bit integer), cell 2 the order-status ID kept in ICustomerMobile, and
        /// cell 4 the name in lblCustomerName, which switches btnSave_Click to the takeaway path.
        /// The waiter combo is set to NONE and locked.
        /// </summary>
        private void dataGridView1_CellDoubleClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            IFlag = 1;
            ItakeAwayCustomerID = Convert.ToInt16(dataGridView1.Rows[e.RowIndex].Cells[1].Value.ToString());
            ICustomerMobile = dataGridView1.Rows[e.RowIndex].Cells[2].Value.ToString();
            lblCustomerName.Text = dataGridView1.Rows[e.RowIndex].Cells[4].Value.ToString();
            showTakeAwaydata();
            pnlCustomerdata.Visible = false;
            cmbwaiter.Text = "NONE";
            cmbwaiter.Enabled = false;
        }
        /// <summary>
        /// Loads the customer's pending takeaway lines (TakeAway 1, TranType 1) into dgvPurchase.
        /// txtTotalAMount gets the sum of Qty × Rate, GSTAMT the rounded CGST+SGST, and txtamt the
        /// rounded sum of cell 14. A conversion failure is swallowed and leaves the boxes as they
        /// were; no rows leaves the grid unchanged.
        /// </summary>
        private void showTakeAwaydata()
        {
            double billTotal = 0;
            double cgst1 = 0, sgst1 = 0;
            DataTable dt = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "T.ID,T.BillNo as KOTNO,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,(TD.CGSTAmt+TD.SGSTAmt+TD.Amount-td.DiscountAmount)AS TOTAL ", "T.TakeAwayCustomerid=" + ItakeAwayCustomerID.ToString() + " and T.ID=TD.TranID and  T.TakeAway = 1 and TD.ItemID=I.ID and T.TranType=1");
            dt.Columns.Add("AfterDiscount", typeof(double));
            if (dt.Rows.Count > 0)
            {
                this.dgvPurchase.DataSource = dt;
                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Visible = false;
                dgvPurchase.Columns["KOTNO"].Visible = false;
                try
                {
                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {
                        billTotal += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Rate"].Value);
                        subtotal = subtotal + Convert.ToDouble(dgvPurchase.Rows[i].Cells[14].Value.ToString());
                        cgst1 += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                        sgst1 += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                    }
                    GSTAMT.Text = (Math.Round((cgst1 + sgst1), MidpointRounding.AwayFromZero)).ToString("0.00");
                    this.txtamt.Text = (Math.Round((subtotal), MidpointRounding.AwayFromZero)).ToString("0.00");
                    txtTotalAMount.Text = billTotal.ToString();
                    subtotal = 0;
                }
                catch (Exception ex)
                {

                }
            }


        }

        /// <summary>
        /// Lists orders with status 2, joined to clients by mobile number. Two ID columns are
        /// hidden and column 0 is moved to display position 5. Cell reads elsewhere use the bound
        /// index, not the display order. When the query returns nothing, the grid keeps its
        /// previous source.
        /// </summary>
        public void Fillgridview()
        {
            DataTable dt = new DataTable();
            string strg = "Select tc.ID,td.ID,td.Order,tc.MainName as Name,tc.ContactMobile as ContactNo from tblClient as tc,tblOrderStatus as td  where td.Status=2 and td.Customer_mobile=tc.ContactMobile";
            da = new OleDbDataAdapter(strg, Util.CON);
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                dataGridView1.DataSource = dt;
                this.dataGridView1.Columns[1].Visible = false;

                this.dataGridView1.Columns[2].Visible = false;

                this.dataGridView1.Columns[0].DisplayIndex = 5;
            }
        }
        private void btnTakeAwayList_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loads the pending orders and swaps the table panel for the customer list;
            // btnHide_Click swaps them back.
            Fillgridview();
            pnlCustomerdata.Visible = true;
            pnlTable.Visible = false;
        }
        /// <summary>
        /// Applies the bill discount only while a new bill is being built (txtKOT empty). A value
        /// strictly between 0 and 100 runs AfterDiscountCalculation, and an empty box clears the
        /// discount and recomputes without it. A value of 0, or of 100 and above, leaves the grid
        /// as it was. For a loaded bill, every edit recomputes without discount. Parse errors are
        /// rethrown to the caller.
        /// </summary>
        private void txtdisper_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (txtKOT.Text == "")
                {
                    if (txtdisper.Text.Trim() != "")
                    {
                        disper = Convert.ToDouble(txtdisper.Text.Trim());
                        if (Convert.ToDouble(txtdisper.Text.Trim()) > 0 && Convert.ToDouble(txtdisper.Text.Trim()) < 100)
                        {
                            AfterDiscountCalculation();
                        }
                    }
                    else
                    {
                        txtdisamt.Clear();
                        CalculateEMpty();
                    }
                }
                else
                {
                    txtdisamt.Clear();
                    CalculateEMpty();
                }

            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// Applies disper to each ticked row: discount = Qty × Rate × disper / 100, written to
        /// DiscountAmount along with DiscountPer and AfterDiscount. Example: qty 2, rate 150 at 10%
        /// gives 30 and 270.00. RecalateTotal then rebuilds taxes from AfterDiscount, txtdisamt
        /// receives the summed discount, and ItemDiscountTotals may overwrite the boxes when
        /// TableBillTax is active. Unticked rows keep their previous values.
        /// </summary>
        private void AfterDiscountCalculation()
        {
            totamt = 0;
            disAmt = 0;
            dispercentage = disper;
            tempDis = 0;
            tempDis = tempDis + Convert.ToDouble(txtamt.Text.Trim());
            // txtdisamt briefly shows the current grand total. It is overwritten with the summed
            // discount once RecalateTotal returns.
            txtdisamt.Text = tempDis.ToString("0.00");
            for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
            {
                if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                {
                    if (txtdisper.Text.Trim() != "")
                    {
                        disAmt = disAmt + (Convert.ToInt32(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value) * (disper) / 100);
                    }
                    double dis = (Convert.ToInt32(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value) * (disper) / 100);
                    this.dgvPurchase.Rows[i].Cells["DiscountAmount"].Value = dis.ToString();
                    this.dgvPurchase.Rows[i].Cells["DiscountPer"].Value = txtdisper.Text;
                    this.dgvPurchase.Rows[i].Cells["AfterDiscount"].Value = ((Convert.ToInt32(dgvPurchase.Rows[i].Cells["Qty"].Value) *
                        Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value)) - dis).ToString("0.00");
                }
            }
            RecalateTotal();
            txtdisamt.Text = disAmt.ToString();
            ItemDiscountTotals();
        }
        /// <summary>
        /// Recomputes totals from the ticked rows that have an AfterDiscount value. Each line's
        /// CGST, SGST and VAT equal that value times its percentage / 100 and are written back into
        /// the row. Example: AfterDiscount 270 at 2.5% + 2.5% gives 6.75 each, so txtTotalAMount is
        /// 270, GSTAMT 13.5 and txtamt 284.00, since 283.5 rounds away from zero. Errors are
        /// swallowed.
        /// </summary>
        public void RecalateTotal()
        {
            SERV.Text = "0";
            servgst.Text = "0";
            try
            {
                double total = 0;
                double billTotal = 0;
                double vat = 0;
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true
                        && dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString().Trim() != "")
                    {
                        subtotal = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString());
                        double cgstamt = Convert.ToDouble((dgvPurchase.Rows[i].Cells["AfterDiscount"].Value)) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTPer"].Value) / 100;
                        double sgstamt = Convert.ToDouble((dgvPurchase.Rows[i].Cells["AfterDiscount"].Value)) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTPer"].Value) / 100;
                        double vatamt = Convert.ToDouble((dgvPurchase.Rows[i].Cells["AfterDiscount"].Value)) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;

                        vat += vatamt;
                        billTotal = billTotal + cgstamt + sgstamt;
                        dgvPurchase.Rows[i].Cells["CGSTAmt"].Value = cgstamt;
                        dgvPurchase.Rows[i].Cells["SGSTAmt"].Value = sgstamt;
                        dgvPurchase.Rows[i].Cells["VATAMT"].Value = vatamt;
                        total += subtotal;
                    }
                }
                txtTotalAMount.Text = total.ToString();
                double netamt = total + billTotal + vat;
                if (txtRedemPoint.Text == "")
                {
                    double SERVICE = Math.Round(Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * (0) / 100).ToString()), 2);

                    double SERVICEGST = Math.Round(SERVICE * 5 / 100, 2);
                    SERV.Text = SERVICE.ToString();
                    servgst.Text = SERVICEGST.ToString();
                    txtamt.Text = Math.Round((netamt + SERVICE + SERVICEGST), MidpointRounding.AwayFromZero).ToString("0.00");
                }
                else
                {
                    // With redeemed points, points × NUMBER_OF_POINT is subtracted before
                    // rounding: 10 points at 1 turn 283.5 into 273.5, shown as 274.00.
                    DataTable dt = new DataTable();
                    dt = Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT", "ID = 1");
                    double TotalNetBill = netamt - (Convert.ToDouble(txtRedemPoint.Text) * Convert.ToDouble(dt.Rows[0][0]));

                    double SERVICE = Math.Round(Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * (0) / 100).ToString()), 2);

                    double SERVICEGST = Math.Round(SERVICE * 5 / 100, 2);
                    SERV.Text = SERVICE.ToString();
                    servgst.Text = SERVICEGST.ToString();
                    txtamt.Text = Math.Round((TotalNetBill + SERVICE + SERVICEGST), MidpointRounding.AwayFromZero).ToString("0.00");
                }

                GSTAMT.Text = billTotal.ToString();
                VATAMOUNT.Text = (Math.Round((vat), MidpointRounding.AwayFromZero)).ToString("0.00");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same computation over dataGridView2 (the pax lines), without the tick check and without
        /// writing taxes back into the rows. The loop stops one short of the row count, so the last
        /// grid row is not summed.
        /// </summary>
        public void RecalateTotalitemwise()
        {
            SERV.Text = "0";
            servgst.Text = "0";
            subtotal = 0;
            try
            {
                double total = 0;
                double billTotal = 0;
                double vat = 0;
                for (int i = 0; i < dataGridView2.Rows.Count - 1; i++)
                {
                    if (dataGridView2.Rows[i].Cells["AfterDiscount"].Value.ToString().Trim() != "")
                    {
                        subtotal = Convert.ToDouble(dataGridView2.Rows[i].Cells["AfterDiscount"].Value.ToString());
                        double cgstamt = Convert.ToDouble(dataGridView2.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dataGridView2.Rows[i].Cells["CGSTPer"].Value) / 100;
                        double sgstamt = Convert.ToDouble(dataGridView2.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dataGridView2.Rows[i].Cells["SGSTPer"].Value) / 100;
                        double vatamt = Convert.ToDouble(dataGridView2.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dataGridView2.Rows[i].Cells["VATPER"].Value) / 100;
                        billTotal = billTotal + cgstamt + sgstamt;
                        vat += vatamt;
                        total += subtotal;
                    }
                }
                txtTotalAMount.Text = total.ToString();
                double netamt = total + billTotal + vat;
                if (txtRedemPoint.Text == "")
                {
                    double SERVICE = Math.Round(Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * (0) / 100).ToString()), 2);

                    double SERVICEGST = Math.Round(SERVICE * 5 / 100, 2);
                    SERV.Text = SERVICE.ToString();
                    servgst.Text = SERVICEGST.ToString();
                    txtamt.Text = Math.Round((netamt + SERVICE + SERVICEGST), MidpointRounding.AwayFromZero).ToString("0.00");
                }
                else
                {
                    double pointValue = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT", "ID = 1").Rows[0][0]);
                    double TotalNetBill = netamt - (Convert.ToDouble(txtRedemPoint.Text) * pointValue);

                    double SERVICE = Math.Round(Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * (0) / 100).ToString()), 2);

                    double SERVICEGST = Math.Round(SERVICE * 5 / 100, 2);
                    SERV.Text = SERVICE.ToString();
                    servgst.Text = SERVICEGST.ToString();
                    txtamt.Text = Math.Round((TotalNetBill + SERVICE + SERVICEGST), MidpointRounding.AwayFromZero).ToString("0.00");
                }

                GSTAMT.Text = billTotal.ToString();
                VATAMOUNT.Text = (Math.Round((vat), MidpointRounding.AwayFromZero)).ToString("0.00");
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Recomputes totals for ticked rows with no discount. Taxes come from the Amount column
        /// times each percentage and are written back into the row, and AfterDiscount, DiscountPer
        /// and DiscountAmount are reset to "0". The pre-tax total is Qty × Rate with Rate converted
        /// to a 16-bit integer, so a fractional rate counts as a whole number. Example: 2 × 150
        /// with Amount 300 at 2.5% + 2.5% gives GSTAMT 15.00 and txtamt 315.00. ItemDiscountTotals
        /// runs afterwards in every case.
        /// </summary>
        public void CalculateEMpty()
        {
            SERV.Text = "0";
            servgst.Text = "0";
            try
            {
                double total = 0;
                double billTotal = 0;
                double vat = 0;

                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                    {
                        int totalamt = Convert.ToInt32(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToInt16(dgvPurchase.Rows[i].Cells["Rate"].Value);
                        double cgstamt = Convert.ToDouble((dgvPurchase.Rows[i].Cells["Amount"].Value)) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTPer"].Value) / 100;
                        double sgstamt = Convert.ToDouble((dgvPurchase.Rows[i].Cells["Amount"].Value)) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTPer"].Value) / 100;
                        double vatamt = Convert.ToDouble((dgvPurchase.Rows[i].Cells["Amount"].Value)) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;
                        billTotal = billTotal + cgstamt + sgstamt;
                        vat += vatamt;
                        dgvPurchase.Rows[i].Cells["CGSTAmt"].Value = cgstamt;
                        dgvPurchase.Rows[i].Cells["SGSTAmt"].Value = sgstamt;
                        dgvPurchase.Rows[i].Cells["VATAMT"].Value = vatamt;
                        string empty = "0";
                        dgvPurchase.Rows[i].Cells["AfterDiscount"].Value = empty;
                        dgvPurchase.Rows[i].Cells["DiscountPer"].Value = empty;
                        dgvPurchase.Rows[i].Cells["DiscountAmount"].Value = empty;
                        total = total + totalamt; // total bill before tax
                    }
                }

                GSTAMT.Text = (Math.Round(billTotal, MidpointRounding.AwayFromZero)).ToString("0.00");
                VATAMOUNT.Text = (Math.Round(vat, MidpointRounding.AwayFromZero)).ToString("0.00");

                txtTotalAMount.Text = total.ToString();

                if (txtRedemPoint.Text == "")
                {
                    double SERVICE = Math.Round(Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * (0) / 100).ToString()), 2);

                    double SERVICEGST = Math.Round(SERVICE * 5 / 100, 2);
                    // GSTAMT is read back after rounding, so the grand total includes the rounded
                    // GST rather than the raw sum.
                    double totalGST = Convert.ToDouble(GSTAMT.Text);
                    SERV.Text = SERVICE.ToString();
                    servgst.Text = SERVICEGST.ToString();

                    txtamt.Text = Math.Round((total + SERVICE + SERVICEGST + totalGST + vat), MidpointRounding.AwayFromZero).ToString("0.00");
                }
                else
                {
                    DataTable dt = new DataTable();
                    dt = Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT", "ID = 1");
                    double TotalNetBill = total + (billTotal + vat) - (Convert.ToDouble(txtRedemPoint.Text) * Convert.ToDouble(dt.Rows[0][0]));

                    double totalGST = Convert.ToDouble(GSTAMT.Text);
                    double SERVICE = Math.Round(Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * (0) / 100).ToString()), 2);

                    double SERVICEGST = Math.Round(SERVICE * 5 / 100, 2);
                    SERV.Text = SERVICE.ToString();
                    servgst.Text = SERVICEGST.ToString();

                    txtamt.Text = Math.Round((TotalNetBill + SERVICE + SERVICEGST + totalGST + vat), MidpointRounding.AwayFromZero).ToString("0.00");
                }
            }
            catch (Exception)
            {

            }
            ItemDiscountTotals();
        }

        private void txtdisper_KeyPress(object sender, KeyPressEventArgs e)
        {
            // also allow a period/full stop to signify decimal places
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
            {
                // Lets through digits, control keys and points only.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clicking column 0 of a takeaway order hands it to frmKot with the partner ID (cell 1,
        /// parsed as 16-bit), the order ID (cell 2) and the phone (cell 3). This screen is closed
        /// and disposed before the new one is shown modally.
        /// </summary>
        private void dataGridView1_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            int columnindex = e.ColumnIndex;
            if (e.ColumnIndex == 0)
            {
                short partnerid = Convert.ToInt16(dataGridView1.Rows[e.RowIndex].Cells[1].Value);
                int orderid = Convert.ToInt32(dataGridView1.Rows[e.RowIndex].Cells[2].Value);
                string phone = dataGridView1.Rows[e.RowIndex].Cells[3].Value.ToString();
                frmKot kot = new frmKot(partnerid, orderid, phone);
                this.Close();
                this.Dispose();
                kot.ShowDialog();
            }
        }

        private void cmbDelivaryType_SelectedIndexChanged(object sender, System.EventArgs e)
        {

        }

        private void tableLayoutPanel1_Paint(object sender, System.EventArgs e)
        {

        }

        private void label11_Click(object sender, System.EventArgs e)
        {

        }
        /// <summary>
        /// Keeps the two filter boxes exclusive. Unchecking does nothing, so both can end up
        /// unchecked, and then no filter applies.
        /// </summary>
        private void chkByName_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (chkByName.IsChecked.GetValueOrDefault())
                chkContactNo.IsChecked = false;
        }

        private void panel2_Paint(object sender, System.EventArgs e)
        {

        }

        /// <summary>
        /// Filters the bound order list in memory through DefaultView.RowFilter, using a contains
        /// match on Name or ContactNo depending on which box is checked. SqlText doubles quotes so
        /// the filter literal stays intact. An empty grid shows a message instead of filtering.
        /// </summary>
        private void txtFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (chkByName.IsChecked.GetValueOrDefault())
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    (dataGridView1.DataSource as DataTable).DefaultView.RowFilter = string.Format("Name LIKE '%{0}%'", SqlText(txtFilter.Text));
                }
                else
                {
                    MessageBox.Show("NO DATA AVAILABLE");
                    return;
                }
            }

            if (chkContactNo.IsChecked.GetValueOrDefault())
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    (dataGridView1.DataSource as DataTable).DefaultView.RowFilter = string.Format("ContactNo LIKE '%{0}%'", SqlText(txtFilter.Text));
                }
                else
                {
                    MessageBox.Show("NO DATA AVAILABLE");
                }
            }


        }

        private void chkContactNo_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (chkContactNo.IsChecked.GetValueOrDefault())
                chkByName.IsChecked = false;
        }

        private void btnHide_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            pnlCustomerdata.Visible = false;
            pnlTable.Visible = true;
        }
        /// <summary>
        /// Checking switches the saved-bill list to takeaway bills and sets tblGrid to 0. It
        /// unchecks chkTableWise, whose handler ignores the uncheck.
        /// </summary>
        private void chkTakeAway_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (chkTakeAway.IsChecked.GetValueOrDefault())
            {
                chkTableWise.IsChecked = false;
                FillTakeAwayGrid();
                tblGrid = 0;
            }
        }
        /// <summary>
        /// Saved takeaway bills (TakeAway 0, TranType 3) with customer name and mobile, newest
        /// first. Hidden columns 0 and 3 are the bill ID and total, and FIllTakeAwayData reads
        /// cells 0 and 1.
        /// </summary>
        public void FillTakeAwayGrid()
        {
            DataTable dtt = Util.SelectParticular("tblTranMaster as T,tblClient as CL",
                "T.ID,T.BillNo,T.BillDate,T.GRANDTOTAL AS TOTAL,CL.MainName as Name,CL.ContactMobile", "T.TakeAway=0 and T.TakeAwayCustomerid=CL.ID and t.TranType=3  order by T.ID desc");
            dgvKotdetails.DataSource = dtt;
            dgvKotdetails.Columns[0].Visible = false;
            dgvKotdetails.Columns[3].Visible = false;
        }
        private void chkTableWise_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checking switches the list to saved table bills and sets tblGrid to 1.
            if (chkTableWise.IsChecked.GetValueOrDefault())
            {
                chkTakeAway.IsChecked = false;

                fillsaledetails();
                tblGrid = 1;
            }
        }
        private void txtKOT_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }
        /// <summary>
        /// In contact mode only digits, control keys and points pass. Otherwise only letters,
        /// control keys and points pass, so a space cannot be typed into a name filter.
        /// </summary>
        private void txtFilter_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (chkContactNo.IsChecked.GetValueOrDefault())
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
                    e.Handled = true;
            }
            else
                if (!char.IsControl(e.KeyChar) && !char.IsLetter(e.KeyChar) && (e.KeyChar != '.'))
                e.Handled = true;
        }

        private void KeyBoard_Load(object sender, System.EventArgs e)
        {

        }
        /// <summary>
        /// Closes the points panel, returns its tabs to the first page and re-enables panel1.
        /// </summary>
        private void btnCloseCoupon_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            txtMobileNumber.Clear();
            tabControl1.SelectedIndex = 0;
            pnlRedemCoupon.Visible = false;
            panel1.Enabled = true;
        }
        /// <summary>
        /// Looks up a client by the typed mobile. When found, the first match fills the customer
        /// grid, mobileno, customername and txtPreviousPoints, and iCustomeMobileNo is set, which
        /// decides the branch FillTotalPoints takes. Tab 1 is then shown; when not found, tab 2 is
        /// shown for registering a new customer.
        /// </summary>
        private void btnSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DataTable dt3 = new DataTable();
            da = new OleDbDataAdapter("select ID,MainName,ContactMobile,RedemPoint as [value]  from tblClient  where [ContactMobile]='" + SqlText(txtMobileNumber.Text) + "'", this.Util.CON);
            da.Fill(dt3);
            if (dt3.Rows.Count > 0)
            {
                dgvCustomerDetails.Visible = (true);
                dgvCustomerDetails.DataSource = dt3;
                dgvCustomerDetails.Columns[0].Visible = false;
                iCustomeMobileNo = dgvCustomerDetails.Rows[0].Cells[2].Value.ToString();
                tabControl1.SelectedIndex = 1;
                mobileno.Text = dgvCustomerDetails.Rows[0].Cells[2].Value.ToString();
                customername.Text = dgvCustomerDetails.Rows[0].Cells[1].Value.ToString();
                txtPreviousPoints.Text = dgvCustomerDetails.Rows[0].Cells[3].Value.ToString();
                MessageBox.Show("CUSTOMER ALREADY EXISTS WITH THIS MOBILE NO");
            }
            else
            {
                tabControl1.SelectedIndex = 2;
            }


        }
        private void tableLayoutPanel2_Paint(object sender, System.EventArgs e)
        {
        }
        private void btnSaveCoupon_Click(object sender, System.EventArgs e)
        {
        }
        /// <summary>
        /// Collapses every tab header, so the points panel is driven only by SelectedIndex.
        /// </summary>
        public void hidetabPage()
        {
            foreach (TabItem tb in tabControl1.Items)
            {
                tb.Header = "";
                tb.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Opens the points panel with hidden tabs and the conversion rates. Only an empty txtamt
        /// blocks it.
        /// </summary>
        private void btnReddem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (txtamt.Text == "")
            {
                MessageBox.Show("PLEASE SELECT AN ORDER TO EARN POINTS");
            }
            else
            {
                pnlRedemCoupon.Visible = true;
                hidetabPage();
                fillconversion();
            }

        }

        /// <summary>
        /// textBox1 shows NUMBER_OF_POINT and textBox2 shows NUMBER_OF_RUPEE from row ID 1. A
        /// missing row throws, and the error is rethrown.
        /// </summary>
        public void fillconversion()
        {
            try
            {
                DataTable dt3 = new DataTable();
                dt3 = Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1");
                textBox1.Text = dt3.Rows[0][0].ToString();
                textBox2.Text = dt3.Rows[0][1].ToString();
            }
            catch (Exception)
            {

                throw;
            }

        }

        private void txtMobileNumber_KeyPress(object sender, KeyPressEventArgs e)
        {
            // also allow a period/full stop to signify decimal places
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Redeems points against the current bill. The amount must not exceed txtPreviousPoints;
        /// both are parsed through double into a 16-bit integer, so 12.7 becomes 13. The value is
        /// points × NUMBER_OF_POINT; it is subtracted from txtamt and stored in txtPointsAmount,
        /// while txtRedemPoint keeps the raw count for saving. Example: 20 points at 0.5 on a bill
        /// of 500 give 10.00 and 490.00. Any error is swallowed and leaves the panel open.
        /// </summary>
        private void btnSelect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                iCstCouponAvailID = Convert.ToInt16(dgvCustomerDetails.Rows[0].Cells[0].Value);

                if (txtAmountofPoints.Text == "")
                {
                    MessageBox.Show("PLEASE ENTER THE NUMBER OF POINTS TO REDEEM");
                    return;
                }
                Int16 numberOfPointsRedeem = Convert.ToInt16(Convert.ToDouble(txtAmountofPoints.Text));

                if (Convert.ToInt16(Convert.ToDouble(txtPreviousPoints.Text)) < numberOfPointsRedeem)
                {
                    MessageBox.Show("Please Enter a Valid Range of Points");
                    return;
                }
                else
                {
                    double PointtoRupees = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID=1").Rows[0][0]);
                    double onlyGrandTotal = Convert.ToDouble(Convert.ToDouble(numberOfPointsRedeem) * PointtoRupees);
                    // Later recalculations rebuild txtamt from the rows and subtract the value of
                    // this count themselves.
                    txtRedemPoint.Text = txtAmountofPoints.Text;//ONLY USED FOR INSERTETION PURPOSE
                    double GrandToatl = Convert.ToDouble(txtamt.Text) - onlyGrandTotal;

                    txtamt.Text = Math.Round(GrandToatl, MidpointRounding.AwayFromZero).ToString("0.00");
                    txtPointsAmount.Text = Math.Round(onlyGrandTotal, MidpointRounding.AwayFromZero).ToString("0.00");
                }

                pnlRedemCoupon.Visible = false;
                panel1.Enabled = true;
            }
            catch (Exception)
            {
            }

        }

        private void panel4_Paint(object sender, System.EventArgs e)
        {

        }

        private void tabPage1_Click(object sender, System.EventArgs e)
        {

        }

        private void panel1_Paint(object sender, System.EventArgs e)
        {

        }

        private void dgvCustomerDetails_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == 0)
            {
                tabControl1.SelectedIndex = 1;
            }
        }

        private void tabPage2_Click(object sender, System.EventArgs e)
        {

        }

        private void label30_Click(object sender, System.EventArgs e)
        {

        }


        /// <summary>
        /// Resets the points panel fields, hides the redeem button and re-enables panel1.
        /// txtRedemPoint and txtPointsAmount keep any redeemed values.
        /// </summary>
        public void exi_t()
        {
            pnlRedemCoupon.Visible = false;
            txtPreviousPoints.Clear();
            txtAmountofPoints.Clear();
            btnReddem.Visible = false;
            panel1.Enabled = true;
            txtMobileNumber.Clear();
        }

        private void button2_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            exi_t();
        }

        private void textBox2_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Closes the points panel, clears the new-customer fields and hides the redeem button.
        /// </summary>
        private void button2_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            pnlRedemCoupon.Visible = false;
            txtCustomerName.Clear();
            txtMobileNumber.Clear();
            btnReddem.Visible = false;
        }

        /// <summary>
        /// Registers a new client with the name and mobile from the panel, makes that mobile the
        /// points customer, and closes the panel through exi_t.
        /// </summary>
        private void btnSaveCst_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var sqql3 = "insert into tblclient(MainName,ContactMobile) values('" + SqlText(txtCustomerName.Text) + "','" + SqlText(txtMobileNumber.Text) + "')";

            Util.MultipleTransactions(sqql3);
            iCustomeMobileNo = this.txtMobileNumber.Text;

            MessageBox.Show("NEW CUSTOMER HAS BEEN ADDED");
            pnlRedemCoupon.Visible = false;
            txtMobileNumber.Clear();
            txtCustomerName.Clear();
            exi_t();
        }

        private void dgvtaxDetails_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {

        }

        private void label22_Click(object sender, System.EventArgs e)
        {

        }

        private void chqueno_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        private void chqueno_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Filtering is delegated to Util.NumericOnly, as it is for mobileno and textBox3.
            Util.NumericOnly(e);
        }
        private void mobileno_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
        }

        /// <summary>
        /// Payment becomes 2. The card and cheque boxes are hidden, and the counters treat this
        /// like any non-cash mode (type 3).
        /// </summary>
        private void CREDITB_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CREDITBOX.Visible = false;
            CHEQUEBOX.Visible = false;
            Payment = 2;
            btnSave.Enabled = true;
        }

        /// <summary>
        /// Payment becomes 3. The cheque box shows bankname and chqueno, which are saved into bank
        /// and cheque_no.
        /// </summary>
        private void CHQE_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CREDITBOX.Visible = false;
            CHEQUEBOX.Visible = true;
            Payment = 3;
            btnSave.Enabled = true;
        }

        /// <summary>
        /// Payment becomes 4, and focus moves straight to Save.
        /// </summary>
        private void btnUpi_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CREDITBOX.Visible = false;
            CHEQUEBOX.Visible = false;
            Payment = 4;
            btnSave.Enabled = true;
            btnSave.Focus();
        }

        private void button3_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DATAFILLEQUAL(); //BUTTON CLICK
        }
        /// <summary>
        /// Prints a whole-bill receipt for the current total. With a positive txtamt and no bill
        /// number yet, it empties tblTranMasterp and tblTranDetailp and validates. It then writes
        /// the ticked lines there in a fresh transaction, commits, prints through Printdis and
        /// opens a fresh screen. A bill that already has a number is only reprinted. A zero total
        /// asks the user to press button6 first.
        /// </summary>
        void DATAFILLEQUAL()
        {
            if (RedesignHooks.BlockVatOrder(this, dgvPurchase))
            {
                return;
            }
            if (this.textBox3.Text == "")
            {
                this.textBox3.Text = "0";
            }
            try
            {
                if (Convert.ToDouble(txtamt.Text) > 0)
                {
                    if (this.txtKOT.Text == "")
                    {
                        if (Util.CON.State == System.Data.ConnectionState.Closed)
                        {
                            Util.CON.Open();
                        }
                        //Delete from temp billing Tables on Loading tHE Billing
                        Cmd = new OleDbCommand("delete from tblTranMasterp where 1=1", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        Cmd = new OleDbCommand("delete from tblTranDetailp where 1=1", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        // Computes the next temporary ID, which is 1 when the temporary master
                        // table is empty.
                        if (btnSave.Text.Trim() == "&Save")
                        {
                            da = new OleDbDataAdapter("select max(ID) from tblTranMasterp", Util.CON);
                            DataTable dt = new DataTable();
                            da.Fill(dt);
                            if (dt.Rows[0][0].ToString() == "")
                            {
                                tranidp = 1;
                            }
                            else
                            {
                                tranidp = (Convert.ToInt32(dt.Rows[0][0].ToString()) + 1);

                            }
                        }

                        string txterror = ""; txterror = ValidateFields();

                        if (txterror == "")
                        {
                            if (Util.CON.State == System.Data.ConnectionState.Closed)
                            {
                                Util.CON.Open();

                            }
                            // A new transaction is opened here, and the temporary inserts below
                            // attach to it.
                            this.tran = Util.CON.BeginTransaction();
                            {
                                if (this.lblCustomerName.Text == "")
                                {
                                    insertTranmasterP();

                                    if (btnSave.Text == "&Update")
                                    {
                                        DeleteKOTp();

                                    }
                                    InsertDetailsp();
                                    this.tran.Commit();
                                    Util.CON.Close();
                                    Printdis(); //Just for Printing Quick Printing
                                    R_efresh();
                                }
                            }

                        }
                        else
                        {
                            MessageBox.Show(txterror);
                        }
                    }
                    else
                    {
                        Printdis(); //Just for Printing Quick Printing
                    }

                }
                else
                {
                    MessageBox.Show("First click the OK button");
                    button6.Focus();
                }
                return;
            }
            catch (Exception ex)
            {
                if (tran != null)
                    tran.Rollback();
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                Util.CON.Close();
            }
        }


        /// <summary>
        /// Item-wise counterpart of DATAFILLEQUAL. It makes the same temporary-table writes, but
        /// without ValidateFields (txterror stays empty) and without the positive-total check. It
        /// prints one receipt per pax through PrintITEMWISE.
        /// </summary>
        void DATAFILLDATAITEM()
        {
            if (RedesignHooks.BlockVatOrder(this, dgvPurchase))
            {
                return;
            }
            if (this.textBox3.Text == "")
            {
                this.textBox3.Text = "0";
            }

            try
            {

                if (this.txtKOT.Text == "")
                {
                    if (Util.CON.State == System.Data.ConnectionState.Closed)
                    {
                        Util.CON.Open();
                    }


                    //Delete from temp billing Tables on Loading tHE Billing
                    Cmd = new OleDbCommand("delete from tblTranMasterp where 1=1", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd = new OleDbCommand("delete from tblTranDetailp where 1=1", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    if (btnSave.Text.Trim() == "&Save")
                    {
                        da = new OleDbDataAdapter("select max(ID) from tblTranMasterp", Util.CON);
                        DataTable dt = new DataTable();
                        da.Fill(dt);
                        if (dt.Rows[0][0].ToString() == "")
                        {
                            tranidp = 1;
                        }
                        else
                        {
                            tranidp = (Convert.ToInt32(dt.Rows[0][0].ToString()) + 1);

                        }
                    }

                    string txterror = "";

                    if (txterror == "")
                    {
                        if (Util.CON.State == System.Data.ConnectionState.Closed)
                        {
                            Util.CON.Open();

                        }
                        this.tran = Util.CON.BeginTransaction();
                        {
                            if (this.lblCustomerName.Text == "")
                            {
                                insertTranmasterP();

                                if (btnSave.Text == "&Update")
                                {
                                    DeleteKOTp();

                                }
                                InsertDetailsp();
                                this.tran.Commit();
                                Util.CON.Close();

                                PrintITEMWISE();

                                R_efresh();
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(txterror);
                    }
                }
                else
                {
                    PrintITEMWISE();
                }
                return;
            }
            catch (Exception ex)
            {
                if (tran != null)
                    tran.Rollback();
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                Util.CON.Close();
            }
        }
        /// <summary>
        /// Writes the temporary master row with the same fields as insertTranmaster except serv,
        /// under tranid and only in Save mode. The date uses a two-digit month.
        /// </summary>
        private void insertTranmasterP()
        {
            double dispercentage = 0, disampt = 0, pointsamt = 0;

            int pointsapplied = 0;
            if (txtRedemPoint.Text != "")
            {
                pointsapplied = Convert.ToInt32(txtRedemPoint.Text);
            }
            if (btnSave.Text.Trim() == "&Save")
            {


                // The percentage is parsed as an int even though it is stored in a double, so 12.5
                // throws here as well.
                if (txtdisper.Text == "")
                    dispercentage = 0;
                else
                    dispercentage = Convert.ToInt32(txtdisper.Text);

                if (txtdisamt.Text == "")
                    disampt = 0;
                else
                    disampt = Convert.ToDouble(txtdisamt.Text);

                if (txtPointsAmount.Text == "")
                    pointsamt = 0;
                else
                    pointsamt = Convert.ToDouble(txtPointsAmount.Text);


                string bill = DateTime.Now.ToString("MM/dd/yyyy");

                Cmd = new OleDbCommand("Insert into tblTranMasterp(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount,[PointsApplied],disper,disamt,pointamt,[bank],[cheque_no],[customer_name],[customer_no]) " +
                    "VALUES (" + tranid.ToString() + ",'" + txtKOT.Text.Trim() + "', '" + bill + "', " + TblID.ToString() + ",1," + Convert.ToInt32(cmbwaiter.SelectedValue).ToString() + "," + Convert.ToDouble(txtTotalAMount.Text.Trim()).ToString() + "," + Convert.ToDouble(txtamt.Text.Trim()).ToString() + ",3," + ClsUtility.LoginAutoID.ToString() + ",'" + Payment.ToString() + "','" + SqlText(txtCardNo.Text.Trim()) + "','" + SqlText(txtCardAmount.Text.Trim()) + "'," + pointsapplied.ToString() + "," + dispercentage.ToString() + "," + disampt.ToString() + "," + pointsamt.ToString() + ",'" + SqlText(bankname.Text.ToString()) + "','" + SqlText(chqueno.Text.ToString()) + "','" + SqlText(customername.Text.ToString()) + "','" + SqlText(mobileno.Text.ToString()) + "')", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
            }
        }
        /// <summary>
        /// Copies ticked rows into tblTranDetailp using the same cell positions as InsertDetails.
        /// IGST is fixed at 0, and source lines are not flagged as billed.
        /// </summary>
        private void InsertDetailsp()
        {
            for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
            {
                if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                {
                    Cmd = new OleDbCommand("insert into tblTranDetailp (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid.ToString() + "," + Convert.ToInt32(this.dgvPurchase.Rows[i].Cells[4].Value.ToString()).ToString() + "," + Convert.ToInt32(this.dgvPurchase.Rows[i].Cells[6].Value.ToString()).ToString() + "," + Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[7].Value.ToString()).ToString() + "," + Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[8].Value.ToString()).ToString() + "," + Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[9].Value.ToString()).ToString() + ",'" + this.dgvPurchase.Rows[i].Cells[10].Value.ToString() + "','" + this.dgvPurchase.Rows[i].Cells[2].Value.ToString() + "'," + this.dgvPurchase.Rows[i].Cells[1].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[11].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[12].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[13].Value.ToString() + "," + this.dgvPurchase.Rows[i].Cells[14].Value.ToString() + ",0,0)", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sends a points message only when both mobileno and txtPointsAmount are filled. The text
        /// is built from the customer name, points amount and bill total, and the URL from
        /// Util.SMSAPI is opened and immediately closed through WebClient. Any failure is
        /// swallowed.
        /// </summary>
        void sendSMS()
        {
            try
            {
                string msg = "";
                string mobileno = "";
                mobileno = this.mobileno.Text;

                if (mobileno != "" && this.txtPointsAmount.Text.Trim()!="")
                {
                    msg = "Dear " + this.customername.Text + ",";
                    msg = msg + "You have earned 1% of your bill, i.e. Rs " + this.txtPointsAmount.Text + ", on your bill of Rs " + this.txtamt.Text + ". " +
                        "Thank you for dining with us. Team Sample Grill, Unit 1, Example Plaza, Sample City";

                    var webClient = new System.Net.WebClient();
                    webClient.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR1.0.3705;)");
                    webClient.OpenRead(Util.SMSAPI(msg, mobileno)).Close();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Prints the receipt for the ticked lines. It rebuilds grouptax and fills header fields
        /// from the first tblCompanyInfo row and the table name. It then builds bill lines (name,
        /// qty, rate, Qty × Rate), a summary of net amount, discount, service charge and totals,
        /// and GST/VAT lines grouped by the CGST percent stored as hsncode. Lines with the same
        /// description are merged before printing.
        /// </summary>
        private void Printdis() // On Function call for Payment Button
        {
            grouptotal();
            TORRAVIO.Reporting.CryTable report = new TORRAVIO.Reporting.CryTable();
            // Header fields are read by position from this column list: 1 company name, 4 phone, 5
            // address, 9 and 10 guideline lines, 11 the Website column used as the tax number.
            DataTable dtt = Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName,FaxNo,gline1,gline2,Website as TinNo,Pincode", "1=1");
            string company = dtt.Rows[0].ItemArray[1].ToString();
            string Address = dtt.Rows[0].ItemArray[5].ToString();

            string Number = dtt.Rows[0].ItemArray[4].ToString();

            string txtGuidLine1 = dtt.Rows[0].ItemArray[9].ToString();
            string txtGuidline2 = dtt.Rows[0].ItemArray[10].ToString();
            string GSTNo = dtt.Rows[0].ItemArray[11].ToString();
            double cgst = 0.0;
            double sgst = 0.0;

            double NETAMOUNT = 0;

            report.ReportDefinition.ReportObjects["txtBillNo"].Text = txtKOT.Text.Trim();
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtwaiterName"]).Text = cmbwaiter.Text.Trim();
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtCompanyName"]).Text = company;
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtAddress"]).Text = Address;
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtNumber"]).Text = Number;

            TORRAVIO.Reporting.TextObject ttxtGuidLine1 = (TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtGuidLine1"];
            TORRAVIO.Reporting.TextObject ttxtGuidLine2 = (TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtGuidLine2"];
            TORRAVIO.Reporting.TextObject tGSTINNO = (TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["GSTINNO"];

            ttxtGuidLine1.Text = txtGuidLine1;
            ttxtGuidLine2.Text = txtGuidline2;
            tGSTINNO.Text = GSTNo;

            // Reads the first row for TblID, so the chosen table must exist in tblTableName.
            DataTable dtTable = Util.SelectParticular("tblTableName", "*", "ID=" + TblID.ToString());
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txttablename"]).Text = dtTable.Rows[0]["TableName"].ToString();
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtReedem"]).Text = txtRedemPoint.Text; //Added for Redem display on print
            // Blanks the Text5 caption when no points were redeemed; Text6 is handled the same way
            // for the points amount.
            if (txtRedemPoint.Text == "")
            {
                report.ReportDefinition.ReportObjects["Text5"].Text = "";
            }


            TORRAVIO.Reporting.TextObject amountobj = (TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtAmountPoints"];
            if (txtPointsAmount.Text == "")
            {
                report.ReportDefinition.ReportObjects["Text6"].Text = "";
            }
            amountobj.Text = txtPointsAmount.Text;

            DataTable billdescription = new DataTable();

            billdescription.Columns.Add("Description");
            billdescription.Columns.Add("Qty", typeof(int));
            billdescription.Columns.Add("Rate", typeof(double));
            billdescription.Columns.Add("Amount", typeof(double));

            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                {
                    billdescription.Rows.Add();

                    billdescription.Rows[billdescription.Rows.Count - 1]["Description"] = dgvPurchase.Rows[i].Cells["ItemName"].Value.ToString();
                    billdescription.Rows[billdescription.Rows.Count - 1]["Qty"] = dgvPurchase.Rows[i].Cells["Qty"].Value.ToString();
                    billdescription.Rows[billdescription.Rows.Count - 1]["Rate"] = dgvPurchase.Rows[i].Cells["Rate"].Value.ToString();
                    billdescription.Rows[billdescription.Rows.Count - 1]["Amount"] = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Qty"].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value.ToString());


                    cgst += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                    sgst += Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                    NETAMOUNT = NETAMOUNT + Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Qty"].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value.ToString());
                }
            }

            DataTable taxdt = new DataTable();
            taxdt.Columns.Add("GrandTotal");
            taxdt.Columns.Add("TaxName");
            taxdt.Columns.Add("TaxAmount", typeof(double));
            double totalvat = 0;
            double tax = 0;
            double totalcgst = 0;
            double TAmount = 0;
            double CAmount = 0;
            int vatCheck = 0;

            // The discount block prints when a bill percentage is set or TableBillTax is active.
            // Example: net 1000 with a discount of 100 prints 1000.00, 100, 900.00, the service
            // charge, and 900 plus service as TOTAL AMOUNT.
            if (System.Convert.ToDouble(txtdisper.Text) > 0 || TableBillTax.Active(dgvPurchase))
            {
                taxdt.Rows.Add();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = NETAMOUNT.ToString("0.00");

                taxdt.Rows.Add();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = DiscountLabel();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = txtdisamt.Text;

                double DIS = Convert.ToDouble(txtdisamt.Text);
                taxdt.Rows.Add();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "AMOUNT AFTER DISCOUNT";
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = (NETAMOUNT - DIS).ToString("0.00");

                taxdt.Rows.Add();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();

                taxdt.Rows.Add();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = ((NETAMOUNT - DIS) + Convert.ToDouble(SERV.Text.ToString()));
            }
            else
            {
                taxdt.Rows.Add();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = NETAMOUNT.ToString("0.00");

                taxdt.Rows.Add();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();

                taxdt.Rows.Add();
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = (NETAMOUNT + Convert.ToDouble(SERV.Text.ToString()));
            }

            //TAX 
            if (grouptax.Rows.Count > 0)
            {

                // Distinct CGST percentages among the ticked lines; each one yields its own tax
                // lines.
                DataView view = new DataView(grouptax);
                DataTable distinctValues = view.ToTable(true, "hsncode"); // 'true' for distinct

                // For each distinct percentage, Totalamt sums gsamt over its rows. Rows of 200 and
                // 100 at 2.5 give 300, so the SGST and CGST lines each show 7.5 on 300, plus half
                // of servgst with SERV added to the base for the 2.5 rate.
                for (int i = 0; i < distinctValues.Rows.Count; i++)
                {
                    totalvat = 0;
                    double Totalamt = 0;

                    DataView dv = new DataView(grouptax);
                    dv.RowFilter = ("hsncode = '" + distinctValues.Rows[i][0].ToString() + "'");
                    DataTable dt3 = dv.ToTable();
                    for (int tag = 0; tag < dt3.Rows.Count; tag++)
                    {
                        Totalamt = Totalamt + (totalvat + Convert.ToDouble(dt3.Rows[tag]["gsamt"].ToString()));
                    }

                    double vatpercentageCheck = 0;
                    // A 0% group prints a VAT line instead. It uses the first positive VATPER
                    // found in the grid, or the last row's value when none is positive.
                    if (this.dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString() != "" && distinctValues.Rows[i][0].ToString() == "0")
                    {
                        for (int j = 0; j < this.dgvPurchase.Rows.Count; j++)
                        {
                            // this becouse some of time system make two entry some in with gst and some with vat but vat amount 0
                            vatpercentageCheck = Convert.ToDouble(this.dgvPurchase.Rows[j].Cells["VATPER"].Value.ToString());
                            if (vatpercentageCheck > 0)
                            {
                                break;
                            }
                        }
                        tax = Math.Round(Totalamt * vatpercentageCheck / 100, 2);
                        TAmount = Totalamt;
                        taxdt.Rows.Add();
                        taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "VAT @ " + vatpercentageCheck.ToString() + "% on " + TAmount.ToString();
                        taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = tax;

                    }
                    if (distinctValues.Rows[i][0].ToString() != "0")
                    {
                        tax = Math.Round(Totalamt * Convert.ToDouble(distinctValues.Rows[i][0].ToString()) / 100, 2);
                        // The 2.5 rate is matched by text, so the formatted percentage must read
                        // exactly "2.5". That group also carries half the service GST and sets
                        // vatCheck, which suppresses the separate service GST lines after the
                        // loop.
                        if (distinctValues.Rows[i][0].ToString() == "2.5")
                        {
                            tax = (Convert.ToDouble(servgst.Text) / 2 + tax);
                            TAmount = Convert.ToDouble(SERV.Text) + Totalamt;
                            totalcgst = tax;
                            vatCheck = 1;
                        }
                        else
                        {
                            totalcgst += tax;
                            TAmount = Totalamt;
                        }

                        taxdt.Rows.Add();
                        taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "SGST @ " + distinctValues.Rows[i][0].ToString() + "% on " + TAmount.ToString();
                        taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = tax;
                    }
                    if (distinctValues.Rows[i][0].ToString() != "0")
                    {
                        tax = Math.Round(Totalamt * Convert.ToDouble(distinctValues.Rows[i][0].ToString()) / 100, 2);
                        if (distinctValues.Rows[i][0].ToString() == "2.5")
                        {
                            tax = (Convert.ToDouble(servgst.Text) / 2 + tax);
                            CAmount = Convert.ToDouble(SERV.Text) + Totalamt;
                        }
                        else
                        {
                            CAmount = Totalamt;
                        }
                        taxdt.Rows.Add();
                        taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "CGST @ " + distinctValues.Rows[i][0].ToString() + "% on " + CAmount.ToString();
                        taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = tax;
                    }

                }

                // When no 2.5 group exists, half of servgst is printed as SGST and half as CGST on
                // SERV.
                if (vatCheck == 0)
                {
                    taxdt.Rows.Add();
                    taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "SGST @ 2.5% on " + Convert.ToDouble(SERV.Text).ToString();
                    taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = Convert.ToDouble(servgst.Text) / 2;

                    taxdt.Rows.Add();
                    taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "CGST @ 2.5% on " + Convert.ToDouble(SERV.Text).ToString();
                    taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = Convert.ToDouble(servgst.Text) / 2;
                }
            }

            // Merges lines with equal descriptions: Tea at qty 1, amount 20 and Tea at qty 2,
            // amount 40 become one line of qty 3, amount 60. Values are re-parsed with int.Parse,
            // so amounts must read as whole numbers.
            DataTable dtreport = billdescription.Clone();
            for (int i = 0; i < billdescription.Rows.Count; i++)//dt has information
            {
                bool recordfound = false;
                for (int j = 0; j < dtreport.Rows.Count; j++)//dtreport is empty
                {
                    if (billdescription.Rows[i][0].ToString() == dtreport.Rows[j][0].ToString())
                    {
                        dtreport.Rows[j][3] = int.Parse(dtreport.Rows[j][3].ToString()) + int.Parse(billdescription.Rows[i][3].ToString());
                        dtreport.Rows[j][1] = int.Parse(dtreport.Rows[j][1].ToString()) + int.Parse(billdescription.Rows[i][1].ToString());
                        recordfound = true;
                        break;
                    }
                }

                if (!recordfound)
                {
                    dtreport.ImportRow(billdescription.Rows[i]);
                }
            }

            taxdt.Rows.Add();
            taxdt.Rows[taxdt.Rows.Count - 1]["TaxName"] = "<B>GRAND TOTAL</B>";
            // GRAND TOTAL is txtamt rounded with Math.Round's default to-even rule: 100.5 prints
            // 100.00 and 101.5 prints 102.00.
            taxdt.Rows[taxdt.Rows.Count - 1]["TaxAmount"] = Math.Round(Convert.ToDouble(txtamt.Text.Trim())).ToString("0.00");

            report.SetDataSource(dtreport);
            // The lines go to the main report and the summary table to the CrySub.rpt subreport.
            // One uncollated copy of pages 0 to 10 is sent to the printer.
            report.OpenSubreport("CrySub.rpt").SetDataSource(taxdt);
            report.PrintToPrinter(1, false, 0, 10);
        }


        /// <summary>
        /// Prints one receipt per pax in dt1. It counts the distinct pax values and prints pax
        /// numbers 1 to that count in turn, so pax numbers must run from 1 without gaps. For each
        /// pax, the rows are filtered out of dt1 and grouptax is rebuilt from them. The header,
        /// lines, discount summary and grouped GST/VAT lines then follow the same pattern as
        /// Printdis, using that pax's rows alone and its own grand total.
        /// </summary>
        private void PrintITEMWISE()
        {
            TORRAVIO.Reporting.CryTable report = new TORRAVIO.Reporting.CryTable();
            DataTable dtt = Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName,FaxNo,gline1,gline2,Website as TinNo,Pincode", "1=1");
            string company = dtt.Rows[0].ItemArray[1].ToString();
            string Address = dtt.Rows[0].ItemArray[5].ToString();

            string Number = dtt.Rows[0].ItemArray[4].ToString();

            string txtGuidLine1 = dtt.Rows[0].ItemArray[9].ToString();
            string txtGuidline2 = dtt.Rows[0].ItemArray[10].ToString();
            string GSTNo = dtt.Rows[0].ItemArray[11].ToString();
            double cgst = 0.0;
            double sgst = 0.0;
            double payper = 0;
            double NETAMOUNT = 0;

            double ServiceCharge = 0;
            report.ReportDefinition.ReportObjects["txtBillNo"].Text = txtKOT.Text.Trim();
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtwaiterName"]).Text = cmbwaiter.Text.Trim();
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtCompanyName"]).Text = company;
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtAddress"]).Text = Address;
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtNumber"]).Text = Number;

            TORRAVIO.Reporting.TextObject ttxtGuidLine1 = (TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtGuidLine1"];
            TORRAVIO.Reporting.TextObject ttxtGuidLine2 = (TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtGuidLine2"];
            TORRAVIO.Reporting.TextObject tGSTINNO = (TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["GSTINNO"];

            ttxtGuidLine1.Text = txtGuidLine1;
            ttxtGuidLine2.Text = txtGuidline2;
            tGSTINNO.Text = GSTNo;

            DataTable dtTable = Util.SelectParticular("tblTableName", "*", "ID=" + TblID.ToString());
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txttablename"]).Text = dtTable.Rows[0]["TableName"].ToString();
            ((TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtReedem"]).Text = txtRedemPoint.Text; //Added for Redem display on print
            if (txtRedemPoint.Text == "")
            {
                report.ReportDefinition.ReportObjects["Text5"].Text = "";
            }


            TORRAVIO.Reporting.TextObject amountobj = (TORRAVIO.Reporting.TextObject)report.ReportDefinition.ReportObjects["txtAmountPoints"];
            if (txtPointsAmount.Text == "")
            {
                report.ReportDefinition.ReportObjects["Text6"].Text = "";
            }
            double totalvat1 = 0;
            double totalamt = 0;
            double ItDisamt = 0;
            double ServiceTaxt = 0;
            double ServiceGst = 0;
            amountobj.Text = txtPointsAmount.Text;
            DataTable billdescription = new DataTable();
            DataTable taxdt1 = new DataTable();
            DataTable dtreport = new DataTable();
            DataTable taxdt = new DataTable();
            DataView view = new DataView(dt1);
            taxdt = view.ToTable(true, "pax");
            for (int t = 0; t < taxdt.Rows.Count; t++)
            {
                payper = 0;
                ItDisamt = 0;
                totalvat1 = 0;
                ServiceCharge = 0;
                ServiceTaxt = 0;
                ServiceGst = 0;
                NETAMOUNT = 0;
                taxdt1 = new DataTable();
                dtreport = new DataTable();
                billdescription = new DataTable();
                billdescription.Columns.Add("Description");
                billdescription.Columns.Add("Qty", typeof(int));
                billdescription.Columns.Add("Rate", typeof(double));
                billdescription.Columns.Add("Amount", typeof(double));
                int paxid = t + 1;
                // Selects the rows whose pax column equals the current pax number.
                DataView dv = new DataView(dt1, "pax=" + paxid.ToString(), "pax", DataViewRowState.CurrentRows);
                DataTable dt = dv.ToTable();
                grouptotalitemwise(dt);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    billdescription.Rows.Add();
                    billdescription.Rows[billdescription.Rows.Count - 1]["Description"] = dt.Rows[i][5].ToString();
                    billdescription.Rows[billdescription.Rows.Count - 1]["Qty"] = dt.Rows[i][6].ToString();
                    billdescription.Rows[billdescription.Rows.Count - 1]["Rate"] = dt.Rows[i][7].ToString();
                    billdescription.Rows[billdescription.Rows.Count - 1]["Amount"] = Convert.ToDouble(dt.Rows[i][6].ToString()) * Convert.ToDouble(dt.Rows[i][7].ToString());

                    cgst += Convert.ToDouble(dt.Rows[i]["CGSTAmt"].ToString());
                    sgst += Convert.ToDouble(dt.Rows[i]["SGSTAmt"].ToString());
                    // totalvat1 is the pax's gross Qty × Rate, which serves as the base for its
                    // service charge.
                    totalvat1 += Convert.ToDouble(dt.Rows[i]["Qty"].ToString()) * Convert.ToDouble(dt.Rows[i]["Rate"].ToString());

                    //IF STATEMENT FOR TAX NOT TO CALCULTE
                    if (Convert.ToDouble(dt.Rows[i]["CGSTAmt"].ToString()) > 0)
                    {
                        totalamt = totalamt + (Convert.ToDouble(dt.Rows[i][6].ToString()) * Convert.ToDouble(dt.Rows[i][7].ToString()));
                    }

                    NETAMOUNT = NETAMOUNT + Convert.ToDouble(dt.Rows[i][6].ToString()) * Convert.ToDouble(dt.Rows[i][7].ToString());
                    if (dt.Rows[i]["DiscountAmount"].ToString() != "")
                    {
                        ItDisamt = ItDisamt + Convert.ToDouble(dt.Rows[i]["DiscountAmount"].ToString());
                    }
                    if (dt.Rows[i]["DiscountPer"].ToString() != "")
                    {
                        // The discount line prints the percentage of the last row that has one.
                        payper = Convert.ToDouble(dt.Rows[i]["DiscountPer"].ToString());//Contain Discount Percenatge
                    }
                    ServiceTaxt += Convert.ToDouble(dt.Rows[i][15].ToString());
                }

                taxdt1.Columns.Add("GrandTotal");
                taxdt1.Columns.Add("TaxName");
                taxdt1.Columns.Add("TaxAmount", typeof(double));
                double totalvat = 0;
                double tax = 0;
                double TAmount = 0;
                double CAmount = 0;
                double grandtotalcgst = 0;
                double totalcgst = 0;
                double vatAmount = 0;
                bool ST = false;
                // The pax service charge uses gross minus discount times the inline rate, rounded
                // to 2 places; service GST is 5% of it.
                ServiceCharge = Math.Round(Convert.ToDouble(((totalvat1 - ItDisamt) * 0 / 100).ToString()), 2);
                ServiceGst = Math.Round(ServiceCharge * 5 / 100, 2);
                if (System.Convert.ToDouble(txtdisper.Text) > 0)
                {
                    taxdt1.Rows.Add();
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = NETAMOUNT.ToString("0.00");

                    taxdt1.Rows.Add();
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "DISCOUNT " + payper.ToString() + "% ";
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = ItDisamt;

                    taxdt1.Rows.Add();
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "AMOUNT AFTER DISCOUNT";
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = (NETAMOUNT - ItDisamt).ToString("0.00");

                    taxdt1.Rows.Add();
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = ServiceCharge.ToString();

                    taxdt1.Rows.Add();
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = NETAMOUNT - ItDisamt + ServiceCharge;
                }
                else
                {
                    taxdt1.Rows.Add();
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = NETAMOUNT.ToString("0.00");

                    taxdt1.Rows.Add();
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = ServiceCharge.ToString();

                    taxdt1.Rows.Add();
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = NETAMOUNT + ServiceCharge;
                }

                if (grouptax.Rows.Count > 0)
                {

                    DataView view1 = new DataView(grouptax);
                    DataTable distinctValues = view1.ToTable(true, "hsncode"); // 'true' for distinct
                    for (int i = 0; i < distinctValues.Rows.Count; i++)
                    {
                        totalvat = 0;
                        double Totalamt = 0;
                        double vatpercentageCheck = 0;

                        DataView dv1 = new DataView(grouptax);
                        dv1.RowFilter = ("hsncode = '" + distinctValues.Rows[i][0].ToString() + "'");
                        DataTable dt3 = dv1.ToTable();
                        for (int tag = 0; tag < dt3.Rows.Count; tag++)
                        {
                            Totalamt = Totalamt + (totalvat + Convert.ToDouble(dt3.Rows[tag]["gsamt"].ToString()));
                        }
                        // The 0% group's VAT uses the first positive VATPer among this pax's rows
                        // and is kept in vatAmount for the grand total.
                        if (dt.Rows[i]["VATPer"].ToString() != "" && distinctValues.Rows[i][0].ToString() == "0")
                        {
                            for (int j = 0; j < dt.Rows.Count; j++)//VAT Condition Changed
                            {
                                vatpercentageCheck = Convert.ToDouble(dt.Rows[j]["VATPer"].ToString());
                                if (vatpercentageCheck > 0)
                                {
                                    break;
                                }
                            }
                            tax = Math.Round(Totalamt * vatpercentageCheck / 100, 2);
                            TAmount = Totalamt;
                            vatAmount = tax;
                            taxdt1.Rows.Add();
                            taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "VAT @ " + vatpercentageCheck.ToString() + "% on " + TAmount.ToString();
                            taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = tax;

                        }
                        if (distinctValues.Rows[i][0].ToString() != "0")
                        {
                            tax = Math.Round(Totalamt * Convert.ToDouble(distinctValues.Rows[i][0].ToString()) / 100, 2);
                            // The 2.5 group adds half the service GST to its tax and records it in
                            // grandtotalcgst. Any other rate assigns its tax to totalcgst, so the
                            // last such group wins. Both are doubled in the grand total to cover
                            // SGST and CGST.
                            if (distinctValues.Rows[i][0].ToString() == "2.5")
                            {
                                ST = true;
                                grandtotalcgst = ServiceGst / 2 + tax;
                                tax = ServiceGst / 2 + tax;
                                TAmount = ServiceCharge + Totalamt;
                            }
                            else
                            {
                                totalcgst = tax;
                                TAmount = Totalamt;
                            }

                            taxdt1.Rows.Add();
                            taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "SGST @ " + distinctValues.Rows[i][0].ToString() + "% on " + TAmount.ToString();
                            taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = tax;
                        }
                        if (distinctValues.Rows[i][0].ToString() != "0")
                        {
                            tax = Math.Round(Totalamt * Convert.ToDouble(distinctValues.Rows[i][0].ToString()) / 100, 2);
                            if (distinctValues.Rows[i][0].ToString() == "2.5")
                            {
                                tax = ServiceGst / 2 + tax;
                                CAmount = ServiceCharge + Totalamt;
                            }
                            else
                            {
                                CAmount = Totalamt;
                            }
                            taxdt1.Rows.Add();
                            taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "CGST @ " + distinctValues.Rows[i][0].ToString() + "% on " + CAmount.ToString();
                            taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = tax;
                        }

                    }

                    // With no 2.5 group, the service GST is split into two halves, and
                    // grandtotalcgst takes one half so the grand total adds it twice.
                    if (ST == false)
                    {
                        taxdt1.Rows.Add();
                        taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "SGST @ 2.5% on " + ServiceCharge.ToString();
                        taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = ServiceGst / 2;

                        taxdt1.Rows.Add();
                        taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "CGST @ 2.5% on " + ServiceCharge.ToString();
                        taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = ServiceGst / 2;
                        grandtotalcgst = ServiceGst / 2;
                    }

                    // dtreport is built only when grouptax has rows; otherwise the empty table
                    // created at the top of this pax iteration is printed.
                    dtreport = billdescription.Clone();
                    for (int i = 0; i < billdescription.Rows.Count; i++)//dt has information
                    {
                        bool recordfound = false;
                        for (int j = 0; j < dtreport.Rows.Count; j++)//dtreport is empty
                        {
                            if (billdescription.Rows[i][0].ToString() == dtreport.Rows[j][0].ToString())
                            {
                                dtreport.Rows[j][3] = int.Parse(dtreport.Rows[j][3].ToString()) + int.Parse(billdescription.Rows[i][3].ToString());
                                dtreport.Rows[j][1] = int.Parse(dtreport.Rows[j][1].ToString()) + int.Parse(billdescription.Rows[i][1].ToString());
                                recordfound = true;
                                break;
                            }
                        }

                        if (!recordfound)
                        {
                            dtreport.ImportRow(billdescription.Rows[i]);
                        }
                    }
                }
                // Grand total for the pax is net - discount + VAT + service + twice grandtotalcgst
                // + twice totalcgst. Example: net 1000, discount 100, one 2.5 group on 900 (22.5
                // each side) and no service gives 945.00.
                double grand = NETAMOUNT - ItDisamt + vatAmount + ServiceCharge + grandtotalcgst * 2 + totalcgst * 2;
                taxdt1.Rows.Add();
                taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxName"] = "<B>GRAND TOTAL</B>";
                taxdt1.Rows[taxdt1.Rows.Count - 1]["TaxAmount"] = Math.Round(grand).ToString("0.00");
                report.SetDataSource(dtreport);
                report.OpenSubreport("CrySub.rpt").SetDataSource(taxdt1);
                report.PrintToPrinter(1, false, 0, 10);
            }
        }

        private void txtRedemPoint_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        private void textBox3_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
        }
        /// <summary>
        /// Whole-bill split mode. It clears totals, rebuilds dt1 and requires a table, then shows
        /// groupBox2. It totals every grid row through calculateTotal, hides the Check column so
        /// ticks cannot change, and enables the payment and print buttons.
        /// </summary>
        private void button5_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            dgvPurchase.Width = 953;
            dataGridView2.DataSource = null;
            this.txtamt.Text = "0";
            this.txtTotalAMount.Text = "0";
            this.txtdisamt.Text = "0";
            this.txtdisper.Text = "0";
            GSTAMT.Text = "0";
            SERV.Text = "0";
            filldata();
            servgst.Text = "0";
            if (TblID == 0)
            {
                MessageBox.Show("Please Select Table");
                return;
            }
            else
            {
                this.groupBox2.Visible = true;
                this.textBox3.Focus();
                calculateTotal();
                dgvPurchase.Columns[0].Visible = false;
                splitflg = 1;
                this.btnCash.Enabled = true;
                btnCreditcard.Enabled = true;
                CREDITB.Enabled = true;
                CHQE.Enabled = true;
                btnUpi.Enabled = true;
                button3.Enabled = true;
            }
        }

        /// <summary>
        /// Item-wise mode. It requires a table, then shows dataGridView2, button7 and the Check
        /// column, hides groupBox2 and clears textBox3.
        /// </summary>
        private void button4_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            dataGridView2.DataSource = null;
            this.txtamt.Text = "0";
            this.txtTotalAMount.Text = "0";
            GSTAMT.Text = "0";
            SERV.Text = "0";
            servgst.Text = "0";
            if (TblID == 0)
            {
                MessageBox.Show("Please Select Table");
                return;
            }
            else
            {
                dataGridView2.Visible = true;
                groupBox2.Visible = false;
                this.textBox3.Text = "";
                dgvPurchase.Columns[0].Visible = true;
                button7.Visible = true;
                splitflg = 0;
                dgvPurchase.Width = 358;
            }
        }

        private void button6_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Recalculation applies only in item-wise mode; in whole-bill mode the totals from
            // button5 stand.
            if (splitflg == 0)
            {
                calculateTotal();
            }
        }
        /// <summary>
        /// Same as calculateTotal, but over dataGridView2 in the dt1 layout, where cell 17 is
        /// TOTAL; every row is summed.
        /// </summary>
        public void calculateTotalitemwise()
        {
            try
            {
                subtotal = 0;
                double billTotal = 0;
                cgst = 0.0;
                sgst = 0.0;
                double vat = 0;
                txtTotalAMount.Text = "0";
                SERV.Text = "0";
                servgst.Text = "0";
                txtamt.Text = "0";
                for (int i = 0; i < dataGridView2.Rows.Count; i++)
                {
                    billTotal += (Convert.ToDouble(dataGridView2.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dataGridView2.Rows[i].Cells["Rate"].Value));
                    subtotal = subtotal + Convert.ToDouble(dataGridView2.Rows[i].Cells[17].Value.ToString());

                    cgst += Convert.ToDouble(dataGridView2.Rows[i].Cells["CGSTAmt"].Value);
                    sgst += Convert.ToDouble(dataGridView2.Rows[i].Cells["SGSTAmt"].Value);
                    vat += Convert.ToDouble(dataGridView2.Rows[i].Cells["VATAmt"].Value);

                    GSTAMT.Text = (Math.Round((cgst + sgst), MidpointRounding.AwayFromZero)).ToString("0.00");
                    VATAMOUNT.Text = (Math.Round((vat), MidpointRounding.AwayFromZero)).ToString("0.00");
                    txtTotalAMount.Text = (Math.Round((billTotal), MidpointRounding.AwayFromZero)).ToString("0.00");

                    double SERVICE = Math.Round(Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * (0) / 100).ToString()), 2);

                    double SERVICEGST = Math.Round(SERVICE * 5 / 100, 2);
                    SERV.Text = SERVICE.ToString();
                    servgst.Text = SERVICEGST.ToString();

                    txtamt.Text = (Math.Round(((subtotal) + SERVICE + SERVICEGST), MidpointRounding.AwayFromZero)).ToString("0.00");
                }
                subtotal = 0;
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Moves the ticked lines into the next pax. byitemcount rises by one, and each ticked row
        /// is copied into dt1 under that number. label28 gains a "Pax N Amount X" entry, and the
        /// rows are removed from dtDetails so they leave dgvPurchase. When no lines remain, the
        /// payment and print buttons are enabled. txtdisper is locked so the discount cannot change
        /// between pax.
        /// </summary>
        private void button7_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int flag = 0;
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                {
                    flag = 1;

                }
            }
            if (flag == 1)
            {
                dataGridView2.Refresh();
                this.txtdisper.Enabled = false;

                byitemcount += 1;
                double NETAMOUNT = 0;
                double ServiceCharge = 0;
                double ST = 0;
                double ServiceTaxt = 0;
                double ServiceGst = 0;
                double paxAmount = 0;
                if (txtdisper.Text == "")
                    txtdisper.Text = "0";
                // txtdisper is parsed as an int here. With a discount, the pax net uses
                // AfterDiscount (cell 19); without one it uses Amount (cell 10).
                if (Convert.ToInt32(txtdisper.Text) > 0)
                {
                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {
                        if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                        {
                            this.dt1.Rows.Add(new object[]{byitemcount.ToString(),dgvPurchase.Rows[i].Cells[1].Value.ToString(),dgvPurchase.Rows[i].Cells[2].Value.ToString(),dgvPurchase.Rows[i].Cells[3].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[4].Value.ToString(),dgvPurchase.Rows[i].Cells[5].Value.ToString(),dgvPurchase.Rows[i].Cells[6].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[7].Value.ToString(),dgvPurchase.Rows[i].Cells[8].Value.ToString(),dgvPurchase.Rows[i].Cells[9].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[10].Value.ToString(),dgvPurchase.Rows[i].Cells[11].Value.ToString(),dgvPurchase.Rows[i].Cells[12].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[13].Value.ToString(),dgvPurchase.Rows[i].Cells[14].Value.ToString(),dgvPurchase.Rows[i].Cells[15].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[16].Value.ToString(),dgvPurchase.Rows[i].Cells[17].Value.ToString(),dgvPurchase.Rows[i].Cells[18].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[19].Value.ToString()});
                            NETAMOUNT += Convert.ToDouble(dgvPurchase.Rows[i].Cells[19].Value.ToString());
                            ST += Convert.ToDouble(dgvPurchase.Rows[i].Cells[12].Value.ToString());
                            ServiceTaxt += Convert.ToDouble(dgvPurchase.Rows[i].Cells[16].Value.ToString());
                        }
                    }
                    ServiceCharge = Math.Round(Convert.ToDouble((NETAMOUNT * 0 / 100).ToString()), 2);
                    ServiceGst = Math.Round(ServiceCharge * 5 / 100, 2);
                    // The pax amount is net + service + service GST + VAT amount (cell 16) + twice
                    // CGST (cell 12), so CGST counts in place of both halves. Example: 270 after
                    // discount with CGST 6.75 and no VAT gives 283.5.
                    paxAmount = Math.Round(NETAMOUNT + ServiceCharge + ServiceGst + ServiceTaxt + ST * 2, 2);
                    label28.Text = label28.Text + " Pax " + byitemcount.ToString() + " Amount " + paxAmount.ToString();
                    dataGridView2.DataSource = this.dt1;
                    #region bind Datagridview
                    dataGridView2.Columns[2].Width = 35;
                    dataGridView2.Columns[0].Width = 35;
                    dataGridView2.Columns[5].Width = 200;
                    dataGridView2.Columns[6].Width = 35;
                    this.dataGridView2.Columns[1].Visible = false;
                    this.dataGridView2.Columns[3].Visible = false;
                    this.dataGridView2.Columns[4].Visible = false;
                    // Column 16 of dt1 is VATAmt.
                    dataGridView2.Columns[16].Visible = false;

                    dataGridView2.Columns[3].ReadOnly = true;
                    dataGridView2.Columns[5].ReadOnly = true;
                    dataGridView2.Columns[1].ReadOnly = true;
                    dataGridView2.Columns[2].ReadOnly = true;
                    dataGridView2.Columns[7].ReadOnly = true;
                    dataGridView2.Columns[8].ReadOnly = true;
                    dataGridView2.Columns[9].ReadOnly = true;
                    dataGridView2.Columns[10].ReadOnly = true;
                    dataGridView2.Columns[11].ReadOnly = true;
                    dataGridView2.Columns[4].ReadOnly = true;
                    dataGridView2.Columns[6].ReadOnly = true;

                    dataGridView2.Columns[9].ReadOnly = true;
                    dataGridView2.Columns[12].ReadOnly = true;
                    dataGridView2.Columns[13].ReadOnly = true;
                    dataGridView2.Columns[14].ReadOnly = true;
                    dataGridView2.Columns[15].ReadOnly = true;
                    dataGridView2.Columns[16].ReadOnly = true;
                    dataGridView2.Columns[17].ReadOnly = true;
                    dataGridView2.Columns[18].ReadOnly = true;
                    #endregion

                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {
                        if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                        {
                            // Removing row i from dtDetails shifts the following rows up, so i is
                            // stepped back to examine the row that now sits at i. This relies on
                            // grid row i matching dtDetails row i.
                            this.dtDetails.Rows.RemoveAt(i);
                            i--;
                        }
                    }
                    dgvPurchase.DataSource = this.dtDetails;
                    if (dgvPurchase.Rows.Count == 0)
                    {
                        this.btnCash.Enabled = true;
                        btnCreditcard.Enabled = true;
                        CREDITB.Enabled = true;
                        CHQE.Enabled = true;
                        btnUpi.Enabled = true;
                        button3.Enabled = true;
                    }
                    // The discount branch recomputes from AfterDiscount; the plain branch below
                    // uses calculateTotalitemwise.
                    this.RecalateTotalitemwise();
                }
                else
                {
                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {

                        if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                        {
                            this.dt1.Rows.Add(new object[]{byitemcount.ToString(),dgvPurchase.Rows[i].Cells[1].Value.ToString(),dgvPurchase.Rows[i].Cells[2].Value.ToString(),dgvPurchase.Rows[i].Cells[3].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[4].Value.ToString(),dgvPurchase.Rows[i].Cells[5].Value.ToString(),dgvPurchase.Rows[i].Cells[6].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[7].Value.ToString(),dgvPurchase.Rows[i].Cells[8].Value.ToString(),dgvPurchase.Rows[i].Cells[9].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[10].Value.ToString(),dgvPurchase.Rows[i].Cells[11].Value.ToString(),dgvPurchase.Rows[i].Cells[12].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[13].Value.ToString(),dgvPurchase.Rows[i].Cells[14].Value.ToString(),dgvPurchase.Rows[i].Cells[15].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[16].Value.ToString(),dgvPurchase.Rows[i].Cells[17].Value.ToString(),dgvPurchase.Rows[i].Cells[18].Value.ToString(),
                            dgvPurchase.Rows[i].Cells[19].Value.ToString()});
                            // Without a discount, the pax net uses the Amount column.
                            NETAMOUNT += Convert.ToDouble(dgvPurchase.Rows[i].Cells[10].Value.ToString());
                            ST += Convert.ToDouble(dgvPurchase.Rows[i].Cells[12].Value.ToString());
                            ServiceTaxt += Convert.ToDouble(dgvPurchase.Rows[i].Cells[16].Value.ToString());
                        }
                    }
                    ServiceCharge = Math.Round(Convert.ToDouble((NETAMOUNT * 0 / 100).ToString()), 2);
                    ServiceGst = Math.Round(ServiceCharge * 5 / 100, 2);
                    paxAmount = Math.Round(NETAMOUNT + ServiceCharge + ServiceGst + ServiceTaxt + ST * 2, 2);
                    label28.Text = label28.Text + " Pax " + byitemcount.ToString() + " Amount " + paxAmount.ToString();
                    dataGridView2.DataSource = this.dt1;
                    #region bind Datagridview
                    dataGridView2.Columns[2].Width = 35;
                    dataGridView2.Columns[0].Width = 35;
                    dataGridView2.Columns[5].Width = 200;
                    dataGridView2.Columns[6].Width = 35;
                    this.dataGridView2.Columns[1].Visible = false;
                    this.dataGridView2.Columns[3].Visible = false;
                    this.dataGridView2.Columns[4].Visible = false;
                    dataGridView2.Columns[16].Visible = false;

                    dataGridView2.Columns[3].ReadOnly = true;
                    dataGridView2.Columns[5].ReadOnly = true;
                    dataGridView2.Columns[1].ReadOnly = true;
                    dataGridView2.Columns[2].ReadOnly = true;
                    dataGridView2.Columns[7].ReadOnly = true;
                    dataGridView2.Columns[8].ReadOnly = true;
                    dataGridView2.Columns[9].ReadOnly = true;
                    dataGridView2.Columns[10].ReadOnly = true;
                    dataGridView2.Columns[11].ReadOnly = true;
                    dataGridView2.Columns[4].ReadOnly = true;
                    dataGridView2.Columns[6].ReadOnly = true;

                    dataGridView2.Columns[9].ReadOnly = true;
                    dataGridView2.Columns[12].ReadOnly = true;
                    dataGridView2.Columns[13].ReadOnly = true;
                    dataGridView2.Columns[14].ReadOnly = true;
                    dataGridView2.Columns[15].ReadOnly = true;
                    dataGridView2.Columns[16].ReadOnly = true;
                    #endregion
                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {
                        if (((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue) == true)
                        {
                            this.dtDetails.Rows.RemoveAt(i);
                            i--;
                        }
                    }

                    // Rebinding after the removals refreshes dgvPurchase with the remaining
                    // unsplit lines.
                    dgvPurchase.DataSource = this.dtDetails;
                    if (dgvPurchase.Rows.Count == 0)
                    {
                        this.btnCash.Enabled = true;
                        btnCreditcard.Enabled = true;
                        CREDITB.Enabled = true;
                        CHQE.Enabled = true;
                        btnUpi.Enabled = true;
                        button3.Enabled = true;
                    }
                    calculateTotalitemwise();
                }
            }
            else
            {
                MessageBox.Show("Please tick at least one check box.");
            }

        }
        /// <summary>
        /// Handles clicks in column 0 (Check). It commits the pending edit so that
        /// EditedFormattedValue and Value agree, then reapplies the discount to the ticked rows.
        /// Ticking and unticking both run AfterDiscountCalculation, so every tick change refreshes
        /// the totals.
        /// </summary>
        private void dgvPurchase_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            int col = dgvPurchase.CurrentCellAddress.X;
            int x = dgvPurchase.CurrentCellAddress.Y;

            if (col == 0)
            {
                if (e.ColumnIndex == 0 && e.RowIndex >= 0)
                    dgvPurchase.CommitEdit(null);
                if ((bool)dgvPurchase.CurrentCell.Value == true)
                {
                    AfterDiscountCalculation();
                }
                else
                {
                    AfterDiscountCalculation();
                }

            }
        }

        /// <summary>
        /// Ticks every row with a positive VAT percentage and unticks the rest. VATAMOUNT is reset
        /// first, and the totals are recomputed after each row, so the last pass reflects the full
        /// selection.
        /// </summary>
        private void button8_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            VATAMOUNT.Text = "0";
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value.ToString()) > 0)
                {
                    dgvPurchase.Rows[i].Cells["Check"].Value = (true);
                    AfterDiscountCalculation();
                }
                else
                {
                    dgvPurchase.Rows[i].Cells["Check"].Value = (false);
                    AfterDiscountCalculation();
                }
            }
        }
        /// <summary>
        /// Opposite selection: ticks rows whose VAT percentage is 0 or less and unticks VAT rows,
        /// recomputing after each row.
        /// </summary>
        private void button9_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value.ToString()) <= 0)
                {
                    dgvPurchase.Rows[i].Cells["Check"].Value = (true);
                    AfterDiscountCalculation();
                }
                else
                {
                    dgvPurchase.Rows[i].Cells["Check"].Value = (false);
                    AfterDiscountCalculation();
                }
            }
        }
    }
}
