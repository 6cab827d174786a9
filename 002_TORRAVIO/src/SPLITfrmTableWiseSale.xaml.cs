/*
 * Runs a split-billing screen for restaurant tables. Tiles list the tables that have open orders,
 * and the chosen table's unbilled lines load into dgvPurchase. The cashier either splits the bill
 * equally among a number of pax or moves ticked lines into numbered pax groups kept in dt1. Saving
 * opens one OleDb transaction on Util.CON that each insert helper joins; points, printing and a
 * fresh window follow the commit. Fields such as tranid, TblID, splitflg and Payment, plus the
 * totals textboxes, carry state between steps, so totals must be recalculated before a save or
 * print reads them.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Reporting;
using MessageBox = TORRAVIO.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Form = System.Windows.Window;
using DialogResult = TORRAVIO.DialogResult;

#endregion

namespace TORRAVIO
{
    public partial class SPLITfrmTableWiseSale : FormWindow
    {
        /// <summary>
        /// Reused for every command. Each helper sets Cmd.Transaction to tran before executing,
        /// because OleDb rejects a command on a connection with a pending transaction unless the
        /// command is enlisted in it.
        /// </summary>
        private OleDbCommand Cmd;
        private OleDbDataAdapter da;
        private ClsUtility Util;
        DataTable dt;
        /// <summary>
        /// Scratch accumulator shared by the total routines. Most routines that add into it reset
        /// it to 0 afterwards so the next one starts from zero; RecalateTotal uses it as a per-row
        /// temporary.
        /// </summary>
        double subtotal = 0;
        /// <summary>
        /// Transaction opened by btnSave_Click, DATAFILLEQUAL or DATAFILLDATAITEM. The insert,
        /// update and delete helpers read it from here rather than taking it as a parameter, so
        /// they must be called between BeginTransaction and Commit.
        /// </summary>
        private OleDbTransaction tran;
        private int iCstCouponAvailID;
        /// <summary>
        /// ID of the master row being written or shown. It starts from the constructor, and
        /// ValidateFields replaces it with max(ID)+1 in Save mode. FIllTablewise and
        /// FIllTakeAwayData take it from the selected bill, and btnSave_Click passes it by ref to
        /// RedesignHooks.ClaimInSave.
        /// </summary>
        int tranid = 0;
        /// <summary>
        /// Next free ID in tblTranMasterp: max+1, or 1 when that table is empty. The two DATAFILL
        /// methods compute it after they clear the table.
        /// </summary>
        int tranidp = 0;
        int rowindex;
        int cellindex;
        /// <summary>
        /// Table chosen from a tile; 0 means none. ValidateFields, button4_Click and button5_Click
        /// refuse to go on while it is 0. The save and print routines use it to find the table's
        /// rows.
        /// </summary>
        private int TblID;
        private int TrancId;
        int byamountcount = 0;
        /// <summary>
        /// Number of the last pax group built by button7_Click. Each click adds 1 first, so groups
        /// are numbered 1, 2, 3 in order. PrintITEMWISE relies on this, because it fetches groups
        /// as pax 1 up to the count of distinct pax values.
        /// </summary>
        int byitemcount = 0;
        decimal byitemprice = 0;
        decimal byamountprice = 0;
        /// <summary>
        /// Payment mode written to PaymentMode: the cash button sets 0, card 1, CREDITB 2, cheque 3
        /// and UPI 4. SerialNo and the bill counter treat 0 as type 1 and every other value as type
        /// 3.
        /// </summary>
        int Payment = 0;
        /// <summary>
        /// Re-entry guard for btnSave_Click. It is set to 1 once a save starts and back to 0 in the
        /// finally block, so a second click during a save goes to the message branch instead of
        /// saving again.
        /// </summary>
        private int CONTROLID = 0;
        private int paymentMode = 1;
        /// <summary>
        /// Take-away customer ID picked in dataGridView1. insertTakeTRansMaster, PrinterTakeAway
        /// and showTakeAwaydata all key on it.
        /// </summary>
        private int ItakeAwayCustomerID = 0;
        private double disAmt = 0;
        private double dispercentage = 0;
        /// <summary>
        /// Tax sums written by calculateTotal and calculateTotalitemwise. Several other methods
        /// declare locals with the same names, which hide these fields inside those methods.
        /// </summary>
        double cgst = 0, sgst = 0, igst = 0;
        /// <summary>
        /// Static, so one value is shared by every open instance of this window.
        /// AfterDiscountCalculation resets it, and showTakeAwaydata uses a local of the same name
        /// instead.
        /// </summary>
        static double totamt = 0;
        private int IDelivaryTypeID;
        /// <summary>
        /// Tax-base rows (id, Rate, gsamt, hsncode) rebuilt by grouptotal or grouptotalitemwise
        /// just before a print routine groups them by hsncode. The hsncode column is filled from
        /// each line's CGSTPer value.
        /// </summary>
        private System.Data.DataTable grouptax = new System.Data.DataTable();
        /// <summary>
        /// Chooses what a double click on dgvKotdetails loads: 1 after the table-wise list was
        /// filled, 0 after the take-away list.
        /// </summary>
        int tblGrid = 0;
        /// <summary>
        /// Set to 1 once a take-away customer is chosen, which makes ValidateFields skip its waiter
        /// and table checks.
        /// </summary>
        private int IFlag = 0;
        /// <summary>
        /// Split mode: 1 after button5_Click (equal split by pax), 0 after button4_Click or by
        /// default (item-wise groups). It picks the detail source in InsertDetails, the print
        /// routine after saving and the branch taken in button3_Click.
        /// </summary>
        int splitflg = 0;
        /// <summary>
        /// Lines moved into pax groups for the item-wise split. Its columns mirror dgvPurchase by
        /// position, with the pax number where the grid has its Check column, so InsertDetails can
        /// read both sources with the same indexes.
        /// </summary>
        DataTable dt1 = null;
        /// <summary>
        /// Unbilled lines of the selected table, bound to dgvPurchase. button7_Click removes rows
        /// from it as they move into dt1.
        /// </summary>
        private DataTable dtDetails;
        DataTable dt2 = null;
        /// <summary>
        /// Mobile number of the customer found by btnSearch_Click or added by btnSaveCst_Click.
        /// FillTotalPoints credits this number, or copies mobileno into it when it is blank.
        /// </summary>
        string iCustomeMobileNo = string.Empty;
        /// <summary>
        /// Value taken from column 2 of the take-away customer grid. insertTakeTRansMaster uses it
        /// as the tblOrderStatus ID it updates, so it must be numeric text.
        /// </summary>
        string ICustomerMobile = string.Empty;

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' literal in the
        /// concatenated SQL; O'Neil becomes O''Neil. A null value comes back as null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        private static string SqlNumber(string value)
        {
            return Convert.ToDouble(value).ToString();
        }

    #region TABLEWISE COLUMN BILL TAX
    /// <summary>
    /// Reads a percentage from txtdisper through TableBillTax.BillPer and passes it with the grid
    /// to TableBillTax.Apply, but only when TableBillTax.Active reports the grid. With show true
    /// the returned sums go to the total, tax, discount and points boxes. ShowTableDetails passes
    /// false, so the values are applied without being displayed.
    /// </summary>
    private void ItemDiscountTotals(bool show = true)
    {
        if (!TableBillTax.Active(dgvPurchase)) return;
        var per = TableBillTax.BillPer(txtdisper);
        var sums = TableBillTax.Apply(dgvPurchase, per);
        if (show) TableBillTax.Show(sums, per != 0, txtTotalAMount, txtamt, GSTAMT, VATAMOUNT, txtdisamt, txtRedemPoint);
    }

    /// <summary>
    /// Builds the caption of the discount row on the printed bill. txtdisper "10" gives "DISCOUNT
    /// 10% ", while a zero or negative percentage gives "DISCOUNT " with no figure.
    /// </summary>
    private string DiscountLabel()
    {
        return TableBillTax.BillPer(txtdisper) > 0 ? "DISCOUNT " + txtdisper.Text + "% " : "DISCOUNT ";
    }
    #endregion

    /// <summary>
    /// ID and TID identify an existing bill and its TranType. viewdetails, run at the end of the
    /// Load handler, shows that bill read-only when ID is not 0; R_efresh passes 0, 0 for a blank
    /// screen.
    /// </summary>
    public SPLITfrmTableWiseSale(int ID, int TID)
        {
            InitializeComponent();
            Util = new ClsUtility();
            tranid = ID;
            TrancId = TID;
            // Compat.KeyPress hooks each text box to its filter handler; those handlers set
            // e.Handled to drop the keys they reject.
            Compat.KeyPress(this.txtFilter, txtFilter_KeyPress);
            Compat.KeyPress(this.chqueno, chqueno_KeyPress);
            Compat.KeyPress(this.txtMobileNumber, txtMobileNumber_KeyPress);
            Compat.KeyPress(this.txtCardAmount, txtCardAmount_KeyPress);
            Compat.KeyPress(this.txtdisper, txtdisper_KeyPress);
            Compat.KeyPress(this.mobileno, mobileno_KeyPress);
            Compat.KeyPress(this.textBox3, textBox3_KeyPress);

            this.KeyBoard.UserKeyPressed += KeyBoard_UserKeyPressed;
            // Lets a single click flip the tick in the Check column, beside any handlers set in
            // the markup.
            this.dgvPurchase.CellClick += dgvPurchase_CheckCellToggle;
        }

        // Toggle the Check checkbox on a data row with a single click.
        private void dgvPurchase_CheckCellToggle(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            // Ignores header clicks, which have negative indexes, and any column index past the
            // end of the collection.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= dgvPurchase.Columns.Count) return;
            // Only the visible Check column toggles. button5_Click hides it for the equal split,
            // so clicks do nothing there; button4_Click shows it for item-wise picking.
            if (dgvPurchase.Columns[e.ColumnIndex].Name != "Check" || !dgvPurchase.Columns[e.ColumnIndex].Visible) return;
            var cell = dgvPurchase.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // Reads EditedFormattedValue rather than Value so a pending edit counts. button7_Click
            // reads the same property when it collects the ticked lines.
            cell.Value = !(bool)cell.EditedFormattedValue;
        }

        /// <summary>
        /// Shows or hides the on-screen keyboard.
        /// </summary>
        private void btnKeyboard_Click(object sender, RoutedEventArgs e)
        {
            this.KeyBoard.Visible = !this.KeyBoard.Visible;
        }

        /// <summary>
        /// Fills cmbPrinter with the names of the installed printers.
        /// </summary>
        private void setPrinter()
        {
            string selestedprinter;
            selestedprinter = Printers.Default;
            cmbPrinter.Items.Clear();
            foreach (string p in Printers.Installed)
            {
                cmbPrinter.Items.Add(p);
                if (p == selestedprinter)
                {
                    cmbPrinter.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Replaces dt1 with an empty table in the same 20-column layout the Load handler builds,
        /// and rebinds dataGridView2. button5_Click calls it so an equal split starts without
        /// leftover pax groups.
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
            this.dataGridView2.DataSource = dt1;
        }

        /// <summary>
        /// Prepares the screen. It hides the pax grid and the move button until item-wise mode and
        /// builds an empty dt1. It then lists printers, builds the table tiles, fills the waiter
        /// combo and disables Save until a payment button is pressed. Last, it loads an existing
        /// bill if the constructor received one.
        /// </summary>
        private void SPLITfrmTableWiseSale_Load(object sender, System.Windows.RoutedEventArgs e)
        {
            dataGridView2.Visible = false;
            button7.Visible = false;
            dt1 = new DataTable();
            // Column order is positional. button7_Click adds rows as the pax number followed by
            // dgvPurchase cells 1 to 19, and InsertDetails and PrintITEMWISE read values back by
            // index, so adding or moving a column here shifts every reader.
            dt1.Columns.Add("pax");
            dt1.Columns.Add("ID");
            dt1.Columns.Add("KOTNO"); dt1.Columns.Add("TableIDNo");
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
            this.dataGridView2.DataSource = dt1;
            setPrinter();
            FetchTable();
           
            Util.FillComboBox(cmbwaiter, Util.CON, "Select ID,WaiterName from tblWaiter", "WaiterName", "ID");
            // Save stays off until a payment button enables it. btnPayment_Click enables it
            // without changing Payment, which then keeps its last value (0 at start).
            btnSave.IsEnabled = false;
            // Runs last so that a bill passed to the constructor replaces the grid and disables
            // the editing buttons.
            viewdetails();
        }

        /// <summary>
        /// FetchTable stores each table's ID as text in the button Tag. A sender that is not a
        /// Button leaves TblID unchanged, and ShowTableDetails still reloads that table.
        /// </summary>
        private void buttonT_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var clickedbutton = sender as Button;
            if (clickedbutton != null)
                TblID = Convert.ToInt32(clickedbutton.Tag.ToString());
            ShowTableDetails();
        }

        /// <summary>
        /// Returns "" when the bill may be saved, otherwise the message to show. It has side
        /// effects the save path relies on: in Save mode it sets tranid to the next master ID, and
        /// it may register the customer by mobile number. Conversion errors, such as a non-numeric
        /// pax count, propagate to the caller's catch.
        /// </summary>
        private string ValidateFields()
        {
            // Waiter and table are required only for table bills; a chosen take-away customer
            // (IFlag 1) skips both checks.
            if (this.IFlag == 0)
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
 
            // For an equal split, a blank pax box becomes "0" and any count below 2 is refused, so
            // a bill cannot be split among a single pax.
            if (splitflg == 1)
            {
                if (textBox3.Text == "")
                {
                    textBox3.Text = "0";
                }
                if (Convert.ToInt32(textBox3.Text) < 2)
                {
                    return "Invalid number of pax.";
                }
            }
            // The next master ID is max(ID)+1. When tblTranMaster is empty, MAX returns null,
            // which reads as "" and gives 1. For example, a largest ID of 57 makes tranid 58. In
            // Update mode tranid keeps its value.
            if (this.btnSave.Text.Trim() == "&Save")
            {
                {
                    System.Data.DataTable dtm;
                    da = new OleDbDataAdapter("select max(ID) from tblTranMaster", Util.CON);
                    dtm = new System.Data.DataTable();
                    da.Fill(dtm);
                    if (dtm.Rows[0][0].ToString() == "")
                    {
                        this.tranid = 1;
                    }
                    else
                    {
                        this.tranid = Convert.ToInt32(dtm.Rows[0][0].ToString()) + 1;
                    }
                }
            }

            //Customer registration
            System.Data.DataTable dtcst;
            dtcst = new System.Data.DataTable();
            // Looks the customer up by the text in mobileno. A blank box is searched like any
            // other value, so the registration prompt can appear for it too.
            dtcst = Util.SelectParticular("tblClient", "*", " ContactMobile='" + SqlText(mobileno.Text) + "' ");
            if (dtcst == null || dtcst.Rows.Count == 0)
            {
                DialogResult result = MessageBox.Show(this, "This customer is not registered. Do you want to add this customer?", "RetailKey Dine", MessageBoxButtons.YesNo);
                if (result == DialogResult.Yes)
                {
                    if (Util.CON.State == System.Data.ConnectionState.Closed) Util.CON.Open();
                    // This insert goes through Util.MultipleTransactions and is not given tran.
                    // ValidateFields runs before btnSave_Click opens its transaction.
                    string insti = "insert into tblclient(MainName,ContactMobile) values('" + SqlText(customername.Text) + "','" + SqlText(mobileno.Text) + "')";
                    Util.MultipleTransactions(insti);
                }
            }

            

            return "";
        }

        /// <summary>
        /// Recomputes the table totals from every dgvPurchase row. txtTotalAMount gets the sum of
        /// Qty × Rate, GSTAMT the CGST plus SGST amounts, and VATAMOUNT the VAT amounts. txtamt
        /// gets the summed TOTAL column, which the query built as taxes plus amount minus discount.
        /// The method ends by letting TableBillTax adjust the figures.
        /// </summary>
        public void calculateTotal()
        {
            

            try
            {
                
            double s = 0, tax = 0;
            // The field accumulators are zeroed here because other routines share the same fields.
            cgst = 0; sgst = 0; this.subtotal = 0;
            SERV.Text = "0";
            servgst.Text = "0";
            txtamt.Text = "0";
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                s = s + (Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value));
                // Cells[17] is TOTAL in the grid layout ShowTableDetails builds: Check at 0, then
                // the query columns in order.
                this.subtotal = this.subtotal + Convert.ToDouble(dgvPurchase.Rows[i].Cells[17].Value.ToString());

                cgst = (Convert.ToDouble(cgst) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value));
                sgst = (Convert.ToDouble(sgst) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value));
                tax = (Convert.ToDouble(tax) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAmt"].Value));

                // The textboxes are rewritten on every pass, so after the loop they hold the full
                // sums. Example: lines of 2 × 100 and 1 × 50 give txtTotalAMount 250.00. With an
                // empty grid the loop never runs: GSTAMT, VATAMOUNT and txtTotalAMount keep their
                // earlier text, and txtamt stays "0".
                GSTAMT.Text = Math.Round((Convert.ToDouble(cgst) + Convert.ToDouble(sgst)),
                            System.MidpointRounding.AwayFromZero).ToString("0.00");
				VATAMOUNT.Text = Math.Round(Convert.ToDouble(tax),
                            System.MidpointRounding.AwayFromZero).ToString("0.00");

                txtTotalAMount.Text = Math.Round(Convert.ToDouble(s),
                            System.MidpointRounding.AwayFromZero).ToString("0.00");

                double sc = Math.Round(Convert.ToDouble(((Convert.ToDouble(txtTotalAMount.Text) * 0) / 100).ToString()),2);
                double scgst = Math.Round((sc * 5) / 100, 2);

                SERV.Text = sc.ToString();
                servgst.Text = scgst.ToString();
                // AwayFromZero rounds a half away from zero, so 262.5 shows as 263.00, whereas
                // default rounding would give 262.00.
                txtamt.Text = Math.Round(Convert.ToDouble(this.subtotal + sc + scgst), System.MidpointRounding.AwayFromZero).ToString("0.00");
                    
            }
            // Reset so the next routine that adds into subtotal starts from zero. This line is
            // skipped when the loop throws.
            this.subtotal = 0;
            }
            catch (Exception r)
            { }
            // Runs even when the loop threw, because the empty catch swallows conversion errors
            // and leaves partly summed totals on screen.
            this.ItemDiscountTotals(true);
        }

        /// <summary>
        /// Maps keypad buttons 0 to 9 to digits, 10 to a decimal point and 11 to an empty value;
        /// any other number is ignored.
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
            }
        }

        /// <summary>
        /// Replaces the whole value of the cell at rowindex and cellindex rather than appending, so
        /// each keypad press leaves one character in the cell.
        /// </summary>
        private void key(string i)
        {
            dgvPurchase.Rows[rowindex].Cells[cellindex].Value = i;
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            Dispose();
        }

        private void dgvPurchase_CellClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Any edit resets the shown totals to "0" so figures from before the edit do not stay on
        /// screen. They come back when a recalculation such as calculateTotal runs.
        /// </summary>
        private void dgvPurchase_CellEndEdit(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            int rowindex = e.RowIndex;
            
            this.txtamt.Text = "0";
            this.txtTotalAMount.Text = "0";
            GSTAMT.Text = "0";
            SERV.Text = "0";
            servgst.Text = "0";

        }
        /// <summary>
        /// Produces the next bill number without reserving it; the counter is incremented later
        /// inside the save transaction. When the inventory bill stock is available, that stock
        /// hands out the number. Otherwise the method reads the stored maximum for type 1 (cash,
        /// Payment 0) or type 3 (any other mode), adds 1 and prefixes CA or CD. Example: a stored
        /// type-1 value of 41 with Payment 0 gives "CA42".
        /// </summary>
        private String SerialNo()
        {
            if (TORRAVIO.Inventory.BillStock.Available)
                return TORRAVIO.Inventory.BillNumbers.Next(Payment == 0 ? 1 : 3);
            System.Data.DataTable dt;
            int i;
            if (Payment == 0)
            {
                dt = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=1");
                if (dt.Rows.Count == 0)
                {
                    return "CA1";
                }
                else
                {
                    String fi = "CA";
                    i = Convert.ToInt32(dt.Rows[0][0].ToString());
                    i = i + 1;
                    return fi + i.ToString();
                }
            }
            else
            {
                dt = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=3");
                if (dt.Rows.Count == 0)
                {
                    return "CD1";
                }
                else
                {
                    String fi = "CD";
                    i = Convert.ToInt32(dt.Rows[0][0].ToString());
                    i = i + 1;
                    return fi + i.ToString();
                }
            }
        }

        /// <summary>
        /// Adds one tile per table that has at least one tblTranMaster row with TableStatus 0.
        /// Distinct keeps a table with several open orders to a single tile.
        /// </summary>
        private void FetchTable()
        {
            System.Data.DataTable dt = Util.SelectParticular("tblTableName as TN,tblTranMaster as T", "Distinct TN.ID,TN.TableName,TN.Status,T.TableIDNo,T.TableStatus",
                " TN.ID=T.TableIDNo and T.TableStatus=0");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button bn = new Button();
                bn.SetResourceReference(Button.StyleProperty, "TileButton");
                bn.Text = dt.Rows[i]["TableName"].ToString();
                // The query only returns TableStatus 0 rows, so every tile it builds is red.
                if (Convert.ToInt32(dt.Rows[i]["TableStatus"].ToString()) == 0) bn.BackColor = Color.Red;
                // Column 0 is TN.ID; buttonT_Click parses this Tag back into TblID.
                bn.Tag = dt.Rows[i][0].ToString();
                bn.Click += buttonT_Click;
                pnlTableTiles.Children.Add(bn);
            }
        }

        /// <summary>
        /// Writes the table bill's master row and closes the table, all on tran. It does nothing
        /// unless btnSave reads "&amp;Save", so in Update mode the existing master row is left as
        /// it is.
        /// </summary>
        private void insertTranmaster()
        {
            {
                double dis = 0, disP = 0;
                double disPoint = 0;
                int point = 0;
                // A blank redemption box counts as 0 points. Non-integer text such as "12.5"
                // throws, and the whole save rolls back.
                if (this.txtRedemPoint.Text != "")
                {
                    point = Convert.ToInt32(this.txtRedemPoint.Text);

                }
                if (btnSave.Text.Trim() == "&Save")
                {
                    {
                        if (this.txtdisper.Text == "")
                        {
                            disP = 0;
                        }
                        else
                        {
                            // The discount percentage is parsed as an integer, so "7.5" throws
                            // FormatException here.
                            disP = Convert.ToInt32(this.txtdisper.Text);
                        }

                        if (this.txtdisamt.Text == "")
                        {
                            dis = 0;
                        }
                        else
                        {
                            dis = Convert.ToDouble(this.txtdisamt.Text);
                        }

                        if (this.txtPointsAmount.Text == "")
                        {
                            disPoint = 0;
                        }
                        else
                        {
                            disPoint = Convert.ToDouble(this.txtPointsAmount.Text);
                        }
                        // BillDate is today's date as text with a month abbreviation, the day and
                        // a four-digit year, placed inside quotes in the SQL.
                        string dtt = System.DateTime.Now.ToString("MMM/dd/yyyy");
                        // TableStatus 1 and TranType 3 mark this row as a closed bill. SubTotal
                        // comes from txtTotalAMount and GrandTotal from txtamt, so both boxes must
                        // hold recalculated totals. Text fields pass through SqlText, and serv
                        // passes through SqlNumber.
                        Cmd = new OleDbCommand("Insert into tblTranMaster(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount," +
                         "[PointsApplied],disper,disamt,pointamt,[bank],[cheque_no],[customer_name],[customer_no],[serv]) VALUES (" + this.tranid.ToString() + ",'" + SqlText(this.txtKOT.Text.Trim()) +
                         "', '" + dtt + "', " + TblID.ToString() + ",1," + Convert.ToInt32(this.cmbwaiter.SelectedValue).ToString() + "," + Convert.ToDouble(this.txtTotalAMount.Text.Trim()).ToString() + "," +
                         Convert.ToDouble(this.txtamt.Text.Trim()).ToString() + ",3," + ClsUtility.LoginAutoID.ToString() + ",'" + Payment.ToString() + "','" + SqlText(this.txtCardNo.Text.Trim()) + "','" + SqlText(this.txtCardAmount.Text.Trim()) + "'," +
                         "" + point.ToString() + "," + disP.ToString() + "," + dis.ToString() + "," + disPoint.ToString() + ",'" + SqlText(bankname.Text.ToString()) + "','" + SqlText(chqueno.Text.ToString()) + "','" + SqlText(customername.Text.ToString()) + "','" + SqlText(mobileno.Text.ToString()) + "'," + SqlNumber(SERV.Text.ToString()) + ")", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        Cmd.Cancel();

                        // Sets the table's own status flag in tblTableName to 0.
                        Cmd = new OleDbCommand("update tblTableName set Status=0 where ID=" + TblID.ToString(), Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        Cmd.Cancel();

                        // Increments the same counter type that SerialNo read: type 1 for cash,
                        // type 3 otherwise. The number shown on this bill is therefore used up
                        // only if the transaction commits.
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
                        // Closes every still-open master row of this table, including the order
                        // rows the lines came from. The new bill row was inserted with TableStatus
                        // 1, so it is not touched. After commit, the table no longer appears in
                        // FetchTable or ShowTableDetails.
                        Cmd = new OleDbCommand("update tblTranMaster set TableStatus=1 where TableIDNo=" + TblID.ToString() + " and TableStatus=0", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        Cmd.Cancel();
                    }
                }
                return;

            }
        }

        /// <summary>
        /// Writes the detail rows for tranid and flags each source order line as billed. In
        /// item-wise mode (splitflg 0) the rows come from dt1, which holds every line already moved
        /// into a pax group. In equal-split mode they come straight from dgvPurchase. Both sources
        /// share the same column positions, so the same indexes serve both loops.
        /// </summary>
        private void InsertDetails()
            {
                if (splitflg == 0)
                {
                    for (int i = 0; i < dt1.Rows.Count; i++)
                    {
                        // Positions: 4 ItemID, 6 Qty (parsed as an integer), 7 Rate, 8 and 9
                        // discount, 10 Amount, 2 KOT number and 1 source line ID (stored as
                        // KotID). 11 to 14 hold CGST and SGST. 15 and 16 hold VAT and go into the
                        // IGST columns, which ShowTableDetails reads back as VATPER and VATAMT.
                        Cmd = new OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt," +
                            "IGSTPer,IGSTAmt) VALUES (" + this.tranid.ToString() + "," + Convert.ToInt32(dt1.Rows[i][4].ToString()).ToString() + "," + Convert.ToInt32(dt1.Rows[i][6].ToString()).ToString() + "," + Convert.ToDouble(dt1.Rows[i][7].ToString()).ToString() + "," + Convert.ToDouble(dt1.Rows[i][8].ToString()).ToString() + "," + Convert.ToDouble(dt1.Rows[i][9].ToString()).ToString() + ",'" + SqlText(dt1.Rows[i][10].ToString()) + "','" + SqlText(dt1.Rows[i][2].ToString()) + "'," + SqlNumber(dt1.Rows[i][1].ToString()) + "," + SqlNumber(dt1.Rows[i][11].ToString()) + "," + SqlNumber(dt1.Rows[i][12].ToString()) + "," + SqlNumber(dt1.Rows[i][13].ToString()) + "," + SqlNumber(dt1.Rows[i][14].ToString()) + "," +
                            "" + SqlNumber(dt1.Rows[i][15].ToString()) + "," + SqlNumber(dt1.Rows[i][16].ToString()) + ")", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        // Marks the original order line, whose ID is in position 1, as billed.
                        // ShowTableDetails loads only isbilled=0 lines, so the line no longer
                        // appears there.
                        Cmd = new OleDbCommand("update tblTranDetail SET isbilled=1 " + "where id=" + SqlNumber(dt1.Rows[i][1].ToString()) + " ", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        Cmd.Cancel();
                    }
                    // Returns here so the dgvPurchase loop below runs only for the equal split.
                    return;
                }
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    Cmd = new OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt," +
                        "IGSTPer,IGSTAmt) VALUES (" + this.tranid.ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[4].Value.ToString()).ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[6].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[9].Value.ToString()).ToString() + ",'" + SqlText(dgvPurchase.Rows[i].Cells[10].Value.ToString()) + "','" + SqlText(dgvPurchase.Rows[i].Cells[2].Value.ToString()) + "'," + SqlNumber(dgvPurchase.Rows[i].Cells[1].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[11].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[12].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[13].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[14].Value.ToString()) + "," +
                        "" + SqlNumber(dgvPurchase.Rows[i].Cells[15].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[16].Value.ToString()) + ")", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd = new OleDbCommand("update tblTranDetail SET isbilled=1 "
                                           + "where id=" + SqlNumber(dgvPurchase.Rows[i].Cells[1].Value.ToString()) + " ", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();
                }
            }

        /// <summary>
        /// Removes every detail row of tranid inside tran. The Update path calls it between the
        /// master write and InsertDetails, so the lines are rewritten rather than doubled.
        /// </summary>
        private void DeleteKOT()
            {
                Cmd = new OleDbCommand("delete from tblTranDetail where TranId=" + this.tranid.ToString(), Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
            }
        /// <summary>
        /// Same as DeleteKOT, for the tblTranDetailp preview table.
        /// </summary>
        private void DeleteKOTp()
        {
            Cmd = new OleDbCommand("delete from tblTranDetailp where TranId=" + this.tranid.ToString(), Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Rebuilds grouptax from dgvPurchase for Printdis, one row per line with its KOT number,
        /// rate, taxable base and CGST percentage. The base comes from TableBillTax when that
        /// reports the grid active. Otherwise it is AfterDiscount when a bill percentage is set,
        /// else Qty × Rate; for example, 2 × 150 with no discount gives 300.
        /// </summary>
        private void grouptotal()
        {
            bool discounted = TableBillTax.Active(dgvPurchase);
            this.grouptax = new System.Data.DataTable();
            if (this.grouptax.Rows.Count == 0)
            {
                this.grouptax.Columns.Add("id");
                this.grouptax.Columns.Add("Rate", typeof(double));
                this.grouptax.Columns.Add("gsamt", typeof(double));
                this.grouptax.Columns.Add("hsncode", typeof(double));
            }
            // A blank discount box is written back as "0" here, which also raises
            // txtdisper_TextChanged.
            if (txtdisper.Text == "") txtdisper.Text = "0";
            if (Convert.ToDouble(this.txtdisper.Text) > 0)
            {
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    // Cells[2] is KOTNO in the table grid layout; it must be numeric text for
                    // Convert.ToInt32.
                    int id = Convert.ToInt32(this.dgvPurchase.Rows[i].Cells[2].Value);
                    double Rate = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Rate"].Value);
                    double gstamt = discounted
                        ? TableBillTax.Base(this.dgvPurchase.Rows[i])
                        : Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["AfterDiscount"].Value);
                    // The CGST percentage becomes the hsncode. Because that column is typed
                    // double, "2.5" is held as 2.5, and Printdis later compares its text with
                    // "2.5" and "0".
                    string hsncode = this.dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString();
                    grouptax.Rows.Add(new object[] { id, Rate, gstamt, hsncode });
                }
            }
            else
            {
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    int id = Convert.ToInt32(this.dgvPurchase.Rows[i].Cells[2].Value);
                    double Rate = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Rate"].Value);
                    double gstamt = discounted
                        ? TableBillTax.Base(this.dgvPurchase.Rows[i])
                        : Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Rate"].Value);
                    string hsncode = this.dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString();
                    grouptax.Rows.Add(new object[] { id, Rate, gstamt, hsncode });
                }
            }

        }
        /// <summary>
        /// Same as grouptotal, for one pax group's rows taken from dt1; PrintITEMWISE passes each
        /// group in turn. It reads by column name and has no TableBillTax base. When a discount
        /// percentage is set, AfterDiscount must hold a number, as AfterDiscountCalculation leaves
        /// it; empty text throws FormatException.
        /// </summary>
        private void grouptotalitemwise(System.Data.DataTable dtt)
        {
            this.grouptax = new System.Data.DataTable();
            if (this.grouptax.Rows.Count == 0)
            {
                this.grouptax.Columns.Add("id");
                this.grouptax.Columns.Add("Rate", typeof(double));
                this.grouptax.Columns.Add("gsamt", typeof(double));
                
                this.grouptax.Columns.Add("hsncode", typeof(double));
            }
            if (txtdisper.Text == "")txtdisper.Text = "0";
            if (Convert.ToDouble(this.txtdisper.Text) > 0)
            {
                for (int i = 0; i < dtt.Rows.Count; i++)
                {
                    int id = Convert.ToInt32(dtt.Rows[i][2].ToString());
                    double Rate = Convert.ToDouble(dtt.Rows[i]["Rate"].ToString());
                    double gstamt = Convert.ToDouble(dtt.Rows[i]["AfterDiscount"].ToString());
                    string hsncode = dtt.Rows[i]["CGSTPer"].ToString();
                    this.grouptax.Rows.Add(new object[] { id, Rate, gstamt, hsncode });
                }
            }
            else
            {
                for (int i = 0; i < dtt.Rows.Count; i++)
                {
                    int id = Convert.ToInt32(dtt.Rows[i][2].ToString());
                    double Rate = Convert.ToDouble(dtt.Rows[i]["Rate"].ToString());
                    double gstamt = Convert.ToDouble(dtt.Rows[i]["Qty"].ToString()) * Convert.ToDouble(dtt.Rows[i]["Rate"].ToString());
                    string hsncode = dtt.Rows[i]["CGSTPer"].ToString();
                    this.grouptax.Rows.Add(new object[] { id, Rate, gstamt, hsncode });
                }
            }

        }

        /// <summary>
        /// Fills dgvtaxDetails with a summary of the selected table's open orders (TableStatus 0,
        /// TranType 1). It adds one row per tax name and rate with the amount after discount, one
        /// per discount percentage that has a discount, and one per service-charge group. Service
        /// rows quote the first tblServiceCharges percentage, so that table needs a row whenever
        /// dt2 has any.
        /// </summary>
        private void ShowTaxDetails()
        {
            System.Data.DataTable dt0 = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "TD.TaxName,TD.TaxPer,Sum(TD.TaxAmount) as TaxAmount,Sum(TD.qty*TD.rate)-sum(TD.DiscountAmount) as Amount,T.TableStatus",
                "T.TableIDNo=" + TblID.ToString() + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1 group by T.TableStatus, TD.TaxName,TD.TaxPer");

            System.Data.DataTable dt1 = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "TD.DiscountPer,Sum(TD.DiscountAmount) as DiscountAmount" +
                " ,Sum(TD.qty*TD.rate) as Amount,T.TableStatus",
                "T.TableIDNo=" + TblID.ToString() + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1  group by T.TableStatus," +
                " TD.DiscountPer" +
                " having  Sum(TD.DiscountAmount)>0");

            System.Data.DataTable dt2 = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "Sum(TD.ServiceCharges) as ServiceCharges" +
                ",Sum(TD.qty*TD.rate) as Amount,T.TableStatus",
                "T.TableIDNo=" + TblID.ToString() + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1 group by T.TableStatus,TD.ServiceCharges" +
                " having Sum(TD.ServiceCharges)>0");

            System.Data.DataTable dt4 = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");

            var dtx = new System.Data.DataTable();
            dtx.Columns.Add("TaxName");
            dtx.Columns.Add("TaxAmount", typeof(double));

            for (int i = 0; i < dt0.Rows.Count; i++)
            {
                dtx.Rows.Add();
                dtx.Rows[dtx.Rows.Count - 1]["TaxName"] = dt0.Rows[i]["TaxName"].ToString() + " on " + dt0.Rows[i]["Amount"].ToString();
                dtx.Rows[dtx.Rows.Count - 1]["TaxAmount"] = dt0.Rows[i]["TaxAmount"].ToString();
            }
            for (int i = 0; i < dt1.Rows.Count; i++)
            {
                dtx.Rows.Add();
                dtx.Rows[dtx.Rows.Count - 1]["TaxName"] = "Dis " + dt1.Rows[i]["DiscountPer"].ToString() + "% on " + 
                    dt1.Rows[i]["Amount"].ToString();
                dtx.Rows[dtx.Rows.Count - 1]["TaxAmount"] = dt1.Rows[i]["DiscountAmount"].ToString();
            }
            for (int i = 0; i < dt2.Rows.Count; i++)
            {
               dtx.Rows.Add();
                dtx.Rows[dtx.Rows.Count - 1]["TaxName"] = "Service Charge " + dt4.Rows[0]["ServiceCharge"].ToString() + "% on " + 
                    dt2.Rows[i]["Amount"].ToString();
                dtx.Rows[dtx.Rows.Count - 1]["TaxAmount"] = dt2.Rows[i]["ServiceCharges"].ToString();
            }
            dgvtaxDetails.DataSource = dtx;
        }

        /// <summary>
        /// Loads the selected table's unbilled lines into dgvPurchase and prepares the grid for
        /// splitting. Totals and discount boxes are reset first, and the waiter is taken from the
        /// table's first open order. Lines come from open TranType 1 orders whose detail rows are
        /// not yet billed; the SQL computes TOTAL as taxes plus amount minus discount.
        /// </summary>
        private void ShowTableDetails()
        {
            if (dgvPurchase.Columns.Count > 0)
            {
                dgvPurchase.Columns.Remove("Check");
            }
            GSTAMT.Text = "0";
            txtamt.Text = "0";
            txtTotalAMount.Text = "0";
            this.txtdisper.Text = "0";
            this.txtdisamt.Text = "0";
            double s = 0;
            SERV.Text = "0";
            servgst.Text = "0";
            this.subtotal = 0;
            double cgst = 0, sgst = 0, vat = 0;
            this.dtDetails = new DataTable();
            System.Data.DataTable dttable = Util.SelectParticular("tblTranMaster", "WaiterID", "TableStatus=0 and TranType=1 "
                + "and TableIDNo=" + TblID.ToString());
            if (dttable.Rows.Count > 0)
            {
                this.cmbwaiter.SelectedValue = Convert.ToInt32(dttable.Rows[0]["WaiterID"].ToString());
            }
            this.dtDetails = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "TD.ID,T.BillNo as KOTNO,T.TableIDNo,"
                + "TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,TD.IGSTPer AS VATPER,TD.IGSTAmt AS VATAMT,"
                + "(TD.CGSTAmt+TD.SGSTAmt+TD.IGSTAmt+TD.Amount-td.DiscountAmount)AS TOTAL ,T.TableStatus", " T.TableIDNo=" + TblID.ToString() + " and T.TableStatus=0 "
                + "and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=1 and isbilled=0");
            dgvPurchase.DataSource = null;
            dgvPurchase.Refresh();
            // AfterDiscount starts empty (typed double). AfterDiscountCalculation fills it, and
            // RecalateTotal skips rows whose value is still empty.
            this.dtDetails.Columns.Add("AfterDiscount", typeof(double));
            TableBillTax.Keep(dtDetails);

            // With no unbilled lines, the grid stays unbound and shows nothing.
            if (dtDetails.Rows.Count > 0)
            {
                DataGridViewCheckBoxColumn chkBox = new TORRAVIO.Controls.DataGridViewCheckBoxColumn();
                dgvPurchase.Visible = true;
                this.dgvPurchase.DataSource = dtDetails;
                chkBox.Width = 45;
                chkBox.Name = "Check";
                // The unbound Check column is inserted at index 0 and hidden until button4_Click
                // shows it. Every positional index used elsewhere counts it: 1 ID, 2 KOTNO, 4
                // ItemID, 6 Qty, 7 Rate, 17 TOTAL, 19 AfterDiscount.
                dgvPurchase.Columns.Insert(0, chkBox);
                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Width = 35;
                dgvPurchase.Columns[5].Width = 200;
                dgvPurchase.Columns[6].Width = 35;


                // Hides the line ID, table ID, item ID and (below) TableStatus columns; the save
                // code still reads them by index.
                dgvPurchase.Columns[1].Visible = false;
                dgvPurchase.Columns[3].Visible = false;
                dgvPurchase.Columns[4].Visible = false;
                dgvPurchase.Columns[18].Visible = false;
                // Applies TableBillTax without writing its sums into the textboxes that were reset
                // above.
                this.ItemDiscountTotals(false);
                TableBillTax.Hide(dgvPurchase);

                // Columns 1 to 16 become read-only; TOTAL, TableStatus, AfterDiscount and the
                // Check column are not set here.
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
                try
                {

                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {

                        s = s + (Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value));
                        this.subtotal = this.subtotal + Convert.ToDouble(dgvPurchase.Rows[i].Cells[15].Value.ToString());
                        
                        cgst = Convert.ToDouble(cgst) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                        sgst = Convert.ToDouble(sgst) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                        vat = (Convert.ToDouble(vat) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAmt"].Value));

                    }
                    this.subtotal = 0;
                }
                catch (Exception r)
                {
                    // Any value in the loaded rows that cannot be converted ends here with a
                    // prompt to pick a table.
                    MessageBox.Show("PLEASE SELECT A TABLE");
                }
            }
        }

        /// <summary>
        /// Updates the customer's loyalty balance: stored points − redeemed + bill ×
        /// NUMBER_OF_RUPEE. Example: 100 − 20 + 500 × 0.01 = 85.00. Both branches write the value
        /// back.
        /// </summary>
        public void FillTotalPoints()
        {
            try
            {
                // Chooses which customer to credit: the number found or added through the points
                // panel, or else the one typed in mobileno, which this branch's counterpart then
                // stores in iCustomeMobileNo.
                if (iCustomeMobileNo != "")
                {
                    string totalpoints = string.Empty;
                    Double redeempoint = 0;
                    System.Data.DataTable dtbilltotal = new System.Data.DataTable();
                    System.Data.DataTable dtpoints = new System.Data.DataTable();
                    // Points earned are NUMBER_OF_RUPEE (column 1 of tblRoyalityPoint row 1) times
                    // the grand total in txtamt. The method must therefore run while txtamt still
                    // holds the saved bill's total; btnSave_Click calls it right after commit.
                    Double totalpurchasepoints = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1").Rows[0][1].ToString()) * Convert.ToDouble(this.txtamt.Text);
                    if (txtRedemPoint.Text != "") redeempoint = Convert.ToDouble(txtRedemPoint.Text);
                    // Reads the balance by mobile number; if no client has that number,
                    // totalpoints stays an empty string.
                    dtpoints = Util.SelectParticular("tblClient", "RedemPoint", "[ContactMobile]= '" + SqlText(iCustomeMobileNo) + "'");
                    if(dtpoints.Rows.Count>0)
                    { 
                        double dbpoints= Convert.ToDouble(dtpoints.Rows[0][0]);
                        if (txtRedemPoint.Text != "")
                        {
                            totalpoints = Math.Round(dbpoints - (redeempoint) + totalpurchasepoints, System.MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                        else
                        {
                            totalpoints = Math.Round(dbpoints + totalpurchasepoints, System.MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                    } 
                    // Runs through Inventory.Db with placeholders. This is outside the bill
                    // transaction, which is already committed when the method is called.
                    Inventory.Db.Run(db => db.Exec("Update tblClient set [RedemPoint] =? where [ContactMobile] = ?", totalpoints, iCustomeMobileNo));
                }
                else
                {
                    iCustomeMobileNo = this.mobileno.Text;
                    string totalpoints = string.Empty;
                    Double redeempoint = 0;
                    System.Data.DataTable dtbilltotal = new System.Data.DataTable();
                    System.Data.DataTable dtpoints = new System.Data.DataTable();
                    Double totalpurchasepoints = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1").Rows[0][1].ToString()) * Convert.ToDouble(this.txtamt.Text);
                    if (txtRedemPoint.Text != "") redeempoint = Convert.ToDouble(txtRedemPoint.Text);
                    dtpoints = Util.SelectParticular("tblClient", "RedemPoint", "[ContactMobile]= '" + SqlText(iCustomeMobileNo) + "'");
                    if (dtpoints.Rows.Count > 0)
                    {
                        double dbpoints = Convert.ToDouble(dtpoints.Rows[0][0]);
                        if (txtRedemPoint.Text != "")
                        {
                            totalpoints = Math.Round(dbpoints - (redeempoint) + totalpurchasepoints, System.MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                        else
                        {
                            totalpoints = Math.Round(dbpoints + totalpurchasepoints, System.MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                    }
                    // This branch writes the same result through Util.MultipleTransactions. A
                    // failure in either branch is swallowed by the empty catch, so it does not
                    // reach btnSave_Click's catch.
                    string setvalues = "Update tblClient set [RedemPoint] ='" + totalpoints + "' where [ContactMobile] = '" + SqlText(iCustomeMobileNo) + "'";
                    Util.MultipleTransactions(setvalues);
                }
            }
            catch (Exception r)
            { }
        }
        /// <summary>
        /// Replaces this window with a fresh blank copy (IDs 0, 0). ShowDialog is modal, so the
        /// call returns only when the new window closes. Code after R_efresh in a caller, including
        /// its finally block, runs only then.
        /// </summary>
        public void R_efresh()
        {
            Dispose();
            this.Close();
            SPLITfrmTableWiseSale fi = new SPLITfrmTableWiseSale(0, 0);
            fi.ShowDialog();
        }

        /// <summary>
        /// Writes the take-away bill's master row on tran. It then clears the customer's take-away
        /// flag, increments the bill counter for the payment type, closes the customer's pending
        /// take-away rows and sets the order's status to 3. Unlike insertTranmaster, it writes no
        /// table, waiter or serv value and does not check for Save mode.
        /// </summary>
        public void insertTakeTRansMaster()
        {
            {
                double dis = 0, disP = 0, disPoint = 0;
                int point = 0;
                if (this.txtRedemPoint.Text != "")
                    point = Convert.ToInt32(this.txtRedemPoint.Text);
                if (this.txtdisper.Text == "")
                    disP = 0;
                else
                    disP = Convert.ToInt32(this.txtdisper.Text);

                if (this.txtdisamt.Text == "")
                    dis = 0;
                else
                    dis = Convert.ToDouble(this.txtdisamt.Text);

                if (this.txtPointsAmount.Text == "")
                    disPoint = 0;
                else
                    disPoint = Convert.ToDouble(this.txtPointsAmount.Text);
                // SubTotal and GrandTotal both take txtamt. BillDate is parsed from txtdate, so an
                // empty or unreadable date throws and the save rolls back.
                string sqltext = "Insert into tblTranMaster(ID,BillNo,BillDate,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount,"
                  + "TakeAwayCustomerid,TakeAway,PointsApplied,disper,disamt,pointamt,bank,cheque_no,customer_name,customer_no) VALUES (" + this.tranid.ToString() + ",'" + SqlText(this.txtKOT.Text.Trim())
                  + "', '" + Convert.ToDateTime(this.txtdate.Text.Trim()).ToString() + "'," + Convert.ToDouble(this.txtamt.Text.Trim()).ToString() + "," + Convert.ToDouble(this.txtamt.Text.Trim()).ToString()
                  + ",3," + ClsUtility.LoginAutoID.ToString() + ",'" + Payment.ToString() + "','" + SqlText(this.txtCardNo.Text.Trim()) + "','" + SqlText(this.txtCardAmount.Text.Trim()) + "'," + ItakeAwayCustomerID.ToString() + ",0,"
                  + "" + point.ToString() + "," + disP.ToString() + "," + dis.ToString() + "," + disPoint.ToString() + ",'" + SqlText(this.bankname.Text) + "',"
                  + "'" + SqlText(this.chqueno.Text) + "','" + SqlText(this.customername.Text) + "','" + SqlText(this.mobileno.Text) + "')";
                Cmd = new OleDbCommand(sqltext, Util.CON);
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

                // Rows still flagged TakeAway 1 are the customer's pending orders that
                // showTakeAwaydata lists; setting them to 0 removes them from that list.
                Cmd = new OleDbCommand("update tblTranMaster set TakeAway=0 where TakeAwayCustomerid=" + ItakeAwayCustomerID.ToString() + " and TakeAway=1", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();

                // ICustomerMobile passes through SqlNumber, so it must be numeric; here it is used
                // as the tblOrderStatus ID.
                Cmd = new OleDbCommand("update tblOrderStatus set Status= 3 where ID=" + SqlNumber(this.ICustomerMobile), Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();

            }
        }

        /// <summary>
        /// Writes one tblTranDetail row per dgvPurchase line for the take-away bill, on tran. Cells
        /// are read by position (3 ItemID, 5 Qty, 6 Rate, 7 and 8 discount, 9 Amount, 2 KOT number,
        /// 1 KOT ID) and the taxes by name. IGST is written as 0, and unlike InsertDetails, no
        /// source line is flagged as billed.
        /// </summary>
        public void InsertTakeAwayDetails()
        {
            {
                for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
                {
                    int ItemID = Convert.ToInt32(this.dgvPurchase.Rows[i].Cells[3].Value.ToString());
                    int Qty = Convert.ToInt32(this.dgvPurchase.Rows[i].Cells[5].Value.ToString());
                    double Rate = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[6].Value.ToString());
                    double DiscountPer = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[7].Value.ToString());
                    double DiscountAmt = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[8].Value.ToString());
                    string amt = this.dgvPurchase.Rows[i].Cells[9].Value.ToString();
                    string Kot = this.dgvPurchase.Rows[i].Cells[2].Value.ToString();
                    string KotID = this.dgvPurchase.Rows[i].Cells[1].Value.ToString();
                    string CGSTPer = this.dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString();
                    string CGSTAmt = this.dgvPurchase.Rows[i].Cells["CGSTAmt"].Value.ToString();
                    string SGSTPer = this.dgvPurchase.Rows[i].Cells["SGSTPer"].Value.ToString();
                    string SGSTAmt = this.dgvPurchase.Rows[i].Cells["SGSTAMT"].Value.ToString();
                    Cmd = new OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt," +
                        "IGSTPer,IGSTAmt) VALUES (" + this.tranid.ToString() + "," + ItemID.ToString() + "," + Qty.ToString() + "," + Rate.ToString() + "," + DiscountPer.ToString() + "," + DiscountAmt.ToString() + "," + SqlNumber(amt) + ",'" + SqlText(Kot) + "'," +
                        "" + SqlNumber(KotID) + "," + SqlNumber(CGSTPer) + "," + SqlNumber(CGSTAmt) + "," + SqlNumber(SGSTPer) + "," + SqlNumber(SGSTAmt) + ",0,0)", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Saves the bill in one transaction and prints it. Validation runs first and also fixes
        /// tranid; SerialNo runs next, then BeginTransaction. lblCustomerName decides between the
        /// table path and the take-away path. Nothing is saved unless
        /// RedesignHooks.SaveBillWithoutAsking is true.
        /// </summary>
        private void btnSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // RedesignHooks.BlockVatOrder, given this window and the grid, can stop the save
            // before anything else runs.
            if (RedesignHooks.BlockVatOrder(this, dgvPurchase)) return;
            try
            { 
                string s = "";
                s = ValidateFields();
                // A non-zero CONTROLID means a save is already running; that case falls to the
                // else branch, which shows the validation text.
                if (s == "" && CONTROLID == 0)
                {
                    if (RedesignHooks.SaveBillWithoutAsking)
                    {
                        CONTROLID = 1;
                        // The bill number is chosen before the transaction opens. The counter it
                        // reads is only incremented inside insertTranmaster or
                        // insertTakeTRansMaster.
                        this.txtKOT.Text = SerialNo();
                        if (Util.CON.State == System.Data.ConnectionState.Closed) Util.CON.Open();
                        tran = Util.CON.BeginTransaction();
                        // ClaimInSave receives tranid and txtKOT by ref, along with the open
                        // transaction and the bill type, so both may change here after
                        // ValidateFields and SerialNo set them.
                        RedesignHooks.ClaimInSave(Util.CON, tran,
                            Payment == 0 ? 1 : 3, ref tranid, this.txtKOT);

                        // An empty customer label means a table bill;
                        // dataGridView1_CellDoubleClick fills the label when a take-away customer
                        // is chosen.
                        if (lblCustomerName.Text == "")
                        {
                            insertTranmaster();
                            // In Update mode the old detail rows are deleted before the current
                            // ones are written.
                            if (btnSave.Text == "&Update")
                            {
                                DeleteKOT();
                            }
                            InsertDetails();
                            // Commit comes before points, stock sync and printing, so a failure in
                            // those later steps leaves the bill saved.
                            tran.Commit();
                            FillTotalPoints();
                            Util.CON.Close();
                            TORRAVIO.Inventory.BillStock.SyncAfterBill(this);
                            // An equal split prints one copy per pax through Printdis; item-wise
                            // mode prints one bill per pax group through PrintITEMWISE.
                            if (splitflg == 1)
                                {
                                   
                                        Printdis();
                                    
                                   
                                }
                                else
                                {
                                    PrintITEMWISE();
                                }
                            // Reopens a blank window modally; this call does not return until that
                            // window closes.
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
                            tran.Commit();
                            FillTotalPoints();
                            Util.CON.Close();
                            TORRAVIO.Inventory.BillStock.SyncAfterBill(this);
                            // Take-away bills print a single copy through PrinterTakeAway.
                            PrinterTakeAway();
                            R_efresh();
                            // Runs only after the window opened by R_efresh has closed.
                            pnlTable.Visible = true;
                        }
                    }
                }
                else
                {
                    MessageBox.Show(s);
                }
            }
            catch (Exception ex)
            {
                // A transaction already committed (the failure came after Commit) is left as it is.
                if (tran != null)
                {
                    try { tran.Rollback(); } catch (InvalidOperationException) { }
                }
                MessageBox.Show(ex.ToString());
            }
            finally
            {
                // Reset even on failure so the next click can save. Like the rest of this block,
                // it runs only after any window opened by R_efresh has closed.
                CONTROLID = 0;
                Util.CON.Close();
            }
        }

        #region PrinterTakeAway()
        /// <summary>
        /// Prints the take-away bill: company header, customer details found by
        /// ItakeAwayCustomerID, one line per grid row and a tax sub-report. It reads the grid and
        /// the totals boxes, so it must run after the save while they still hold the saved bill.
        /// </summary>
        public void PrinterTakeAway()
        {
            System.Data.DataTable dtb = new DataTable();
            cryTakeAway cryTab = new cryTakeAway();
            CrySubSaleTax subsaletax = new CrySubSaleTax();
            // Company fields are taken by position from the first tblCompanyInfo row: 1 name, 4
            // phone, 5 address, 9 and 10 guide lines. An empty table makes Rows[0] throw.
            System.Data.DataTable dtComp = Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName" +
                ",FaxNo,gline1,gline2,Website as TinNo,Pincode", "1=1");
            string compName = dtComp.Rows[0].ItemArray[1].ToString();
            string compAdd = dtComp.Rows[0].ItemArray[5].ToString();
            string compMobNo = dtComp.Rows[0].ItemArray[4].ToString();
            string gline1 = dtComp.Rows[0].ItemArray[9].ToString();
            string gline2 = dtComp.Rows[0].ItemArray[10].ToString();
            double Total = 0;
            double cgstP = 0;
            double sgst = 0, cgst = 0;
            cryTab.ReportDefinition.ReportObjects["txtBillNo"].Text = this.txtKOT.Text.Trim();
            TextObject cname = (TextObject)cryTab.ReportDefinition.ReportObjects["txtCompanyName"];
            TextObject cadd = (TextObject)cryTab.ReportDefinition.ReportObjects["txtAddress"];
            TextObject cno = (TextObject)cryTab.ReportDefinition.ReportObjects["txtNumber"];
            TextObject gl1 = (TextObject)cryTab.ReportDefinition.ReportObjects["txtGuidLine1"];
            TextObject gl2 = (TextObject)cryTab.ReportDefinition.ReportObjects["txtGuidLine2"];
            cname.Text = compName;
            cadd.Text = compAdd;
            cno.Text = compMobNo;
            gl1.Text = gline1;
            gl2.Text = gline2;

            // The customer row must exist; Rows[0] below throws when the ID matches nothing.
            System.Data.DataTable dttablename = Util.SelectParticular("tblClient", "[MainName],[ContactMobile],[MainAddress2],[MainAddress1]", "ID=" + this.ItakeAwayCustomerID.ToString());

            TextObject tblname = (TextObject)cryTab.ReportDefinition.ReportObjects["txtCstName"];
            TextObject cno1 = (TextObject)cryTab.ReportDefinition.ReportObjects["txtContactNo"];
            TextObject add = (TextObject)cryTab.ReportDefinition.ReportObjects["txtAddressLine1"];
            TextObject add1 = (TextObject)cryTab.ReportDefinition.ReportObjects["txtAddressline2"];
            cryTab.ReportDefinition.ReportObjects["txtReedem"].Text = this.txtRedemPoint.Text;
            cryTab.ReportDefinition.ReportObjects["txtAmountPoints"].Text = this.txtPointsAmount.Text;
            tblname.Text = dttablename.Rows[0]["MainName"].ToString();
            cno1.Text = dttablename.Rows[0]["ContactMobile"].ToString();
            add.Text = dttablename.Rows[0]["MainAddress1"].ToString();
            add1.Text = dttablename.Rows[0]["MainAddress2"].ToString();

            DataTable dt = new DataTable();

            dt.Columns.Add("Description");
            dt.Columns.Add("Qty", typeof(int));
            dt.Columns.Add("Rate", typeof(double));
            dt.Columns.Add("Amount", typeof(double));
            for (int j = 0; j < this.dgvPurchase.Rows.Count; j++)
            {
                dt.Rows.Add();
                dt.Rows[dt.Rows.Count - 1]["Description"] = this.dgvPurchase.Rows[j].Cells["ItemName"].Value.ToString();
                dt.Rows[dt.Rows.Count - 1]["Qty"] = this.dgvPurchase.Rows[j].Cells["Qty"].Value.ToString();
                dt.Rows[dt.Rows.Count - 1]["Rate"] = this.dgvPurchase.Rows[j].Cells["Rate"].Value.ToString();
                dt.Rows[dt.Rows.Count - 1]["Amount"] = Convert.ToDouble(this.dgvPurchase.Rows[j].Cells["Qty"].Value.ToString()) * Convert.ToDouble(this.dgvPurchase.Rows[j].Cells["Rate"].Value.ToString());
                cgst = Convert.ToDouble(cgst) + Convert.ToDouble(dgvPurchase.Rows[j].Cells["CGSTAmt"].Value);
                sgst = Convert.ToDouble(sgst) + Convert.ToDouble(dgvPurchase.Rows[j].Cells["SGSTAmt"].Value);
                // cgstP sums Qty × Rate of the lines that carry CGST, giving the taxable base
                // quoted on the tax rows.
                if (Convert.ToDouble(this.dgvPurchase.Rows[j].Cells["CGSTAmt"].Value) > 0)
                {
                    cgstP = cgstP + Convert.ToDouble((this.dgvPurchase.Rows[j].Cells["Qty"].Value.ToString())) * Convert.ToDouble((this.dgvPurchase.Rows[j].Cells["Rate"].Value.ToString()));
                }
                Total = Total + Convert.ToDouble((this.dgvPurchase.Rows[j].Cells["Qty"].Value.ToString())) * Convert.ToDouble((this.dgvPurchase.Rows[j].Cells["Rate"].Value.ToString()));
            }
            
            System.Data.DataTable taxdet = Util.SelectParticular("tblTranDetail", "TaxName,TaxPer,iif(Sum(TaxAmount) is null,0,Sum(TaxAmount)) as TaxAmount" +
                ",iif(Sum(qty*rate)-sum(DiscountAmount) is null,0,Sum(qty*rate)-sum(DiscountAmount)) as Amount", "TranID=" + this.tranid.ToString() + " group by TaxName,TaxPer");
            System.Data.DataTable disdet = Util.SelectParticular("tblTranDetail", "DiscountPer,iif(Sum(DiscountAmount) is null,0,Sum(DiscountAmount)) as DiscountAmount" +
                " ,Sum(qty*rate) as Amount", "TranID=" + this.tranid.ToString() + "  group by DiscountPer" +
                " having  Sum(DiscountAmount)>0");
            System.Data.DataTable sercharge = Util.SelectParticular("tblTranDetail", "iif(Sum(ServiceCharges) is null,0,Sum(ServiceCharges)) as ServiceCharges" +
                ",iif(Sum(qty*rate) is null,0,Sum(qty*rate)) as Amount", "TranID=" + this.tranid.ToString() + " and ServiceCharges>0");
            System.Data.DataTable dt4 = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");

            DataTable dtg = new DataTable();
            dtg.Columns.Add("GrandTotal");
            dtg.Columns.Add("TaxName");
            dtg.Columns.Add("TaxAmount", typeof(double));
            // The net amount row uses txtTotalAMount, replacing the Total summed in the loop.
            Total = Convert.ToDouble(this.txtTotalAMount.Text);
            dtg.Rows.Add();
            double cgstre = 0;
            cgstre = Convert.ToDouble(GSTAMT.Text);
            dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "Net Amount Rs. ";
            dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = Total.ToString("0.00");
            // With discounts, each discount percentage gets a row, followed inside the loop by
            // CGST and SGST rows. Their base is the taxable amount less that discount; for
            // example, taxed lines of 300 with a discount of 30 show the base as 270.00.
            if (disdet.Rows.Count > 0)
            {
                for (int i = 0; i < disdet.Rows.Count; i++)
                {
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "Dis " + disdet.Rows[i]["DiscountPer"].ToString() + "% on " + disdet.Rows[i]["Amount"].ToString();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = disdet.Rows[i]["DiscountAmount"].ToString();
                    if (cgst > 0)
                    {
                        double damount = cgstP - Convert.ToDouble(disdet.Rows[i]["DiscountAmount"].ToString());
                        dtg.Rows.Add();
                        dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "CGST @ 9% on Rs. " + (damount).ToString("0.00");
                        dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = cgst.ToString("0.00");
                        dtg.Rows.Add();
                        dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SGST @ 9% on Rs. " + (damount).ToString("0.00");
                        dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = sgst.ToString("0.00");
                    }
                }
            }
            else
            {
                // Without discounts, the tax rows quote the net amount as their base.
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "CGST @ 9% on Rs. " + (Total).ToString("0.00");
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = cgst.ToString("0.00");
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SGST @ 9% on Rs. " + (Total).ToString("0.00");
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = sgst.ToString("0.00");
            }

            dtg.Rows.Add();
            // Math.Round without a mode rounds half to even, so a total of 250.5 prints as 250.00
            // and 251.5 as 252.00.
            dtg.Rows[dtg.Rows.Count - 1]["GrandTotal"] = (Math.Round(Convert.ToDouble(this.txtamt.Text.Trim()))).ToString("0.00");
            cryTab.SetDataSource(dt);
            cryTab.OpenSubreport("CrySubSaleTax.rpt").SetDataSource(dtg);
            cryTab.PrintToPrinter(1, false, 0, 10);
        }
        #endregion

        private void dgvPurchase_CellLeave(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            int rowindex = e.RowIndex;
        }

       

        private void btnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            R_efresh();
        }

        /// <summary>
        /// Enables Save and hides the card fields without touching Payment, so the last mode chosen
        /// (cash at start) is what gets saved.
        /// </summary>
        private void btnPayment_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            btnSave.IsEnabled = true;
            lblCardAmount.Visible = false;
            txtCardAmount.Visible = false;
            lblCardName.Visible = false;
            txtCardNo.Visible = false;
              
        }

        /// <summary>
        /// Card mode (Payment 1) shows the card box with its number and amount fields.
        /// </summary>
        private void btnCreditcard_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            btnSave.IsEnabled = true;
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
        /// Cash mode (Payment 0) hides the card and cheque inputs and moves focus to Save.
        /// </summary>
        private void btnCash_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            btnSave.IsEnabled = true;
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

        private void cmbwaiter_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void txtCardAmount_KeyPress(object sender, KeyPressEventArgs e)
        {

            // Accepts control keys, digits and '.'; the next check refuses a second '.', so after
            // "12." another '.' is dropped.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
            {
                e.Handled = true;
            }

            // only allow one decimal point
            if (e.KeyChar == '.' && (sender as System.Windows.Controls.TextBox).Text.IndexOf('.') > -1)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Lists closed table bills (TableStatus 1, TranType 3), newest first, for the view panel.
        /// The ID and table ID columns are hidden, but FIllTablewise reads them by index.
        /// </summary>
        private void fillsaledetails()
        {

            System.Data.DataTable dtkotDetails = Util.SelectParticular("tblTranMaster as T,tblTableName as TB", "T.ID,T.BillNo,T.BillDate,T.TableIDNo,T.GRANDTOTAL AS TOTAL,TB.TableName", "T.TableStatus=1 and T.TableIDNo=TB.ID and T.TranType=3 order by T.ID desc");
            dgvKotdetails.DataSource = dtkotDetails;
            dgvKotdetails.Columns[0].Visible = false;
            dgvKotdetails.Columns[3].Visible = false;
        }

        /// <summary>
        /// Reloads a saved table bill for viewing. The selected dgvKotdetails row gives tranid,
        /// bill number and table. The master row then restores totals, discount, points, payment
        /// details and customer, and the detail rows refill dgvPurchase. Save is disabled at the
        /// end.
        /// </summary>
        public void FIllTablewise()
        {
            double cgstd = 0, sgstd = 0, vatd = 0;
            DataTable dttablewise;
            // With an empty list, tranid keeps its previous value, so the bill loaded before is
            // loaded again.
            if (dgvKotdetails.Rows.Count > 0)
            {
                int rowIndex = dgvKotdetails.SelectedCells[0].RowIndex;
                this.tranid = Convert.ToInt32(dgvKotdetails.Rows[rowIndex].Cells[0].Value.ToString());
                this.txtKOT.Text = dgvKotdetails.Rows[rowIndex].Cells[1].Value.ToString();
                this.TblID = Convert.ToInt32(dgvKotdetails.Rows[rowIndex].Cells[3].Value.ToString());
            }
            // Moving the panel far off screen is how it is hidden; btnview_Click brings it back to
            // y 32.
            pnlkotdetails.Location = new System.Drawing.Point(290, 32000);
            this.dgvKotdetails.DataSource = null;
            dttablewise = Util.SelectParticular("tblTranMaster", "*", "ID=" + this.tranid.ToString());
            if (dttablewise.Rows.Count > 0)
            {
                System.Data.DataTable dtmaster = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "  T.ID,TD.KOTNO as KOTNO," +
                "T.TableIDNo,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,"
                + "TD.IGSTPer AS VATPER,TD.IGSTAmt AS VATAMT,(TD.CGSTAmt+TD.SGSTAmt+TD.IGSTAmt+TD.Amount-TD.DiscountAmount)AS TOTAL ,T.TableStatus,T.PointsApplied", "TD.Tranid=" + this.tranid.ToString() + " " +
                "and T.TableStatus=1 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=3 ");
                this.dgvPurchase.DataSource = dtmaster;
                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Visible = false;
                dgvPurchase.Columns[3].Visible = false;
                dgvPurchase.Columns[15].Visible = false;
                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Visible = false;
                this.txtKOT.Text = dttablewise.Rows[0]["BillNo"].ToString();
                this.txtdate.Text = dttablewise.Rows[0]["BillDate"].ToString();
                this.cmbwaiter.SelectedValue = Convert.ToInt32(dttablewise.Rows[0]["WaiterID"].ToString());
                this.txtamt.Text = dttablewise.Rows[0]["GrandTotal"].ToString();
                txtTotalAMount.Text = dttablewise.Rows[0]["subtotal"].ToString();
                
                txtRedemPoint.Text = dttablewise.Rows[0]["PointsApplied"].ToString();
                txtdisper.Text = dttablewise.Rows[0]["disper"].ToString();
                txtdisamt.Text = dttablewise.Rows[0]["disamt"].ToString();
                txtPointsAmount.Text = dttablewise.Rows[0]["pointamt"].ToString();

                    // Payment 3 restores the cheque box and 1 the card box; other modes show
                    // neither.
                    Payment = Convert.ToInt32(dttablewise.Rows[0]["PaymentMode"].ToString());
                    if (Payment == 3)
                    {
                        CHEQUEBOX.Visible = true;
                        bankname.Text = dttablewise.Rows[0]["bank"].ToString();
                        chqueno.Text = dttablewise.Rows[0]["cheque_no"].ToString();
                    }
                    else if (Payment == 1)
                    {
                        CREDITBOX.Visible = true;
                        this.txtCardAmount.Text = dttablewise.Rows[0]["CARDAMOUNT"].ToString();
                        this.txtCardNo.Text = dttablewise.Rows[0]["CARDNO"].ToString();
                    }
                    mobileno.Text = dttablewise.Rows[0]["customer_no"].ToString();
                    customername.Text = dttablewise.Rows[0]["customer_name"].ToString();
                    SERV.Text = dttablewise.Rows[0]["serv"].ToString();
                    // The service GST box is recomputed as 5 percent of the stored charge; a
                    // stored 40 gives 2.
                    servgst.Text = (Convert.ToDouble(dttablewise.Rows[0]["serv"].ToString()) * 5 / 100).ToString();
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    cgstd = (Convert.ToDouble(cgstd) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value));
                    sgstd = (Convert.ToDouble(sgstd) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value));
                    vatd = (Convert.ToDouble(vatd) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAmt"].Value));
                }

                GSTAMT.Text = Math.Round((Convert.ToDouble(cgstd) + Convert.ToDouble(sgstd)),
                                System.MidpointRounding.AwayFromZero).ToString("0.00");
                VATAMOUNT.Text = Math.Round(Convert.ToDouble(vatd),
                                System.MidpointRounding.AwayFromZero).ToString("0.00");

                this.btnSave.IsEnabled = false;
            }
        }

        /// <summary>
        /// tblGrid records which list was filled last, so the double click loads a table bill or a
        /// take-away bill to match.
        /// </summary>
        private void dgvKotdetails_DoubleClick(object sender, System.EventArgs e)
        {
            if (this.tblGrid == 1)
            {
                FIllTablewise();
            }
            else
            {
                FIllTakeAwayData();
            }
        }
        /// <summary>
        /// Reloads a saved take-away bill like FIllTablewise, but selects detail rows by TakeAway
        /// 0. After the stored values are set, txtTotalAMount is overwritten with the grand total
        /// minus GST, and txtdisamt with the sum of the line discounts. For example, a grand total
        /// of 525 with GST 25 shows 500.
        /// </summary>
        public void FIllTakeAwayData()
        {
            double cgst1 = 0, sgst1 = 0, disamt = 0;
            DataTable dttablewise;
            if (dgvKotdetails.Rows.Count > 0)
            {
                int rowIndex = dgvKotdetails.SelectedCells[0].RowIndex;
                this.tranid = Convert.ToInt32(dgvKotdetails.Rows[rowIndex].Cells[0].Value.ToString());
                this.txtKOT.Text = dgvKotdetails.Rows[rowIndex].Cells[1].Value.ToString();
            }
            pnlkotdetails.Location = new System.Drawing.Point(290, 32000);
            this.dgvKotdetails.DataSource = null;
            dttablewise = Util.SelectParticular("tblTranMaster", "*", "ID=" + this.tranid.ToString());
            if (dttablewise.Rows.Count > 0)
            {
                System.Data.DataTable dtmaster = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "T.ID,TD.KOTNO as KOTNO," +
                "TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt," +
                "(TD.CGSTAmt+TD.SGSTAmt+TD.Amount-TD.DiscountAmount)AS TOTAL,[PointsApplied]", "TD.Tranid=" + this.tranid.ToString() + " " +
                "and T.TakeAway=0 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=3");
                string CmbValues = string.Empty;
                this.dgvPurchase.DataSource = dtmaster;
                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Visible = false;
                dgvPurchase.Columns[1].Visible = false;
                // Rows[0] requires the bill to have at least one detail line.
                txtRedemPoint.Text = dtmaster.Rows[0]["PointsApplied"].ToString();
                txtdisper.Text = dtmaster.Rows[0]["DiscountPer"].ToString();
                this.txtKOT.Text = dttablewise.Rows[0]["BillNo"].ToString();
                this.txtCardAmount.Text = dttablewise.Rows[0]["CARDAMOUNT"].ToString();
                this.txtCardNo.Text = dttablewise.Rows[0]["CARDNO"].ToString();
                this.txtdate.Text = dttablewise.Rows[0]["BillDate"].ToString();
                // insertTakeTRansMaster writes no WaiterID. A null there reaches fillCmb as an
                // empty string, which shows NONE.
                CmbValues = Convert.ToString(dttablewise.Rows[0]["WaiterID"]);
                fillCmb(CmbValues);
                this.txtamt.Text = dttablewise.Rows[0]["GrandTotal"].ToString();
                txtTotalAMount.Text = dttablewise.Rows[0]["subtotal"].ToString();
                txtRedemPoint.Text = dttablewise.Rows[0]["PointsApplied"].ToString();
                txtdisper.Text = dttablewise.Rows[0]["disper"].ToString();
                txtdisamt.Text = dttablewise.Rows[0]["disamt"].ToString();
                txtPointsAmount.Text = dttablewise.Rows[0]["pointamt"].ToString();

                for (int i = 0; i < dtmaster.Rows.Count; i++)
                {
                    disamt += Convert.ToDouble(dtmaster.Rows[i]["DiscountAmount"].ToString());
                }


                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    cgst1 = (Convert.ToDouble(cgst1) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value));
                    sgst1 = (Convert.ToDouble(sgst1) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value));
                }

                GSTAMT.Text = Math.Round((Convert.ToDouble(cgst1) + Convert.ToDouble(sgst1)),
                    System.MidpointRounding.AwayFromZero).ToString("0.00");
                this.btnSave.IsEnabled = false;
                txtTotalAMount.Text = (Convert.ToDouble(txtamt.Text) - Convert.ToDouble(GSTAMT.Text)).ToString();
                this.txtdisamt.Text = disamt.ToString();
            }
        }

        /// <summary>
        /// Selects the waiter by ID, or shows NONE and locks the combo when the bill has no waiter.
        /// </summary>
        public void fillCmb(string CmbValues)
        {
            if (CmbValues != "")
            {
                this.cmbwaiter.SelectedValue = Convert.ToInt32(CmbValues);
            }
            else
            {
                this.cmbwaiter.Text = "NONE";
                cmbwaiter.IsEnabled = false;
            }
        }

        /// <summary>
        /// Shows the saved-bill panel and locks the payment buttons, table panel and redeem button.
        /// Hiding the panel again with button1 does not unlock them.
        /// </summary>
        private void btnview_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            pnlkotdetails.Location = new System.Drawing.Point(290, 32);
            btnCash.IsEnabled = false;
            btnCreditcard.IsEnabled = false;
            pnlTable.IsEnabled = false;
            btnReddem.Visible = false;
        }

        private void button1_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            pnlkotdetails.Location = new System.Drawing.Point(290, 32000);
        }

        /// <summary>
        /// Shows an existing bill when the constructor received a non-zero ID, matching both the ID
        /// and the TranType passed as TID. The grid lists its lines with item group names, and
        /// Save, payment, view and refresh are disabled, so this mode only displays.
        /// </summary>
        private void viewdetails()
        {
            if (this.tranid != 0)
            {
                System.Data.DataTable dttablewise = Util.SelectParticular("tblTranMaster", "*", "ID=" + this.tranid.ToString()
                    + " and Trantype=" + this.TrancId.ToString());
                if (dttablewise.Rows.Count > 0)
                {
                    string CmbValues = string.Empty;
                    this.txtKOT.Text = dttablewise.Rows[0]["BillNo"].ToString();
                    this.txtdate.Text = dttablewise.Rows[0]["BillDate"].ToString();
                    CmbValues = Convert.ToString(dttablewise.Rows[0]["WaiterID"]);
                    fillCmb(CmbValues);
                    this.txtamt.Text = dttablewise.Rows[0]["GrandTotal"].ToString();
                    System.Data.DataTable dt = Util.SelectParticular("tblTranDetail as TD,tblItem as I ,tblGroup as G", "I.GroupID,G.GroupName," +
                        "TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.TaxName,TD.TaxPer,TD.TaxAmount,TD.ServiceCharges,TD.Amount", "TD.ItemID=I.ID and I.groupid=G.id "
                        + "and TD.Tranid=" + this.tranid.ToString());
                    this.dgvPurchase.DataSource = dt;
                    dgvPurchase.Columns[0].Visible = false;
                    dgvPurchase.Columns[2].Visible = false;
                    this.btnSave.IsEnabled = false;
                    this.btnCash.IsEnabled = false;
                    this.btnCreditcard.IsEnabled = false;
                    this.btnview.IsEnabled = false;
                    this.btnRefresh.IsEnabled = false;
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

        public void FillKotNo()
        {
            System.Data.DataTable dtbillno = new System.Data.DataTable();
            da = new OleDbDataAdapter("Select Max(BillNo) from tblTranMaster", Util.CON);
            da.Fill(dtbillno);
            // The stored maximum BillNo is parsed as Int16, so only plain numbers up to 32767
            // work; letters throw FormatException and larger values throw OverflowException.
            this.txtKOT.Text = (Convert.ToInt16(dtbillno.Rows[0].ItemArray[0].ToString()) + 1).ToString();
        }

        /// <summary>
        /// Picks a take-away customer from the order list. The ID, order value and name fill the
        /// fields that switch btnSave_Click to the take-away path. The pending lines then load, and
        /// the waiter is fixed to NONE.
        /// </summary>
        private void dataGridView1_CellDoubleClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            IFlag = 1;
            ItakeAwayCustomerID = Convert.ToInt16(dataGridView1.Rows[e.RowIndex].Cells[1].Value.ToString());
            ICustomerMobile = dataGridView1.Rows[e.RowIndex].Cells[2].Value.ToString();
            this.lblCustomerName.Text = dataGridView1.Rows[e.RowIndex].Cells[4].Value.ToString();
            showTakeAwaydata();
            this.pnlCustomerdata.Visible = false;
            cmbwaiter.Text = "NONE";
            cmbwaiter.IsEnabled = false;
        }

        private void showTakeAwaydata()
        {
            double cgst1 = 0, sgst1 = 0, totamt = 0;
            // Pending take-away lines are those of TranType 1 masters still flagged TakeAway 1 for
            // this customer.
            DataTable dt = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "T.ID,T.BillNo as KOTNO,TD.ItemID,I.ItemName,"
                + "TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,"
                + "(TD.CGSTAmt+TD.SGSTAmt+TD.Amount-td.DiscountAmount)AS TOTAL ", "T.TakeAwayCustomerid=" + this.ItakeAwayCustomerID.ToString()
                + " and T.ID=TD.TranID and  T.TakeAway = 1 and TD.ItemID=I.ID and T.TranType=1");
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
                        totamt = totamt + (Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Rate"].Value));
                        this.subtotal = this.subtotal + Convert.ToDouble(dgvPurchase.Rows[i].Cells[14].Value.ToString());
                        cgst1 = Convert.ToDouble(cgst1) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                        sgst1 = Convert.ToDouble(sgst1) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);

                    }
                    GSTAMT.Text = Math.Round((Convert.ToDouble(cgst1) + Convert.ToDouble(sgst1)),
                        System.MidpointRounding.AwayFromZero).ToString("0.00");
                    // Totals come from the sums above; a conversion failure is swallowed and
                    // leaves the earlier text in place.
                    this.txtamt.Text = Math.Round(Convert.ToDouble(this.subtotal),
                        System.MidpointRounding.AwayFromZero).ToString("0.00");
                    txtTotalAMount.Text = totamt.ToString();
                    this.subtotal = 0;
                }
                catch (Exception ex)
                { }
            }
        }

        /// <summary>
        /// Lists customers whose order status is 2, joining orders to clients by mobile number.
        /// </summary>
        public void Fillgridview()
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            string sqlStatement = "Select tc.ID,td.ID,td.Order,tc.MainName as Name,tc.ContactMobile as ContactNo from tblClient as tc,tblOrderStatus as td " +
                " where td.Status=2 and td.Customer_mobile=tc.ContactMobile";
            da = new OleDbDataAdapter(sqlStatement, Util.CON);
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                dataGridView1.DataSource = dt;
                dataGridView1.Columns[1].Visible = false;
                dataGridView1.Columns[2].Visible = false;
                // Moves the first column to display position 5.
                dataGridView1.Columns[0].DisplayIndex = 5;
            }
        }

        private void btnTakeAwayList_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Fillgridview();
            this.pnlCustomerdata.Visible = true;
            this.pnlTable.Visible = false;
        }

        /// <summary>
        /// Handles changes to the discount percentage. On a bill not yet numbered (txtKOT empty), a
        /// value strictly between 0 and 100 recalculates with the discount, while 0 or 100 and
        /// above change nothing. On a numbered bill, any change clears the discount amount and
        /// recalculates without a discount. Non-numeric text throws, and the catch rethrows it.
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
                        if ((Convert.ToDouble(txtdisper.Text.Trim()) > 0) && (Convert.ToDouble(txtdisper.Text.Trim()) < 100))
                        {
                            AfterDiscountCalculation();
                        }
                    }
                }
                else
                {
                    this.txtdisamt.Clear();
                    CalculateEMpty();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        double disper = 0;
        private double AfterDisAmount = 0;
        private double tempDis = 0;
        /// <summary>
        /// Spreads the percentage in disper over every line. Each line's discount is Qty × Rate ×
        /// disper / 100, written to DiscountAmount, DiscountPer and AfterDiscount, and the sum goes
        /// to txtdisamt. Example: 2 × 150 at 10 percent gives a discount of 30 and AfterDiscount
        /// 270.00. RecalateTotal then recomputes taxes on the discounted amounts.
        /// </summary>
        private void AfterDiscountCalculation()
        {
            totamt = 0;
            disAmt = 0;
            this.dispercentage = disper;
            tempDis = 0;
            // txtdisamt briefly shows the current grand total; the line after the loop replaces it
            // with the summed discount.
            this.tempDis = this.tempDis + Convert.ToDouble(txtamt.Text.Trim());
            this.txtdisamt.Text = tempDis.ToString("0.00");
            for (int r = 0; r < this.dgvPurchase.Rows.Count; r++)
            {
                if (txtdisper.Text.Trim() != "")
                {
                    this.disAmt = disAmt + (Convert.ToInt32(dgvPurchase.Rows[r].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[r].Cells["Rate"].Value) * disper / 100);
                }
                double discost = Convert.ToInt32(dgvPurchase.Rows[r].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[r].Cells["Rate"].Value) * disper / 100;
                dgvPurchase.Rows[r].Cells["DiscountAmount"].Value = discost.ToString();
                dgvPurchase.Rows[r].Cells["DiscountPer"].Value = this.txtdisper.Text;
                dgvPurchase.Rows[r].Cells["AfterDiscount"].Value = ((Convert.ToInt32(dgvPurchase.Rows[r].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[r].Cells["Rate"].Value)) - discost).ToString("0.00");
            }
            // Taxes and totals must be recomputed after AfterDiscount changes, because
            // RecalateTotal reads that column.
            RecalateTotal();
            this.txtdisamt.Text = this.disAmt.ToString();
            this.ItemDiscountTotals(true);
        }

        /// <summary>
        /// Recomputes taxes and totals from the AfterDiscount column. Each line's CGST, SGST and
        /// VAT amount is AfterDiscount × rate / 100, written back to the grid. txtTotalAMount gets
        /// the summed AfterDiscount, and txtamt that sum plus taxes, less any redeemed points.
        /// Example: 270 at 2.5 + 2.5 percent gives 6.75 each and 283.50.
        /// </summary>
        public void RecalateTotal()
        {
            SERV.Text = "0";
            servgst.Text = "0";
            try
            {
                double subtot = 0;
                double cgstcal = 0, vatcal = 0;
                double total = 0;
                for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
                {
                    // Rows whose AfterDiscount is still empty add nothing to any total.
                    if (this.dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString().Trim() != "")
                    {
                        this.subtotal = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString());
                        double va = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["CGSTPer"].Value) / 100;
                        double va1 = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["SGSTPer"].Value) / 100;
                        double vat = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;
                        vatcal = vatcal + vat;
                        cgstcal = (cgstcal + va + va1);
                        this.dgvPurchase.Rows[i].Cells["CGSTAmt"].Value = va;
                        this.dgvPurchase.Rows[i].Cells["SGSTAmt"].Value = va1;
						this.dgvPurchase.Rows[i].Cells["VATAMT"].Value = vat; 
						subtot = subtot + subtotal;
                    }
                }
                this.txtTotalAMount.Text = subtot.ToString();
                total = subtot + cgstcal + vatcal;
                if (txtRedemPoint.Text == "")
                {
                    double sc = Math.Round(Convert.ToDouble(((Convert.ToDouble(txtTotalAMount.Text) * 0) / 100).ToString()), 2);
                    double scgst = Math.Round((sc * 5) / 100, 2);
                    SERV.Text = sc.ToString();
                    servgst.Text = scgst.ToString();
                    this.txtamt.Text = Math.Round(Convert.ToDouble(total + sc + scgst), System.MidpointRounding.AwayFromZero).ToString("0.00");
                    
                }
                else
                {
                    System.Data.DataTable dtbilltotal = new System.Data.DataTable();
                    // Redeemed points are valued at NUMBER_OF_POINT each; 20 points at 0.5 take 10
                    // off the total.
                    double totalpoints = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT", "ID = 1").Rows[0][0]);
                    double totalamount = total - ((Convert.ToDouble(txtRedemPoint.Text) * totalpoints));
                    double sc = Math.Round(Convert.ToDouble(((Convert.ToDouble(txtTotalAMount.Text) * 0) / 100).ToString()), 2);
                    double scgst = Math.Round((sc * 5) / 100, 2);

                    SERV.Text = sc.ToString();
                    servgst.Text = scgst.ToString();
                    this.txtamt.Text = Math.Round(Convert.ToDouble(totalamount + sc + scgst), System.MidpointRounding.AwayFromZero).ToString("0.00");
                }
                
                // GSTAMT holds the unrounded CGST plus SGST sum.
                GSTAMT.Text = cgstcal.ToString();
                this.VATAMOUNT.Text = Math.Round(Convert.ToDouble(vatcal),
                    System.MidpointRounding.AwayFromZero).ToString("0.00");
                    
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Same recalculation over dataGridView2, which shows the pax groups in dt1, but without
        /// writing line taxes back. button7_Click calls it after moving lines from a discounted
        /// bill.
        /// </summary>
        public void RecalateTotalitemwise()
        {
            SERV.Text = "0";
            servgst.Text = "0";
            subtotal = 0;
            try
            {
                double subtot = 0;
                double cgstcal = 0, vatcal=0;
                double total = 0;
                for (int i = 0; i < this.dataGridView2.Rows.Count - 1; i++)
                {
                    if (this.dataGridView2.Rows[i].Cells["AfterDiscount"].Value.ToString().Trim() != "")
                    {
                        this.subtotal = Convert.ToDouble(this.dataGridView2.Rows[i].Cells["AfterDiscount"].Value.ToString());
                        double va = Convert.ToDouble(this.dataGridView2.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(this.dataGridView2.Rows[i].Cells["CGSTPer"].Value) / 100;
                        double va1 = Convert.ToDouble(this.dataGridView2.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(this.dataGridView2.Rows[i].Cells["SGSTPer"].Value) / 100;
						double vat = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;     
						cgstcal = (cgstcal + va + va1);
                        vatcal = (vatcal + vat);
                        subtot = subtot + subtotal;
                    }
                }
                this.txtTotalAMount.Text = subtot.ToString();
                total = subtot + cgstcal+vatcal;
                if (txtRedemPoint.Text == "")
                {
                    double sc = Math.Round(Convert.ToDouble(((Convert.ToDouble(txtTotalAMount.Text) * 0) / 100).ToString()), 2);
                    double scgst = Math.Round((sc * 5) / 100, 2);

                    SERV.Text = sc.ToString();
                    servgst.Text = scgst.ToString();
                    this.txtamt.Text = Math.Round(Convert.ToDouble(total + sc + scgst), System.MidpointRounding.AwayFromZero).ToString("0.00");
                    
                }
                else
                {
                     System.Data.DataTable dtbilltotal = new System.Data.DataTable();
                    double totalpoints = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT", "ID = 1").Rows[0][0]);
                    double totalamount = total - ((Convert.ToDouble(txtRedemPoint.Text) * totalpoints));
                    double sc = Math.Round(Convert.ToDouble(((Convert.ToDouble(txtTotalAMount.Text) * 0) / 100).ToString()), 2);
                    double scgst = Math.Round((sc * 5) / 100, 2);

                    SERV.Text = sc.ToString();
                    servgst.Text = scgst.ToString();
                    this.txtamt.Text = Math.Round(Convert.ToDouble(totalamount + sc + scgst), System.MidpointRounding.AwayFromZero).ToString("0.00");
                }

                GSTAMT.Text = cgstcal.ToString();
                this.VATAMOUNT.Text = Math.Round(Convert.ToDouble(vatcal),
                    System.MidpointRounding.AwayFromZero).ToString("0.00");
            }
            catch (Exception ex)
            { }
        }

        /// <summary>
        /// Recomputes everything without a discount. Taxes come from each line's Amount column;
        /// DiscountPer, DiscountAmount and AfterDiscount are set to "0" on every line;
        /// txtTotalAMount gets the summed Qty × Rate. txtdisper_TextChanged calls it when the
        /// discount changes on an already numbered bill.
        /// </summary>
        public void CalculateEMpty()
        {
            SERV.Text = "0";
            servgst.Text = "0";
            try
            {
                double total = 0; double cgst = 0, vatcal = 0;
                for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
                {
                    int total1 = (Convert.ToInt32(this.dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToInt16(this.dgvPurchase.Rows[i].Cells["Rate"].Value));
                    double va = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Amount"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["CGSTPer"].Value) / 100;
                    double va1 = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Amount"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["SGSTPer"].Value) / 100;
                    double vat = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["Amount"].Value) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;
                    vatcal = vatcal + vat;
                    cgst = (cgst + va + va1);
                    this.dgvPurchase.Rows[i].Cells["CGSTAmt"].Value = va;
                    this.dgvPurchase.Rows[i].Cells["SGSTAmt"].Value = va1;
                    this.dgvPurchase.Rows[i].Cells["VATAMT"].Value = vat;
                    string va11 = "0";
                    dgvPurchase.Rows[i].Cells["AfterDiscount"].Value = va11;
                    dgvPurchase.Rows[i].Cells["DiscountPer"].Value = va11;
                    dgvPurchase.Rows[i].Cells["DiscountAmount"].Value = va11;
                    total = total + total1;
                }
                GSTAMT.Text = Math.Round((Convert.ToDouble(cgst)),
                    System.MidpointRounding.AwayFromZero).ToString("0.00");
                VATAMOUNT.Text = Math.Round(Convert.ToDouble(vatcal),System.MidpointRounding.AwayFromZero).ToString("0.00");
                    this.txtTotalAMount.Text = total.ToString();
                if (txtRedemPoint.Text == "")
                {
                    double sc = Math.Round(Convert.ToDouble(((Convert.ToDouble(txtTotalAMount.Text)*0)/100).ToString()),2);
                    double scgst = Math.Round((sc * 5) / 100,2);
                    double gstAmt = Convert.ToDouble(GSTAMT.Text);

                    SERV.Text = sc.ToString();
                    servgst.Text = scgst.ToString();
                    this.txtamt.Text = Math.Round(Convert.ToDouble(total + sc + scgst +gstAmt+vatcal), System.MidpointRounding.AwayFromZero).ToString("0.00");
                    
                }
                else
                {
                    System.Data.DataTable dtbilltotal = new System.Data.DataTable();
                    double totalpoints = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT", "ID = 1").Rows[0][0]);
                    double totalamount = total + cgst+vatcal - ((Convert.ToDouble(txtRedemPoint.Text) * totalpoints));
                    double gstAmt = Convert.ToDouble(GSTAMT.Text);

                    double sc = Math.Round(Convert.ToDouble(((Convert.ToDouble(txtTotalAMount.Text) * 0) / 100).ToString()), 2);
                    double scgst = Math.Round((sc * 5) / 100, 2);

                    SERV.Text = sc.ToString();
                    servgst.Text = scgst.ToString();
                    this.txtamt.Text = Math.Round(Convert.ToDouble(totalamount + sc + scgst +gstAmt+vatcal), System.MidpointRounding.AwayFromZero).ToString("0.00");
                }
            }
            catch (Exception ex)
            { }
            // Runs after the catch, so TableBillTax still adjusts the figures when the loop failed
            // part way.
            this.ItemDiscountTotals(true);
        }

        /// <summary>
        /// Accepts control keys, digits and '.'.
        /// </summary>
        private void txtdisper_KeyPress(object sender, KeyPressEventArgs e)
        {

            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// A click in column 0 closes this window and opens the KOT window for that order. The
        /// customer ID is read as Int16 from column 1 and the order ID from column 2.
        /// </summary>
        private void dataGridView1_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == 0)
            {
                short custID = Convert.ToInt16(dataGridView1.Rows[e.RowIndex].Cells[1].Value);
                int iOrderID = Convert.ToInt32(dataGridView1.Rows[e.RowIndex].Cells[2].Value);
                string i_teor = dataGridView1.Rows[e.RowIndex].Cells[3].Value.ToString();
                frmKot frmKOT = new frmKot(custID, iOrderID, i_teor);
                this.Close();
                Dispose();
                frmKOT.ShowDialog();
            }
        }

        private void cmbDelivaryType_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        private void tableLayoutPanel1_Paint(object sender, EventArgs e)
        {
        }

        private void label11_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The name and contact boxes are kept exclusive: ticking one unticks the other.
        /// </summary>
        private void chkByName_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (chkByName.IsChecked.GetValueOrDefault())
            {
                chkContactNo.IsChecked = false;
            }
        }

        private void panel2_Paint(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Filters the bound table through its DefaultView with a LIKE on Name or ContactNo. With
        /// neither box ticked nothing is filtered, and an empty grid shows a message instead.
        /// </summary>
        private void txtFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (chkByName.IsChecked.GetValueOrDefault())
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    (dataGridView1.DataSource as System.Data.DataTable).DefaultView.RowFilter = string.Format("Name LIKE '%{0}%'", txtFilter.Text);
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
                    (dataGridView1.DataSource as System.Data.DataTable).DefaultView.RowFilter = string.Format("ContactNo LIKE '%{0}%'", txtFilter.Text);
                }
                else
                {
                    MessageBox.Show("NO DATA AVAILABLE");
                    return;
                }
            }
        }

        private void chkContactNo_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (chkContactNo.IsChecked.GetValueOrDefault())
            {
                chkByName.IsChecked = false;
            }
        }

        private void btnHide_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.pnlCustomerdata.Visible = false;
            this.pnlTable.Visible = true;
        }

        private void chkTakeAway_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (chkTakeAway.IsChecked.GetValueOrDefault())
            {
                chkTableWise.IsChecked = false;
                this.FillTakeAwayGrid();
                this.tblGrid = 0;
            }
        }
        public void FillTakeAwayGrid()
        {

            System.Data.DataTable dtkotDetails = Util.SelectParticular("tblTranMaster as T,tblClient as CL", "T.ID,T.BillNo,T.BillDate,T.GRANDTOTAL AS TOTAL," +
                "CL.MainName as Name,CL.ContactMobile", "T.TakeAway=0 and T.TakeAwayCustomerid=CL.ID and t.TranType=3  order by T.ID desc");
            dgvKotdetails.DataSource = dtkotDetails;
            dgvKotdetails.Columns[0].Visible = false;
            dgvKotdetails.Columns[3].Visible = false;
        }

        private void chkTableWise_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (chkTableWise.IsChecked.GetValueOrDefault())
            {
                chkTakeAway.IsChecked = false;
                fillsaledetails();
                this.tblGrid = 1;
            }
        }

        private void txtKOT_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// In contact mode only digits, control keys and '.' pass. In name mode only letters,
        /// control keys and '.' pass, so a space cannot be typed into a name search.
        /// </summary>
        private void txtFilter_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (chkContactNo.IsChecked.GetValueOrDefault())
            {
                if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
                {
                    e.Handled = true;
                }
            }
            else
            {
                if (!char.IsControl(e.KeyChar) && !char.IsLetter(e.KeyChar) && (e.KeyChar != '.'))
                {
                    e.Handled = true;
                }
            }
        }

        private void KeyBoard_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Closes the points panel, clears the search box and returns to the first tab.
        /// </summary>
        private void btnCloseCoupon_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            txtMobileNumber.Clear();
            tabControl1.SelectedIndex = 0;
            pnlRedemCoupon.Visible = false;
            panel1.IsEnabled = true;
        }

        /// <summary>
        /// Searches tblClient by mobile number. A match fills the customer fields and previous
        /// points, stores the number for FillTotalPoints and opens tab 1 for redemption. No match
        /// opens tab 2 to add the customer.
        /// </summary>
        private void btnSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Data.DataTable dt1 = new System.Data.DataTable();
            da = new OleDbDataAdapter("select ID,MainName,ContactMobile,RedemPoint as [value]  from tblClient " +
                " where [ContactMobile]='" + SqlText(txtMobileNumber.Text) + "'", Util.CON);
            da.Fill(dt1);
            if (dt1.Rows.Count > 0)
            {
                dgvCustomerDetails.Visible = true;
                this.dgvCustomerDetails.DataSource = dt1;
                this.dgvCustomerDetails.Columns[0].Visible = false;
                iCustomeMobileNo = dgvCustomerDetails.Rows[0].Cells[2].Value.ToString();
                tabControl1.SelectedIndex = 1;
                this.mobileno.Text = dgvCustomerDetails.Rows[0].Cells[2].Value.ToString();
                this.customername.Text = dgvCustomerDetails.Rows[0].Cells[1].Value.ToString();
                this.txtPreviousPoints.Text = dgvCustomerDetails.Rows[0].Cells[3].Value.ToString();
                MessageBox.Show("CUSTOMER ALREADY EXISTS WITH THIS MOBILE NO");
                return;
            }
            else
            {
                tabControl1.SelectedIndex = 2;
            }
        }

        private void tableLayoutPanel2_Paint(object sender, EventArgs e)
        {
        }

        private void btnSaveCoupon_Click(object sender, System.Windows.RoutedEventArgs e)
        { 
        }

        /// <summary>
        /// Hides every tab header, so the redeem panel changes tabs only through SelectedIndex in
        /// code.
        /// </summary>
        public void hidetabPage()
        {
            foreach (System.Windows.Controls.TabItem tp in tabControl1.Items)
            {
                tp.Header = "";
                tp.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only a blank grand total is refused; a total of "0" passes.
        /// </summary>
        private void btnReddem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (txtamt.Text == "")
            {
                MessageBox.Show("PLEASE SELECT AN ORDER TO EARN POINTS");
                return;
            }
            else
            {
                this.pnlRedemCoupon.Visible = true;
                this.hidetabPage();
                this.fillconversion();
            }
        }

        /// <summary>
        /// Shows the conversion factors from tblRoyalityPoint row 1: NUMBER_OF_POINT in textBox1
        /// and NUMBER_OF_RUPEE in textBox2.
        /// </summary>
        public void fillconversion()
        {
            try
            {
                System.Data.DataTable dlCon = new System.Data.DataTable();
                dlCon = Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1");
                textBox1.Text = dlCon.Rows[0][0].ToString();
                textBox2.Text = dlCon.Rows[0][1].ToString();
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        private void txtMobileNumber_KeyPress(object sender, KeyPressEventArgs e)
        {

            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && (e.KeyChar != '.'))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Applies a redemption. It checks the entered points against the customer's balance,
        /// values them at NUMBER_OF_POINT each and subtracts that from txtamt. Example: 50 points
        /// at 0.5 lower 500.00 to 475.00 and show 25.00 in txtPointsAmount. Any conversion error is
        /// swallowed, and then nothing changes.
        /// </summary>
        private void btnSelect_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                this.iCstCouponAvailID = Convert.ToInt16(dgvCustomerDetails.Rows[0].Cells[0].Value);
                if(txtAmountofPoints.Text=="")
                {
                    MessageBox.Show("PLEASE ENTER THE NUMBER OF POINTS TO REDEEM");
                    return;
                }
                // Points go through double and then Int16, which rounds to the nearest whole
                // number, so 12.6 becomes 13.
                int pts = Convert.ToInt16(Convert.ToDouble(txtAmountofPoints.Text));
                if (Convert.ToInt16(Convert.ToDouble(txtPreviousPoints.Text)) < pts)
                {
                    MessageBox.Show("Please Enter a Valid Range of Points");
                    return;
                }
                else
                {
                    System.Data.DataTable dtchk = new System.Data.DataTable();
                    Double totalpoints = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID=1").Rows[0][0]);
                    double newbill = Convert.ToDouble(pts) * totalpoints;
                    txtRedemPoint.Text = txtAmountofPoints.Text;
                    Double newamt = (Convert.ToDouble(txtamt.Text) - newbill);
                    txtamt.Text = Math.Round(newamt, System.MidpointRounding.AwayFromZero).ToString("0.00");
                    txtPointsAmount.Text = Math.Round(newbill, System.MidpointRounding.AwayFromZero).ToString("0.00");
                    pnlRedemCoupon.Visible = false;
                    panel1.IsEnabled = true;
                    return;
                }
            }
            catch (Exception r)
            { }
        }

        private void panel4_Paint(object sender, EventArgs e)
        {
        }

        private void tabPage1_Click(object sender, EventArgs e)
        {
        }

        private void panel1_Paint(object sender, EventArgs e)
        {
        }

        private void dgvCustomerDetails_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == 0)
            {
                tabControl1.SelectedIndex = 1;
            }
        }

        private void tabPage2_Click(object sender, EventArgs e)
        {
        }

        private void label30_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Resets the redeem panel and hides the redeem button.
        /// </summary>
        public void exi_t()
        {
            pnlRedemCoupon.Visible = false;
            txtPreviousPoints.Clear();
            txtAmountofPoints.Clear();
            btnReddem.Visible = false;
            panel1.IsEnabled = true;
            txtMobileNumber.Clear();
        }

        private void button2_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            exi_t();
        }

        private void textBox2_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
        }

        private void button2_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            pnlRedemCoupon.Visible = false;
            txtCustomerName.Clear();
            txtMobileNumber.Clear();
            btnReddem.Visible = false;
        }

        /// <summary>
        /// Adds the customer typed in the panel to tblClient and stores the number so
        /// FillTotalPoints credits the bill to that customer.
        /// </summary>
        private void btnSaveCst_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string insti = "insert into tblclient(MainName,ContactMobile) values('" + SqlText(txtCustomerName.Text) + "','" + SqlText(txtMobileNumber.Text) + "')";
            Util.MultipleTransactions(insti);
            iCustomeMobileNo = txtMobileNumber.Text;
            MessageBox.Show("NEW CUSTOMER HAS BEEN ADDED");
            pnlRedemCoupon.Visible = false;
            txtMobileNumber.Clear();
            txtCustomerName.Clear();
            exi_t();
        }

        private void dgvtaxDetails_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
        }

        private void label22_Click(object sender, EventArgs e)
        {

        }

        private void chqueno_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        private void chqueno_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
        }
        private void mobileno_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
        }

        /// <summary>
        /// Credit mode (Payment 2) hides the card and cheque boxes and enables Save.
        /// </summary>
        private void CREDITB_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CREDITBOX.Visible = false;
            CHEQUEBOX.Visible = false;
            Payment = 2;
            btnSave.IsEnabled = true;
        }

        /// <summary>
        /// Cheque mode (Payment 3) shows the cheque box; FIllTablewise restores the bank and cheque
        /// number for this mode.
        /// </summary>
        private void CHQE_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CREDITBOX.Visible = false;
            CHEQUEBOX.Visible = true;
            Payment = 3;
            btnSave.IsEnabled = true;
        }

        /// <summary>
        /// UPI mode (Payment 4) hides both boxes and moves focus to Save.
        /// </summary>
        private void btnUpi_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CREDITBOX.Visible = false;
            CHEQUEBOX.Visible = false;
            Payment = 4;
            btnSave.IsEnabled = true;
            btnSave.Focus();
        }

        /// <summary>
        /// Prints the split: item-wise mode runs DATAFILLDATAITEM, and equal-split mode runs
        /// DATAFILLEQUAL.
        /// </summary>
        private void button3_Click(object sender, System.Windows.RoutedEventArgs e)
        {
           
            if (splitflg == 0)
            {
                DATAFILLDATAITEM();
            }
            else
            {
                DATAFILLEQUAL(); 
            }
        }
        #region DataFillEqual
        /// <summary>
        /// Prints the equal split. For a bill not yet numbered, it empties the preview tables
        /// tblTranMasterp and tblTranDetailp, validates, writes the current bill into them in one
        /// transaction and prints one copy per pax. For a numbered bill it only prints. The pax
        /// count must be positive and txtamt above zero.
        /// </summary>
        private void DATAFILLEQUAL()
        {
            if (RedesignHooks.BlockVatOrder(this, dgvPurchase)) return;
            if (textBox3.Text == "")
            {
                textBox3.Text = "0";
            }
            try
            {
                if (Convert.ToDouble(textBox3.Text) > 0)
                {

                    if (Convert.ToDouble(this.txtamt.Text) > 0)
                    {
                    if (this.txtKOT.Text == "")
                    {

                        if (Util.CON.State == System.Data.ConnectionState.Closed)
                        {
                            Util.CON.Open();
                        }
                        // where 1=1 matches every row, so the whole preview table is emptied.
                        Cmd = new OleDbCommand("delete from tblTranMasterp where 1=1", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();

                        Cmd = new OleDbCommand("delete from tblTranDetailp where 1=1", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        Cmd.Cancel();


                        // tranidp takes the next preview ID only in Save mode.
                        if (this.btnSave.Text.Trim() == "&Save")
                        {

                            System.Data.DataTable dtm;
                            da = new OleDbDataAdapter("select max(ID) from tblTranMasterp", Util.CON);
                            dtm = new System.Data.DataTable();
                            da.Fill(dtm);
                            if (dtm.Rows[0][0].ToString() == "")
                            {
                                this.tranidp = 1;
                            }
                            else
                            {
                                this.tranidp = Convert.ToInt32(dtm.Rows[0][0].ToString()) + 1;
                            }
                        }

                        string s = "";
                        // ValidateFields runs here with the same side effects as in btnSave_Click:
                        // the next tranid in Save mode and the optional customer insert.
                        s = ValidateFields();
                        if (s == "")
                        {


                            if (Util.CON.State == System.Data.ConnectionState.Closed)
                            {
                                Util.CON.Open();
                            }
                            tran = Util.CON.BeginTransaction();

                            if (lblCustomerName.Text == "")
                            {

                                // Preview writes do not touch the table status, the bill counter
                                // or the isbilled flags, so the order stays open for the final
                                // save.
                                insertTranmasterP();
                                if (btnSave.Text == "&Update")
                                {
                                    DeleteKOTp();
                                }
                                InsertDetailsp();
                                tran.Commit();
                                Util.CON.Close();

                                // Printed only after commit and close; R_efresh then replaces the
                                // window.
                                Printdis();
                                R_efresh();


                            }

                        }
                        else
                        {
                            MessageBox.Show(s);
                        }
                    }
                    else
                    {
                        Printdis();
                    }
                    }
                    else
                    {
                        // A zero or negative total stops here and moves focus to button6.
                        MessageBox.Show("First click the OK button");
                        button6.Focus();
                    }
                }
                else
                {
                    MessageBox.Show("Please enter the number of pax");
                    textBox3.Focus();
                }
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
        #endregion
        /// <summary>
        /// Item-wise print, like DATAFILLEQUAL but without the pax check or ValidateFields. It
        /// prints one bill per pax group through PrintITEMWISE.
        /// </summary>
        private void DATAFILLDATAITEM()
        {
            if (RedesignHooks.BlockVatOrder(this, dgvPurchase)) return;
            if (textBox3.Text == "")
            {
                textBox3.Text = "0";
            }
            try
            {
                if (this.txtKOT.Text == "")
                {

                    if (Util.CON.State == System.Data.ConnectionState.Closed)
                    {
                        Util.CON.Open();
                    }
                    Cmd = new OleDbCommand("delete from tblTranMasterp where 1=1", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();

                    Cmd = new OleDbCommand("delete from tblTranDetailp where 1=1", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();


                    if (this.btnSave.Text.Trim() == "&Save")
                    {

                        System.Data.DataTable dtm;
                        da = new OleDbDataAdapter("select max(ID) from tblTranMasterp", Util.CON);
                        dtm = new System.Data.DataTable();
                        da.Fill(dtm);
                        if (dtm.Rows[0][0].ToString() == "")
                        {
                            this.tranidp = 1;
                        }
                        else
                        {
                            this.tranidp = Convert.ToInt32(dtm.Rows[0][0].ToString()) + 1;
                        }
                    }

                    string s = "";
                    if (s == "")
                    {


                        if (Util.CON.State == System.Data.ConnectionState.Closed)
                        {
                            Util.CON.Open();
                        }
                        tran = Util.CON.BeginTransaction();

                        if (lblCustomerName.Text == "")
                        {

                            insertTranmasterP();
                            if (btnSave.Text == "&Update")
                            {
                                DeleteKOTp();
                            }
                            InsertDetailsp();
                            tran.Commit();
                            Util.CON.Close();

                            PrintITEMWISE();
                            R_efresh();


                        }

                    }
                    else
                    {
                        MessageBox.Show(s);
                    }
                }
                else
                {
                    // A numbered bill is printed from dt1 without writing anything.
                    PrintITEMWISE();
                }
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
        #region insertTranmasterp
        /// <summary>
        /// Preview counterpart of insertTranmaster. It writes the master row into tblTranMasterp
        /// (without the serv column) only in Save mode, with no table, counter or status updates.
        /// </summary>
        private void insertTranmasterP()
        {
            {
                double dis = 0, disP = 0, disPoint = 0;
                int point = 0;
                if (this.txtRedemPoint.Text != "")
                {
                    point = Convert.ToInt32(this.txtRedemPoint.Text);

                }
                if (this.btnSave.Text.Trim() == "&Save")
                {
                    {
                        if (this.txtdisper.Text == "")
                        {
                            disP = 0;
                        }
                        else
                        {
                            disP = Convert.ToInt32(this.txtdisper.Text);
                        }

                        if (this.txtdisamt.Text == "")
                        {
                            dis = 0;
                        }
                        else
                        {
                            dis = Convert.ToDouble(this.txtdisamt.Text);
                        }

                        if (this.txtPointsAmount.Text == "")
                        {
                            disPoint = 0;
                        }
                        else
                        {
                            disPoint = Convert.ToDouble(this.txtPointsAmount.Text);
                        }
                        // The preview date uses month number, day and four-digit year.
                        string dtt = System.DateTime.Now.ToString("MM/dd/yyyy");
                        Cmd = new OleDbCommand("Insert into tblTranMasterp(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount," +
                         "[PointsApplied],disper,disamt,pointamt,[bank],[cheque_no],[customer_name],[customer_no]) VALUES (" + this.tranid.ToString() + ",'" + SqlText(this.txtKOT.Text.Trim()) +
                         "', '" + dtt + "', " + TblID.ToString() + ",1," + Convert.ToInt32(this.cmbwaiter.SelectedValue).ToString() + "," + Convert.ToDouble(this.txtTotalAMount.Text.Trim()).ToString() + "," +
                         Convert.ToDouble(this.txtamt.Text.Trim()).ToString() + ",3," + ClsUtility.LoginAutoID.ToString() + ",'" + Payment.ToString() + "','" + SqlText(this.txtCardNo.Text.Trim()) + "','" + SqlText(this.txtCardAmount.Text.Trim()) + "'," +
                         "" + point.ToString() + "," + disP.ToString() + "," + dis.ToString() + "," + disPoint.ToString() + ",'" + SqlText(bankname.Text.ToString()) + "','" + SqlText(chqueno.Text.ToString()) + "','" + SqlText(customername.Text.ToString()) + "','" + SqlText(mobileno.Text.ToString()) + "')", Util.CON);
                        Cmd.Transaction = tran;
                        Cmd.ExecuteNonQuery();
                        Cmd.Cancel();
                    }
                }
                return;

            }
        }
        #endregion
        #region InsertDetailsp
        /// <summary>
        /// Copies every dgvPurchase line into tblTranDetailp using the same positions as
        /// InsertDetails, with IGST written as 0 and no isbilled update.
        /// </summary>
        private void InsertDetailsp()
        {
            {
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    Cmd = new OleDbCommand("insert into tblTranDetailp (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt," +
                        "IGSTPer,IGSTAmt) VALUES (" + this.tranid.ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[4].Value.ToString()).ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[6].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[9].Value.ToString()).ToString() + ",'" + SqlText(dgvPurchase.Rows[i].Cells[10].Value.ToString()) + "','" + SqlText(dgvPurchase.Rows[i].Cells[2].Value.ToString()) + "'," + SqlNumber(dgvPurchase.Rows[i].Cells[1].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[11].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[12].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[13].Value.ToString()) + "," + SqlNumber(dgvPurchase.Rows[i].Cells[14].Value.ToString()) + "," +
                        "0,0)", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion
        #region sendSMS
        /// <summary>
        /// Sends a text message to mobileno when a points amount is present. The message names the
        /// customer, the points amount and the bill total, and Util.SMSAPI turns it into a URL.
        /// Opening and closing a WebClient stream on that URL sends the request. Any error is
        /// swallowed.
        /// </summary>
        private void sendSMS()
        {
            try
            {
                String sSMS = "";
                string MobileNo = "";

                MobileNo = this.mobileno.Text;
                if (MobileNo != "")
                {
                    if (txtPointsAmount.Text.Trim() != "")
                    {
                        sSMS = "Dear " + customername.Text + ",";
                        sSMS = sSMS + "You have earned 1% of your bill, i.e. Rs " + txtPointsAmount.Text + ", on your bill of Rs " + txtamt.Text +
                            ". Thank you for dining with us. Team Sample Grill, Unit 1, Example Street";
                        string url = Util.SMSAPI(sSMS, MobileNo);
                        var web = new System.Net.WebClient();
                        web.Headers.Add(System.Net.HttpRequestHeader.UserAgent, "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR1.0.3705;)");
                        System.IO.Stream Data = web.OpenRead(url);
                        Data.Close();
                    }
                }
            }
            catch (Exception EX)
            {
            }

        }
        #endregion

        #region Printdis()
        /// <summary>
        /// Prints the equal-split bill. grouptotal first rebuilds grouptax. The report then gets
        /// the company header, the table name, item lines merged by description, and a sub-report
        /// of totals, discount, tax rows grouped by CGST percentage, the grand total and the share
        /// per pax. One copy prints per pax.
        /// </summary>
        private void Printdis()
        {
            grouptotal();
            CryTable cryRest = new CryTable();
            CrySub subrep = new CrySub();
            System.Data.DataTable dtb = new DataTable();
            // Positions in the first tblCompanyInfo row: 1 name, 4 phone, 5 address, 9 and 10
            // guide lines, and 11 the Website column aliased TinNo, which goes into the GSTINNO
            // field.
            System.Data.DataTable dtComp = Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName" +
                ",FaxNo,gline1,gline2,Website as TinNo,Pincode", "1=1");
            string compName = dtComp.Rows[0].ItemArray[1].ToString();
            string compAdd = dtComp.Rows[0].ItemArray[5].ToString();
            string compMobNo = dtComp.Rows[0].ItemArray[4].ToString();
            string gline1 = dtComp.Rows[0].ItemArray[9].ToString();
            string gline2 = dtComp.Rows[0].ItemArray[10].ToString();
            string gst = dtComp.Rows[0].ItemArray[11].ToString();

            double Total = 0;
            double cgstP = 0;
            double sgst = 0, cgst = 0;
            cryRest.ReportDefinition.ReportObjects["txtBillNo"].Text = this.txtKOT.Text.Trim();
            TextObject wnm = (TextObject)cryRest.ReportDefinition.ReportObjects["txtwaiterName"];
            TextObject cname = (TextObject)cryRest.ReportDefinition.ReportObjects["txtCompanyName"];
            TextObject cadd = (TextObject)cryRest.ReportDefinition.ReportObjects["txtAddress"];
            TextObject cno = (TextObject)cryRest.ReportDefinition.ReportObjects["txtNumber"];
            TextObject gl1 = (TextObject)cryRest.ReportDefinition.ReportObjects["txtGuidLine1"];
            TextObject gl2 = (TextObject)cryRest.ReportDefinition.ReportObjects["txtGuidLine2"];
            TextObject sno = (TextObject)cryRest.ReportDefinition.ReportObjects["GSTINNO"];
            wnm.Text = cmbwaiter.Text.Trim();
            cname.Text = compName;
            cadd.Text = compAdd;
            cno.Text = compMobNo;
            gl1.Text = gline1;
            gl2.Text = gline2;
            sno.Text = gst;
            // TblID must match a tblTableName row; otherwise Rows[0] throws.
            System.Data.DataTable dttablename = Util.SelectParticular("tblTableName", "*", "ID=" + TblID.ToString());
            TextObject tblname = (TextObject)cryRest.ReportDefinition.ReportObjects["txttablename"];
            TextObject redempts = (TextObject)cryRest.ReportDefinition.ReportObjects["txtReedem"];
            tblname.Text = dttablename.Rows[0]["TableName"].ToString();
            redempts.Text = this.txtRedemPoint.Text;
            // Blank redemption or points amounts clear the Text5 and Text6 captions, so no caption
            // prints without a value.
            if (txtRedemPoint.Text == "")
            {
                
                cryRest.ReportDefinition.ReportObjects["Text5"].Text = "";
            }
            TextObject redempts1 = (TextObject)cryRest.ReportDefinition.ReportObjects["txtAmountPoints"];
            if (txtPointsAmount.Text == "")
            {
                cryRest.ReportDefinition.ReportObjects["Text6"].Text = "";
            }
            redempts1.Text = txtPointsAmount.Text;

            DataTable dt = new DataTable();
            dt.Columns.Add("Description");
            dt.Columns.Add("Qty", typeof(int));
            dt.Columns.Add("Rate", typeof(double));
            dt.Columns.Add("Amount", typeof(double));
            // Item lines read the grid by position: 5 ItemName, 6 Qty and 7 Rate, with Amount
            // computed as Qty × Rate.
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                dt.Rows.Add();
                dt.Rows[dt.Rows.Count - 1]["Description"] = this.dgvPurchase.Rows[i].Cells[5].Value.ToString();
                dt.Rows[dt.Rows.Count - 1]["Qty"] = this.dgvPurchase.Rows[i].Cells[6].Value.ToString();
                dt.Rows[dt.Rows.Count - 1]["Rate"] = this.dgvPurchase.Rows[i].Cells[7].Value.ToString();
                dt.Rows[dt.Rows.Count - 1]["Amount"] = Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[6].Value.ToString()) * Convert.ToDouble(this.dgvPurchase.Rows[i].Cells[7].Value.ToString());
                cgst = Convert.ToDouble(cgst) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                sgst = Convert.ToDouble(sgst) + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                if (Convert.ToDouble(this.dgvPurchase.Rows[i].Cells["CGSTAmt"].Value) > 0)
                {
                    cgstP = cgstP + Convert.ToDouble((this.dgvPurchase.Rows[i].Cells[6].Value.ToString())) * Convert.ToDouble((this.dgvPurchase.Rows[i].Cells[7].Value.ToString()));
                }
                Total = Total + Convert.ToDouble((this.dgvPurchase.Rows[i].Cells[6].Value.ToString())) * Convert.ToDouble((this.dgvPurchase.Rows[i].Cells[7].Value.ToString()));
            }
            DataTable dtg = new DataTable();
            dtg.Columns.Add("GrandTotal");
            dtg.Columns.Add("TaxName");
            dtg.Columns.Add("TaxAmount", typeof(double));
            double t = 0;
            double tx = 0;
            double bx = 0;
            double adt = 0;
            // The discount layout is used when a bill percentage is set or TableBillTax is active:
            // net amount, discount (captioned by DiscountLabel), amount after discount, service
            // charge and total. Otherwise only net, service and total are shown.
            if (Convert.ToDouble(txtdisper.Text) > 0 || TableBillTax.Active(dgvPurchase))
            {
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = Total.ToString("0.00");
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = DiscountLabel();
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = this.txtdisamt.Text;
                Double a1 = Convert.ToDouble(this.txtdisamt.Text);
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "AMOUNT AFTER DISCOUNT";
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (Total - a1).ToString("0.00");
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();

                // Csf split up totals
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (Total-a1 + Convert.ToDouble(SERV.Text.ToString()));
            }
            else
            {
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = Total.ToString("0.00");
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();

                // Csf split up totals
                dtg.Rows.Add();
                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (Total + Convert.ToDouble(SERV.Text.ToString()));
            }
            // Tax rows are added only when GSTAMT is above zero and grouptax has lines. Lines are
            // grouped by their CGST percentage, stored in the hsncode column.
            if (Convert.ToDouble(GSTAMT.Text) > 0 && grouptax.Rows.Count > 0)
            {
                DataView view = new DataView(this.grouptax);
                DataTable dtdistinct = view.ToTable(true, "hsncode");
                for (int i = 0; i < dtdistinct.Rows.Count; i++)
                {
                    tx = 0;
                    double summ = 0;
                    double perg = 0;
                    dtdistinct.Rows[i][0].ToString();
                    System.Data.DataView viewgrp = new DataView(this.grouptax);
                    viewgrp.RowFilter = "hsncode = '" + dtdistinct.Rows[i][0].ToString() + "'";
                    DataTable dtsumgrp = viewgrp.ToTable();
                    // summ becomes the group's total taxable base; tx is 0 at this point, so each
                    // row adds only its gsamt.
                    for (int j = 0; j < dtsumgrp.Rows.Count; j++)
                    {
                        summ = summ + tx + Convert.ToDouble(dtsumgrp.Rows[j]["gsamt"].ToString());
                    }

                    // The 0 percent group is printed as VAT. The rate is the first non-zero VATPER
                    // in the grid, or the last value when none is above zero, and the tax is summ
                    // × rate / 100 rounded to 2 places.
                    if (dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString() != "" && dtdistinct.Rows[i][0].ToString() == "0")
                    {
                        for (int p = 0; p < dgvPurchase.Rows.Count; p++)
                        {
                            perg = Convert.ToDouble(dgvPurchase.Rows[p].Cells["VATPER"].Value.ToString());
                            if (perg > 0)
                            {
                                break;
                            }
                        }
                        sgst = Math.Round((Convert.ToDouble(summ) * perg) / 100, 2);
                        bx = summ;
                        dtg.Rows.Add();
                        dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "VAT @ " + perg + "% on " + bx;
                        dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = sgst;
                    }
                    // For a non-zero rate, the SGST row is summ × rate / 100 rounded to 2 places;
                    // for example, 400 at 2.5 gives 10.00. The 2.5 group also takes half of
                    // servgst and quotes SERV plus summ as its base.
                    if (dtdistinct.Rows[i][0].ToString() != "0")
                    { 
                        sgst = Math.Round((Convert.ToDouble(summ) * Convert.ToDouble(dtdistinct.Rows[i][0].ToString())) / 100, 2);
                        if (dtdistinct.Rows[i][0].ToString()=="2.5")
                        {
                            double hjk = Convert.ToDouble(servgst.Text);
                            sgst = (hjk / 2)+ sgst;
                            bx =Convert.ToDouble(SERV.Text) + summ;
                            tx = sgst;
                            t = 1;
                        }
                        else
                        {
                            tx = tx + sgst;
                            bx = summ;
                        }
                        dtg.Rows.Add();
                        dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SGST @ " + dtdistinct.Rows[i][0].ToString() + "% on " + bx;
                        dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = sgst;
                    }

                    // The CGST row repeats the SGST amount and base, since both use the group's
                    // rate.
                    if (dtdistinct.Rows[i][0].ToString() != "0")
                    { 
                        sgst = (Convert.ToDouble(summ) * Convert.ToDouble(dtdistinct.Rows[i][0].ToString())) / 100;
                        sgst= Math.Round((sgst), 2);
                        if (dtdistinct.Rows[i][0].ToString() == "2.5")
                        {
                            sgst = (Convert.ToDouble(servgst.Text) / 2) + sgst;
                            adt = Convert.ToDouble(SERV.Text) + summ;
                        }
                        else
                        {
                            adt = summ;
                        }
                        dtg.Rows.Add();
                        dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "CGST @ " + dtdistinct.Rows[i][0].ToString() + "% on " + adt;
                        dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = sgst;
                    }

                }
                // When no 2.5 group was found (t still 0), the service charge gets its own SGST
                // and CGST rows, each worth half of servgst.
                if(t == 0)
                {
                    dtg.Rows.Add();
                    double hjk = Convert.ToDouble(servgst.Text); 
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SGST @ 2.5% on " + Convert.ToDouble(SERV.Text);
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (hjk/2);
                    

                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "CGST @ 2.5% on " + Convert.ToDouble(SERV.Text);
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (hjk / 2);
                }
            }

            //shift code
            DataTable dtshift = dt.Clone();
            // Merges item lines with the same description into the first one by adding Qty and
            // Amount, so an item ordered on several KOTs prints once.
            for (int m = 0; m < dt.Rows.Count; m++)
            {
                bool exits = false;
                for (int k = 0; k < dtshift.Rows.Count; k++)
                {
                    if (dt.Rows[m][0].ToString() == dtshift.Rows[k][0].ToString())
                    {

                        dtshift.Rows[k][3] = int.Parse(dtshift.Rows[k][3].ToString())
                                           + int.Parse(dt.Rows[m][3].ToString());

                        dtshift.Rows[k][1] = int.Parse(dtshift.Rows[k][1].ToString())
                                           + int.Parse(dt.Rows[m][1].ToString());
                        exits = true;
                        break;
                    }
                }
                if (!exits)
                {
                    dtshift.ImportRow(dt.Rows[m]);
                }
            }

            dtg.Rows.Add();
            dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "<B>GRAND TOTAL</B>";
            // The grand total is txtamt rounded half to even.
            dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (Math.Round(Convert.ToDouble(this.txtamt.Text.Trim()))).ToString("0.00");


            dtg.Rows.Add();
            dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "<B>THIS BILL IS SPLIT FOR " + this.textBox3.Text + " PAX</B>";
            // The per-pax share is txtamt divided by the pax count and rounded to a whole number:
            // 1000 over 3 gives 333.00.
            dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (Math.Round(Convert.ToDouble(this.txtamt.Text.Trim()) / Convert.ToInt32(this.textBox3.Text))).ToString("0.00");

            cryRest.SetDataSource(dtshift);
            cryRest.OpenSubreport("CrySub.rpt").SetDataSource(dtg);
            // Prints one identical copy per pax, so 3 pax print 3 bills.
            for (int i=0; i < Convert.ToInt32(this.textBox3.Text); i++)
            {
                cryRest.PrintToPrinter(1, false, 0, 10);
            }
        }
        #endregion

        #region PrintITEMWISE()
        /// <summary>
        /// Prints one bill per pax group in dt1. For each pax number it takes that group's rows and
        /// rebuilds grouptax for them. It then builds item lines, a totals block, tax rows per CGST
        /// percentage and a grand total in the same style as Printdis, and prints. It reads dt1
        /// only, so lines never moved into a group do not print.
        /// </summary>
        private void PrintITEMWISE()
        {
            CryTable cryRest = new CryTable();
            CrySub subrep = new CrySub();
            System.Data.DataTable dtb = new DataTable();
            System.Data.DataTable dtComp = Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName" +
                ",FaxNo,gline1,gline2,Website as TinNo,Pincode", "1=1");
            string compName = dtComp.Rows[0].ItemArray[1].ToString();
            string compAdd = dtComp.Rows[0].ItemArray[5].ToString();
            string compMobNo = dtComp.Rows[0].ItemArray[4].ToString();
            string gline1 = dtComp.Rows[0].ItemArray[9].ToString();
            string gline2 = dtComp.Rows[0].ItemArray[10].ToString();
            string gst = dtComp.Rows[0].ItemArray[11].ToString();

            double Total = 0, vat = 0;
            double cgstP = 0, ser = 0;
            double sgst = 0, cgst = 0;
            cryRest.ReportDefinition.ReportObjects["txtBillNo"].Text = this.txtKOT.Text.Trim();
            TextObject wnm = (TextObject)cryRest.ReportDefinition.ReportObjects["txtwaiterName"];
            TextObject cname = (TextObject)cryRest.ReportDefinition.ReportObjects["txtCompanyName"];
            TextObject cadd = (TextObject)cryRest.ReportDefinition.ReportObjects["txtAddress"];
            TextObject cno = (TextObject)cryRest.ReportDefinition.ReportObjects["txtNumber"];
            TextObject gl1 = (TextObject)cryRest.ReportDefinition.ReportObjects["txtGuidLine1"];
            TextObject gl2 = (TextObject)cryRest.ReportDefinition.ReportObjects["txtGuidLine2"];
            TextObject sno = (TextObject)cryRest.ReportDefinition.ReportObjects["GSTINNO"];
            wnm.Text = cmbwaiter.Text.Trim();
            cname.Text = compName;
            cadd.Text = compAdd;
            cno.Text = compMobNo;
            gl1.Text = gline1;
            gl2.Text = gline2;
            sno.Text = gst;
            System.Data.DataTable dttablename = Util.SelectParticular("tblTableName", "*", "ID=" + TblID.ToString());
            TextObject tblname = (TextObject)cryRest.ReportDefinition.ReportObjects["txttablename"];
            TextObject redempts = (TextObject)cryRest.ReportDefinition.ReportObjects["txtReedem"];
            tblname.Text = dttablename.Rows[0]["TableName"].ToString();
            redempts.Text = this.txtRedemPoint.Text;
            if (txtRedemPoint.Text == "")
            {

                cryRest.ReportDefinition.ReportObjects["Text5"].Text = "";
            }
            TextObject redempts1 = (TextObject)cryRest.ReportDefinition.ReportObjects["txtAmountPoints"];
            if (txtPointsAmount.Text == "")
            {
                cryRest.ReportDefinition.ReportObjects["Text6"].Text = "";
            }
            double temppc = 0; double tempamount = 0;
            double vatper = 0, ser1 = 0;

            System.Data.DataTable dtg = new System.Data.DataTable();
            System.Data.DataTable dth = new System.Data.DataTable();

            redempts1.Text = txtPointsAmount.Text;

            DataTable dtshift = new DataTable();
            System.Data.DataTable dttemp = new System.Data.DataTable();
            DataView view = new DataView(this.dt1);
            // The distinct pax values give the number of groups, which are then fetched as pax 1
            // up to that count; this matches the numbering button7_Click produces.
            dth = view.ToTable(true, "pax");
            for (int h = 0; h < dth.Rows.Count; h++)
            {
                temppc = 0; tempamount = 0; vat = 0; ser = 0; vatper = 0; ser1 = 0; Total = 0;
                dtg = new DataTable();
                dttemp = new DataTable();
                dtshift = new DataTable();
                dtshift.Columns.Add("Description");
                dtshift.Columns.Add("Qty", typeof(int));
                dtshift.Columns.Add("Rate", typeof(double));
                dtshift.Columns.Add("Amount", typeof(double));
                int pax = h + 1;
                DataView viewpx = new DataView(this.dt1, "pax=" + pax.ToString(), "pax", DataViewRowState.CurrentRows);
                DataTable pdt = viewpx.ToTable();
                // grouptax is rebuilt for this pax only, so the tax rows below cover just this
                // group.
                this.grouptotalitemwise(pdt);
                for (int i = 0; i < pdt.Rows.Count; i++)
                {
                    dtshift.Rows.Add();
                    dtshift.Rows[dtshift.Rows.Count - 1]["Description"] = pdt.Rows[i][5].ToString();
                    dtshift.Rows[dtshift.Rows.Count - 1]["Qty"] = pdt.Rows[i][6].ToString();
                    dtshift.Rows[dtshift.Rows.Count - 1]["Rate"] = pdt.Rows[i][7].ToString();
                    dtshift.Rows[dtshift.Rows.Count - 1]["Amount"] = Convert.ToDouble(pdt.Rows[i][6].ToString()) * Convert.ToDouble(pdt.Rows[i][7].ToString());

                    cgst = Convert.ToDouble(cgst) + Convert.ToDouble(pdt.Rows[i]["CGSTAmt"].ToString());
                    sgst = Convert.ToDouble(sgst) + Convert.ToDouble(pdt.Rows[i]["SGSTAmt"].ToString());
                    // vat here sums the group's Qty × Rate, its gross amount before discount.
                    vat = vat + Convert.ToDouble(pdt.Rows[i]["Qty"].ToString()) * Convert.ToDouble(pdt.Rows[i]["Rate"].ToString());

                    if (Convert.ToDouble(pdt.Rows[i]["CGSTAmt"].ToString()) > 0)
                    {
                        cgstP = cgstP + Convert.ToDouble((pdt.Rows[i][6].ToString())) * Convert.ToDouble((pdt.Rows[i][7].ToString()));
                    }
                    Total = Total + Convert.ToDouble((pdt.Rows[i][6].ToString())) * Convert.ToDouble((pdt.Rows[i][7].ToString()));

                    // tempamount adds the group's discount amounts; temppc keeps the last
                    // non-empty DiscountPer for the discount caption.
                    if (!(pdt.Rows[i]["DiscountAmount"].ToString() == ""))
                    {
                        tempamount = tempamount + Convert.ToDouble(pdt.Rows[i]["DiscountAmount"].ToString());
                    }

                    if (!(pdt.Rows[i]["DiscountPer"].ToString() == ""))
                    {
                        temppc = Convert.ToDouble(pdt.Rows[i]["DiscountPer"].ToString());
                    }
                    vatper = vatper + Convert.ToDouble(pdt.Rows[i][15].ToString());
                }
                dtg.Columns.Add("GrandTotal");
                dtg.Columns.Add("TaxName");
                dtg.Columns.Add("TaxAmount", typeof(double));
                double cst = 0, taxamt = 0, taxbase = 0, cgstbase = 0, cst1 = 0, ver = 0, vet1 = 0;
                int cstflag = 0;

                ser = Math.Round(Convert.ToDouble(((vat - tempamount) * 0 / 100).ToString()), 2);
                ser1 = Math.Round((ser * 5) / 100, 2);

                // Uses the same two layouts as Printdis, chosen by the bill percentage in
                // txtdisper, but with the group's own discount sum.
                if (Convert.ToDouble(txtdisper.Text) > 0)
                {
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = Total.ToString("0.00");
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "DISCOUNT " + temppc.ToString() + "% ";
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = tempamount;
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "AMOUNT AFTER DISCOUNT";
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (Total - tempamount).ToString("0.00");
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = ser;

                    // Csf split up totals
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = ((Total - tempamount) + ser);
                }
                else
                {
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = Total.ToString("0.00");
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = ser;

                    // Csf split up totals
                    dtg.Rows.Add();
                    dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = (Total + ser);
                }
                if (grouptax.Rows.Count > 0)
                {
                    DataView view1 = new DataView(this.grouptax);
                    DataTable dtdistinct = view1.ToTable(true, "hsncode");
                    for (int i = 0; i < dtdistinct.Rows.Count; i++)
                    {
                        cst = 0;
                        double summ = 0;
                        double perg = 0;
                        dtdistinct.Rows[i][0].ToString();
                        System.Data.DataView viewgrp = new DataView(this.grouptax);
                        viewgrp.RowFilter = "hsncode = '" + dtdistinct.Rows[i][0].ToString() + "'";
                        DataTable dtsumgrp = viewgrp.ToTable();
                        for (int j = 0; j < dtsumgrp.Rows.Count; j++)
                        {
                            summ = summ + cst + Convert.ToDouble(dtsumgrp.Rows[j]["gsamt"].ToString());
                        }


                        // The rate-0 group becomes a VAT row at the VATPer of row i of this group;
                        // vet1 keeps the amount for the grand total.
                        if (pdt.Rows[i]["VATPer"].ToString() != "" && dtdistinct.Rows[i][0].ToString() == "0")
                        {

                            for (int l = 0; l < pdt.Rows.Count; l++)
                            {
                                perg = Convert.ToDouble(pdt.Rows[i]["VATPer"].ToString());
                                if (perg > 0)
                                {
                                    break;
                                }
                            }
                            taxamt = Math.Round((Convert.ToDouble(summ) * perg) / 100, 2);
                            taxbase = (Convert.ToDouble(summ));
                            vet1 = taxamt;
                            dtg.Rows.Add();
                            dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "VAT @ " + perg + "% on " + taxbase;
                            dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = taxamt;
                        }
                        if (dtdistinct.Rows[i][0].ToString() != "0")
                        {
                            taxamt = Math.Round((Convert.ToDouble(summ) * Convert.ToDouble(dtdistinct.Rows[i][0].ToString())) / 100, 2);
                            // For the 2.5 group, half the service tax is added and cst1 keeps that
                            // SGST figure; for other rates, ver keeps it. Both are doubled in the
                            // grand total to cover CGST as well.
                            if (dtdistinct.Rows[i][0].ToString() == "2.5")
                            {
                                cstflag = 1;
                                cst1 = (ser1 / 2) + taxamt;
                                taxamt = (ser1 / 2) + taxamt;
                                taxbase = Convert.ToDouble(ser) + summ;
                            }
                            else
                            {
                                ver = taxamt;
                                taxbase = Convert.ToDouble(summ);
                            }
                            dtg.Rows.Add();
                            dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SGST @ " + dtdistinct.Rows[i][0].ToString() + "% on " + taxbase;
                            dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = taxamt;
                        }


                        if (dtdistinct.Rows[i][0].ToString() != "0")
                        {
                            taxamt = Math.Round((Convert.ToDouble(summ) * Convert.ToDouble(dtdistinct.Rows[i][0].ToString()) / 100), 2);
                            if (dtdistinct.Rows[i][0].ToString() == "2.5")
                            {

                                taxamt = (ser1 / 2) + taxamt;
                                cgstbase = Convert.ToDouble(ser) + summ;
                            }
                            else
                            {
                                cgstbase = Convert.ToDouble(summ);
                            }
                            dtg.Rows.Add();
                            dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "CGST @ " + dtdistinct.Rows[i][0].ToString() + "% on " + cgstbase;
                            dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = taxamt;
                        }
                    }
                    // Without a 2.5 group, the service charge gets its own pair of rows, and cst1
                    // holds one half for the grand total.
                    if (cstflag == 0)
                    {
                        dtg.Rows.Add();
                        double hjk = ser1 / 2;
                        dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "SGST @ 2.5% on " + ser;
                        dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = hjk;


                        dtg.Rows.Add();
                        dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "CGST @ 2.5% on " + ser;
                        dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = hjk;
                        cst1 = hjk;
                    }

                    //shift code
                    dttemp = dtshift.Clone();
                    // Same merge of repeated descriptions as in Printdis, into dttemp, which is
                    // what the report receives.
                    for (int m = 0; m < dtshift.Rows.Count; m++)
                    {
                        bool exits = false;
                        for (int k = 0; k < dttemp.Rows.Count; k++)
                        {
                            if (dtshift.Rows[m][0].ToString() == dttemp.Rows[k][0].ToString())
                            {

                                dttemp.Rows[k][3] = int.Parse(dttemp.Rows[k][3].ToString())
                                                   + int.Parse(dtshift.Rows[m][3].ToString());

                                dttemp.Rows[k][1] = int.Parse(dttemp.Rows[k][1].ToString())
                                                   + int.Parse(dtshift.Rows[m][1].ToString());
                                exits = true;
                                break;
                            }
                        }
                        if (!exits)
                        {
                            dttemp.ImportRow(dtshift.Rows[m]);
                        }
                    }
                }

                dtg.Rows.Add();

                dtg.Rows[dtg.Rows.Count - 1]["TaxName"] = "<B>GRAND TOTAL</B>";

                // Grand total = Total − discounts + VAT + service + 2 × cst1 + 2 × ver, rounded
                // half to even. Example: one group of 500 at 2.5 percent with no discount gives
                // cst1 = 12.50 and a grand total of 525.00.
                dtg.Rows[dtg.Rows.Count - 1]["TaxAmount"] = Math.Round((Total - tempamount + vet1 + ser + cst1 * 2 + ver * 2)).ToString("0.00");

                cryRest.SetDataSource(dttemp);
                cryRest.OpenSubreport("CrySub.rpt").SetDataSource(dtg);
                // Prints this pax's bill before the loop moves on to the next group.
                cryRest.PrintToPrinter(1, false, 0, 10);
            }
        }

        #endregion            

        private void txtRedemPoint_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        private void textBox3_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
        }

        /// <summary>
        /// Switches to the equal split. It clears the totals and the pax groups. For a selected
        /// table it then shows the pax box, recalculates from dgvPurchase, hides the Check column,
        /// sets splitflg 1 and enables the payment and print buttons.
        /// </summary>
        private void button5_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            dataGridView2.DataSource = null;
            this.txtamt.Text = "0";
            txtTotalAMount.Text = "0";
            txtdisamt.Text = "0";
            txtdisper.Text = "0";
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
                groupBox2.Visible = true;
                this.textBox3.Focus();
                calculateTotal();
                this.dgvPurchase.Columns[0].Visible = false;
                this.splitflg = 1;

                btnCash.IsEnabled = true;
                btnCreditcard.IsEnabled = true;
                CREDITB.IsEnabled = true;
                CHQE.IsEnabled = true;
                btnUpi.IsEnabled = true;
                button3.IsEnabled = true;
            }
        }

        /// <summary>
        /// Switches to the item-wise split. For a selected table it shows the pax grid, the Check
        /// column and the move button, clears the pax count and sets splitflg 0. button7_Click
        /// enables the payment buttons once every line has been moved.
        /// </summary>
        private void button4_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            dataGridView2.DataSource = null;
            this.txtamt.Text = "0";
            txtTotalAMount.Text = "0";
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
                textBox3.Text = "";
                this.dgvPurchase.Columns[0].Visible = true;
                button7.Visible = true;
                splitflg = 0;
            }
        }

        /// <summary>
        /// Recalculates only in item-wise mode; button5_Click already recalculated for the equal
        /// split.
        /// </summary>
        private void button6_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (splitflg == 0)
            {
                calculateTotal();
            }
        }

        /// <summary>
        /// Does the same as calculateTotal over dataGridView2, totalling every line moved into pax
        /// groups so far; TOTAL sits at index 17 in the dt1 layout.
        /// </summary>
        public void calculateTotalitemwise()
        {
            try
            {
                subtotal = 0;
                double s = 0, tax = 0;
                cgst = 0; sgst = 0;
                txtTotalAMount.Text = "0";
                SERV.Text = "0";
                servgst.Text = "0";
                txtamt.Text = "0";
                for (int i = 0; i < dataGridView2.Rows.Count; i++)
                {
                    s =s + (Convert.ToDouble(dataGridView2.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dataGridView2.Rows[i].Cells["Rate"].Value));
                    subtotal = subtotal + Convert.ToDouble(dataGridView2.Rows[i].Cells[17].Value.ToString());
                    cgst = (Convert.ToDouble(cgst) + Convert.ToDouble(dataGridView2.Rows[i].Cells["CGSTAmt"].Value));
                    sgst = (Convert.ToDouble(sgst) + Convert.ToDouble(dataGridView2.Rows[i].Cells["SGSTAmt"].Value));
                    tax = (Convert.ToDouble(tax) + Convert.ToDouble(dataGridView2.Rows[i].Cells["VATAmt"].Value));
                    this.GSTAMT.Text = Math.Round((Convert.ToDouble(cgst) + Convert.ToDouble(sgst)),
                            System.MidpointRounding.AwayFromZero).ToString("0.00");
                    VATAMOUNT.Text = Math.Round(Convert.ToDouble(tax),
                            System.MidpointRounding.AwayFromZero).ToString("0.00");
                    txtTotalAMount.Text = Math.Round(Convert.ToDouble(s),
                            System.MidpointRounding.AwayFromZero).ToString("0.00");

                    double sc = Math.Round(Convert.ToDouble(((Convert.ToDouble(txtTotalAMount.Text) * 0) / 100).ToString()),2);
                    double scgst = Math.Round((sc * 5) / 100, 2);

                    SERV.Text = sc.ToString();
                    servgst.Text = scgst.ToString();
                    this.txtamt.Text = Math.Round(Convert.ToDouble(subtotal + sc + scgst), System.MidpointRounding.AwayFromZero).ToString("0.00");
                }
                subtotal = 0;
            }
            catch (Exception r)
            { }
        }

        /// <summary>
        /// Moves the ticked lines of dgvPurchase into a new pax group. If nothing is ticked, it
        /// only shows a message. Otherwise the group number rises by one and the discount box is
        /// locked. Ticked rows are copied into dt1 with the group number, and label28 gains an
        /// entry with the group's amount. The rows are then removed from dtDetails, and totals are
        /// recomputed for the groups.
        /// </summary>
        private void button7_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            List<DataRow> rows = new List<DataRow>();
            int ix = 0;
            for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
            {
                if ((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue == true)
                { 
                    ix = 1;
                }
            }
            if (ix == 1)
            { 
                {
                    dataGridView2.Refresh();
                    // Locking the percentage keeps every group discounted at the same rate.
                    txtdisper.Enabled = false;
                    byitemcount = byitemcount + 1;
                    double total = 0, n1 = 0, tnx = 0, tax1 = 0, n2 = 0, n3 = 0;
                    if (txtdisper.Text == "")
                    {
                        txtdisper.Text = "0";
                    }
                    // The percentage is parsed as an integer; "7.5" throws here before any row is
                    // copied, though byitemcount has already gone up.
                    if (Convert.ToInt32(txtdisper.Text) > 0)
                    {
                        for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                        {
                            if ((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue == true)
                            {
                                // Row values are the group number followed by grid cells 1 to 19,
                                // matching dt1's columns position by position.
                                dt1.Rows.Add(byitemcount.ToString(), dgvPurchase.Rows[i].Cells[1].Value.ToString()
                                    , dgvPurchase.Rows[i].Cells[2].Value.ToString(), dgvPurchase.Rows[i].Cells[3].Value.ToString(), dgvPurchase.Rows[i].Cells[4].Value.ToString(), dgvPurchase.Rows[i].Cells[5].Value.ToString(), dgvPurchase.Rows[i].Cells[6].Value.ToString(), dgvPurchase.Rows[i].Cells[7].Value.ToString(), dgvPurchase.Rows[i].Cells[8].Value.ToString(), dgvPurchase.Rows[i].Cells[9].Value.ToString(), dgvPurchase.Rows[i].Cells[10].Value.ToString(), dgvPurchase.Rows[i].Cells[11].Value.ToString(), dgvPurchase.Rows[i].Cells[12].Value.ToString(), dgvPurchase.Rows[i].Cells[13].Value.ToString(),
                                dgvPurchase.Rows[i].Cells[14].Value.ToString(), dgvPurchase.Rows[i].Cells[15].Value.ToString(), dgvPurchase.Rows[i].Cells[16].Value.ToString(), dgvPurchase.Rows[i].Cells[17].Value.ToString(), dgvPurchase.Rows[i].Cells[18].Value.ToString(), dgvPurchase.Rows[i].Cells[19].Value.ToString());
                                // With a discount, the group's base is the AfterDiscount column
                                // (19); without one, it is the Amount column (10).
                                total = total + Convert.ToDouble(dgvPurchase.Rows[i].Cells[19].Value.ToString());
                                n1 = n1 + Convert.ToDouble(dgvPurchase.Rows[i].Cells[12].Value.ToString());
                                n2 = n2 + Convert.ToDouble(dgvPurchase.Rows[i].Cells[16].Value.ToString());
                            }
                        }

                        tax1 = Math.Round(Convert.ToDouble((total * 0 / 100).ToString()), 2);
                        n3 = Math.Round(tax1 * 5 / 100, 2);

                        // The group amount is the base plus VAT (n2) plus twice the CGST sum (n1),
                        // which counts SGST as equal to CGST. Example: Amounts of 200 and 100 with
                        // CGST totalling 3.75 give 300 + 7.50 = 307.50.
                        tnx = Math.Round(total + tax1 + n3 + n2 + n1 * 2, 2);
                        // label28 keeps a running list, such as " Pax 1 Amount 307.5" followed
                        // later by " Pax 2 Amount …".
                        this.label28.Text = this.label28.Text + " Pax " + byitemcount.ToString() + " Amount " + tnx.ToString();

                        this.dataGridView2.DataSource = dt1;
                        dataGridView2.Columns[2].Width = 35;
                        dataGridView2.Columns[0].Width = 35;
                        dataGridView2.Columns[5].Width = 200;
                        dataGridView2.Columns[6].Width = 35;
                        dataGridView2.Columns[1].Visible = false;
                        dataGridView2.Columns[3].Visible = false;
                        dataGridView2.Columns[4].Visible = false;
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
                        // Removes rows from dtDetails by grid index, which assumes grid row i is
                        // table row i. After a removal the bound grid shifts up, so i-- makes the
                        // loop check the same index again.
                        for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
                        {
                            if ((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue == true)
                            {
                                dtDetails.Rows.RemoveAt(i);
                                i--;
                            }
                        }
                        this.dgvPurchase.DataSource = dtDetails;

                        // The billing buttons turn on only once every line has been moved into a
                        // group.
                        if (dgvPurchase.Rows.Count == 0)
                        {
                            btnCash.IsEnabled = true;
                            btnCreditcard.IsEnabled = true;
                            CREDITB.IsEnabled = true;
                            CHQE.IsEnabled = true;
                            btnUpi.IsEnabled = true;
                            button3.IsEnabled = true;
                        }

                        // The discounted branch recomputes from AfterDiscount through
                        // RecalateTotalitemwise; the other branch uses calculateTotalitemwise.
                        RecalateTotalitemwise();
                    }
                    else
                    {
                        for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                        {
                            if ((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue == true)
                            {
                                dt1.Rows.Add(byitemcount.ToString(), dgvPurchase.Rows[i].Cells[1].Value.ToString()
                                    , dgvPurchase.Rows[i].Cells[2].Value.ToString(), dgvPurchase.Rows[i].Cells[3].Value.ToString(), dgvPurchase.Rows[i].Cells[4].Value.ToString(), dgvPurchase.Rows[i].Cells[5].Value.ToString(), dgvPurchase.Rows[i].Cells[6].Value.ToString(), dgvPurchase.Rows[i].Cells[7].Value.ToString(), dgvPurchase.Rows[i].Cells[8].Value.ToString(), dgvPurchase.Rows[i].Cells[9].Value.ToString(), dgvPurchase.Rows[i].Cells[10].Value.ToString(), dgvPurchase.Rows[i].Cells[11].Value.ToString(), dgvPurchase.Rows[i].Cells[12].Value.ToString(), dgvPurchase.Rows[i].Cells[13].Value.ToString(),
                                dgvPurchase.Rows[i].Cells[14].Value.ToString(), dgvPurchase.Rows[i].Cells[15].Value.ToString(), dgvPurchase.Rows[i].Cells[16].Value.ToString(), dgvPurchase.Rows[i].Cells[17].Value.ToString(), dgvPurchase.Rows[i].Cells[18].Value.ToString(), dgvPurchase.Rows[i].Cells[19].Value.ToString());
                                total = total + Convert.ToDouble(dgvPurchase.Rows[i].Cells[10].Value.ToString());
                                n1 = n1 + Convert.ToDouble(dgvPurchase.Rows[i].Cells[12].Value.ToString());
                                n2 = n2 + Convert.ToDouble(dgvPurchase.Rows[i].Cells[16].Value.ToString());
                            }
                        }
                        tax1 = Math.Round(Convert.ToDouble((total * 0 / 100).ToString()),2);
                        n3 = Math.Round(tax1 * 5 / 100, 2);

                        tnx = Math.Round(total + tax1 + n3 + n2 + n1 * 2, 2);
                        this.label28.Text = this.label28.Text + " Pax " + byitemcount.ToString() + " Amount " + tnx.ToString();

                        this.dataGridView2.DataSource = dt1;
                        dataGridView2.Columns[2].Width = 35;
                        dataGridView2.Columns[0].Width = 35;
                        dataGridView2.Columns[5].Width = 200;
                        dataGridView2.Columns[6].Width = 35;
                        dataGridView2.Columns[1].Visible = false;
                        dataGridView2.Columns[3].Visible = false;
                        dataGridView2.Columns[4].Visible = false;                        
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
                        
                        for (int i = 0; i < this.dgvPurchase.Rows.Count; i++)
                        {
                            if ((bool)dgvPurchase.Rows[i].Cells["Check"].EditedFormattedValue == true)
                            {
                                dtDetails.Rows.RemoveAt(i);
                                i--;
                            }
                        }
                        this.dgvPurchase.DataSource = dtDetails;

                        if (dgvPurchase.Rows.Count == 0)
                        {
                            btnCash.IsEnabled = true;
                            btnCreditcard.IsEnabled = true;
                            CREDITB.IsEnabled = true;
                            CHQE.IsEnabled = true;
                            btnUpi.IsEnabled = true;
                            button3.IsEnabled = true;


                        }
                        calculateTotalitemwise();
                        }
                }
            }
            else
            {
                MessageBox.Show("Please tick at least one check box.");
            }
        }

        private void dgvPurchase_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        { 
        }
    }
}
