/*
 * Runs a billing screen. It loads either a stored transaction or all take-away lines of one
 * customer into the dgvPurchase grid. It then recomputes each line's CGST, SGST and VAT, and the
 * bill totals shown in the text boxes, whenever the discount percentage is set or cleared. The
 * grid itself is the working store: AfterDiscountCalculation writes DiscountAmount, DiscountPer
 * and AfterDiscount into each row, and RecalateTotal or RecalateTotalVAT read them back. The
 * methods also share class fields such as tranid, ItakeAwayCustomerID, disper and subtotal. A
 * customer panel, filterable by name or contact number, picks the take-away customer or hands an
 * order to frmKot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;


namespace TORRAVIO
{
    public partial class frmTableWiseSale : TORRAVIO.Controls.FormWindow
    {

       

        /// <summary>
        /// Fills the bill area from one tblTranMaster row and its detail lines. The detail query
        /// only matches rows with TakeAway=0 and TranType=3. The transaction comes from the KOT
        /// picker grid if it has rows; otherwise the current tranid field is used.
        /// </summary>
        public void FIllTakeAwayData()
        {
            // GrossAmount ends up holding the CGST sum, AmounttotGST the SGST sum and Amountall
            // the sum of line discount amounts.
            double GrossAmount = 0;
            double AmounttotGST = 0;
            double Amountall = 0;

            // The selected cell's row supplies the transaction ID from cell 0 and the KOT text
            // from cell 1. SelectedCells[0] needs at least one selected cell.
            if (dgvKotdetails.Rows.Count > 0)
            {
               int kk = dgvKotdetails.SelectedCells[0].RowIndex;
                tranid = Convert.ToInt32(dgvKotdetails.Rows[kk].Cells[0].Value.ToString());
                txtKOT.Text = dgvKotdetails.Rows[kk].Cells[1].Value.ToString();
            }
            // The picker is hidden and unbound before loading, so it is empty the next time
            // btnview_Click opens it.
            pnlkotdetails.Visible = false;
            dgvKotdetails.DataSource = null;
            DataTable dt = Util.SelectParticular("tblTranMaster", "*", "ID=" + tranid.ToString());
            // Everything below runs only when the header row exists. The detail reads at Rows[0]
            // also expect at least one matching line.
            if (dt.Rows.Count > 0)
            {
                // The per-line TOTAL is CGSTAmt + SGSTAmt + Amount - DiscountAmount plus whatever
                // KotTax.BillTotalPlus adds. For example, Amount 200, discount 20 and 9 + 9 tax
                // give 198 before that addition. KotTax.BillSelect appends further select columns
                // after TOTAL.
                DataTable dtsaledetails =Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "T.ID,TD.KOTNO as KOTNO,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,(TD.CGSTAmt+TD.SGSTAmt+TD.Amount-TD.DiscountAmount" + KotTax.BillTotalPlus + ")AS TOTAL,[PointsApplied]"+ KotTax.BillSelect, "TD.Tranid=" + tranid.ToString() +" and T.TakeAway=0 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=3");
                string cmbvalue=String.Empty;
                dgvPurchase.DataSource = dtsaledetails;

                // In the select order, columns 0, 1 and 2 are T.ID, KOTNO and ItemID.
                // KotTax.HideBillColumns then hides further columns.
                dgvPurchase.Columns[0].Visible = (false);
                dgvPurchase.Columns[2].Visible = (false);
                dgvPurchase.Columns[1].Visible = (false);
                KotTax.HideBillColumns(dgvPurchase);

                // These two boxes are filled from the first detail line, then overwritten from the
                // header row a few lines below.
                txtRedemPoint.Text = dtsaledetails.Rows[0]["PointsApplied"].ToString();
                txtdisper.Text = dtsaledetails.Rows[0]["DiscountPer"].ToString();


                txtKOT.Text = dt.Rows[0]["BillNo"].ToString();
                txtCardAmount.Text = dt.Rows[0]["CARDAMOUNT"].ToString();
                txtCardNo.Text = dt.Rows[0]["CARDNO"].ToString();
                txtdate.Text = dt.Rows[0]["BillDate"].ToString();
                // Convert.ToString turns a DBNull WaiterID into an empty string, which fillCmb
                // treats as "no waiter".
                cmbvalue = Convert.ToString(dt.Rows[0]["WaiterID"]);
                fillCmb(cmbvalue);
                txtamt.Text = dt.Rows[0]["GrandTotal"].ToString();
                txtTotalAMount.Text = dt.Rows[0]["subtotal"].ToString();
                txtRedemPoint.Text = dt.Rows[0]["PointsApplied"].ToString();
                txtdisper.Text = dt.Rows[0]["disper"].ToString();
                txtdisamt.Text = dt.Rows[0]["disamt"].ToString();
                txtPointsAmount.Text = dt.Rows[0]["pointamt"].ToString();

                // Adds up DiscountAmount over all lines. The sum later replaces the header's
                // disamt in txtdisamt.
                for (int i = 0; i < dtsaledetails.Rows.Count; i++)
                {
                    Amountall += System.Convert.ToDouble((dtsaledetails.Rows[i]["DiscountAmount"]).ToString());
                }

                // Sums CGSTAmt and SGSTAmt separately, then rounds the combined tax away from
                // zero. For example, 12.25 + 12.25 = 24.5 becomes "25.00".
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    GrossAmount += Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                    AmounttotGST += Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                }
                GSTAMT.Text = (Math.Round(GrossAmount + AmounttotGST, MidpointRounding.AwayFromZero)).ToString("0.00");

                btnSave.Enabled = false;
                // Derives the taxable total as GrandTotal minus the rounded GST. For example, 525
                // - 25.00 = 500. It replaces the header subtotal shown above.
                txtTotalAMount.Text = (Convert.ToDouble(txtamt.Text) - Convert.ToDouble(GSTAMT.Text)).ToString();
               
                txtdisamt.Text = Amountall.ToString();

             
                    
            }


        }

        /// <summary>
        /// An empty value means no waiter: the combo shows NONE and is locked. Any other value is
        /// parsed as the waiter's numeric ID and selected by value; non-numeric text throws
        /// FormatException.
        /// </summary>
        public void fillCmb(string CmbValues)
        {
            if (CmbValues != "")
            {
                cmbwaiter.SelectedValue = Convert.ToInt32(CmbValues);
            }
            else
            {
               cmbwaiter.Text  ="NONE";
                cmbwaiter.Enabled =false;
            }
        }
        /// <summary>
        /// Opens the KOT picker, which fillsaledetails fills. Payment buttons, the table panel and
        /// the redeem button stay locked until a bill is chosen from the picker.
        /// </summary>
        private void btnview_Click(object sender, RoutedEventArgs e)
        {
            pnlkotdetails.Visible = true;
            fillsaledetails();

            btnCash.Enabled = false;
            btnCreditcard.Enabled = false;
            CREDITB.IsEnabled = false;
            btnUpi.IsEnabled = false;
            CHQE.IsEnabled = false;
            btnSplit.IsEnabled = false;

            pnlTable.Enabled = false;
            btnReddem.Visible = false;
        }

        /// <summary>
        /// Only hides the picker. The lock on the payment controls set by btnview_Click stays in
        /// place.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            pnlkotdetails.Visible = false;
        }

        /// <summary>
        /// Loads a bill only when tranid is non-zero and the header's Trantype equals TrancId. The
        /// detail columns here come from the group and tax-name layout (TaxName, TaxPer, TaxAmount,
        /// ServiceCharges), not the CGST/SGST layout used elsewhere.
        /// </summary>
        private void viewdetails()
        {
            if (tranid != 0)
            {
                DataTable dt = Util.SelectParticular("tblTranMaster", "*", "ID=" + tranid.ToString() + " and Trantype=" + TrancId.ToString());
                if (dt.Rows.Count > 0)
                {
                    string cmbvalue = String.Empty;
                    txtKOT.Text = dt.Rows[0]["BillNo"].ToString();
                    txtdate.Text = dt.Rows[0]["BillDate"].ToString();
                    cmbvalue = Convert.ToString(dt.Rows[0]["WaiterID"]);
                    fillCmb(cmbvalue);
                    txtamt.Text = dt.Rows[0]["GrandTotal"].ToString();
                    DataTable dt1 = Util.SelectParticular("tblTranDetail as TD,tblItem as I ,tblGroup as G", "I.GroupID,G.GroupName,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.TaxName,TD.TaxPer,TD.TaxAmount,TD.ServiceCharges,TD.Amount", "TD.ItemID=I.ID and I.groupid=G.id and TD.Tranid=" + tranid.ToString());
                    dgvPurchase.DataSource = dt1;
                    // Columns 0 and 2 are GroupID and ItemID in this select order.
                    dgvPurchase.Columns[0].Visible = (false);
                    dgvPurchase.Columns[2].Visible = (false);

                    // Viewing a stored bill disables save, payment, view and refresh.
                    btnSave.Enabled = false;
                    btnCash.Enabled = false;
                    btnCreditcard.Enabled = false;
                    btnview.Enabled = false;
                    btnRefresh.Enabled = false;

                }
            }
        }

        /// <summary>
        /// Leaving a field moves focus along card number, then card amount, then save.
        /// </summary>
        private void txtCardNo_Leave(object sender, RoutedEventArgs e)
        {
            txtCardAmount.Focus();
        }

        private void txtCardAmount_Leave(object sender, RoutedEventArgs e)
        {
            btnSave.Focus();
        }


        /// <summary>
        /// Proposes the next bill number as Max(BillNo) + 1; for example, a maximum of 41 shows
        /// "42". With an empty table Max yields null, its text is empty and Convert.ToInt16 throws.
        /// A maximum of 32767 or more overflows Int16.
        /// </summary>
        public void FillKotNo()
        {
            DataTable dt = new DataTable();
            da = new OleDbDataAdapter("Select Max(BillNo) from tblTranMaster", Util.CON);
            da.Fill(dt);
            txtKOT.Text = (Convert.ToInt16(dt.Rows[0].ItemArray[0].ToString()) + 1).ToString();

        }

        /// <summary>
        /// Picks a take-away customer from the customer grid. Cell 1 gives the customer ID, cell 2
        /// the mobile and cell 4 the display name. The lines are then loaded, and the waiter combo
        /// is forced to NONE and locked.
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
        /// Loads every detail line of every TakeAway=1, TranType=1 transaction for
        /// ItakeAwayCustomerID, so several open orders show as one bill. Exceptions inside the
        /// total loop are swallowed, leaving whatever text was set before the failure.
        /// </summary>
        private void showTakeAwaydata()

        {
            double GrossAmount = 0;
            double Amountall=0;
            double AmounttotGST = 0;
            DataTable dtsaledetails = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "T.ID,T.BillNo as KOTNO,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,(TD.CGSTAmt+TD.SGSTAmt+TD.Amount-td.DiscountAmount" + KotTax.BillTotalPlus + ")AS TOTAL " + KotTax.BillSelect, "T.TakeAwayCustomerid=" + ItakeAwayCustomerID.ToString() + " and T.ID=TD.TranID and  T.TakeAway = 1 and TD.ItemID=I.ID and T.TranType=1");

            // The added AfterDiscount column starts as DBNull in every row. Its text is then
            // empty, which the recalculation methods treat as "no discount applied yet".
            dtsaledetails.Columns.Add("AfterDiscount", typeof(System.Double));

           TableBillTax.Keep(dtsaledetails);

            if (dtsaledetails.Rows.Count > 0)
            {
                dgvPurchase.DataSource = dtsaledetails;
                dgvPurchase.Columns[0].Visible = (false);
                dgvPurchase.Columns[2].Visible = (false);
                dgvPurchase.Columns["KOTNO"].Visible = (false);

                KotTax.HideBillColumns(dgvPurchase);
                TableBillTax.Hide(dgvPurchase);
                

                try
                {
                    // Amountall is the gross total, Qty * Rate; for example, 2 * 100 + 1 * 50
                    // gives 250. In the select order cell 13 is TOTAL, so subtotal collects the
                    // tax-inclusive line totals.
                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {
                        Amountall += Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                        // The subtotal field is added to without being cleared first, so it has to
                        // be zero on entry. It is reset to zero right after use below.
                        subtotal += Convert.ToDouble((dgvPurchase.Rows[i].Cells[13].Value).ToString());

                        GrossAmount += Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                        AmounttotGST += Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);

                    }
                    // The rounded combined GST and the rounded tax-inclusive subtotal become the
                    // displayed GST and payable amount.
                    GSTAMT.Text = (Math.Round(GrossAmount + AmounttotGST, MidpointRounding.AwayFromZero)).ToString("0.00");
                    txtamt.Text = (Math.Round(subtotal, MidpointRounding.AwayFromZero)).ToString("0.00");

                    txtTotalAMount.Text = Amountall.ToString();
                    subtotal = 0;


                    ItemDiscountTotals(-1);
                }

                catch (Exception ex)
                {


                }
            }
        }

        /// <summary>
        /// Lists clients whose ContactMobile matches a tblOrderStatus row with Status=2. The grid
        /// is only rebound when rows come back, so an empty result leaves the previous list in
        /// place.
        /// </summary>
        public void Fillgridview()
        {
            DataTable dt = new DataTable();

            string Strsql ="Select tc.ID,td.ID,td.Order,tc.MainName as Name,tc.ContactMobile as ContactNo from tblClient as tc,tblOrderStatus as td "+
                 " where td.Status=2 and td.Customer_mobile=tc.ContactMobile";
            da = new OleDbDataAdapter(Strsql, Util.CON);
            da.Fill(dt);
            if (dt.Rows.Count > 0)
            {
                dataGridView1.DataSource = dt;
                   // Grid columns 1 and 2 are hidden, and column 0 is moved to display position 5.
                   // CellContentClick still tests the underlying index 0, not the display
                   // position.
                   dataGridView1.Columns[1].Visible=false;
                   dataGridView1.Columns[2].Visible = false;

                dataGridView1.Columns[0].DisplayIndex=5;

            }



        }

        /// <summary>
        /// Swaps the table panel for the customer list panel. btnHide_Click swaps them back.
        /// </summary>
        private void btnTakeAwayList_Click(object sender, RoutedEventArgs e)
        {
            Fillgridview();
            pnlCustomerdata.Visible = true; 
            pnlTable.Visible =false;

        }

        /// <summary>
        /// Acts only while txtKOT is empty, so a loaded bill is never rediscounted. A non-empty
        /// percentage is stored in the disper field for AfterDiscountCalculation. An empty box
        /// clears the discount and restores undiscounted totals through CalculateEMpty.
        /// </summary>
        private void txtdisper_TextChanged(object sender, TextChangedEventArgs e)
        {

            try
            {

                if (txtKOT.Text == "")
                {
                    if (txtdisper.Text.Trim() != "")
                    {
                        disper = Convert.ToDouble(txtdisper.Text.Trim());

                        // The percentage must lie strictly between 0 and 100. The payable amount
                        // must also exceed the percentage figure itself; for example, txtamt
                        // 500.00 with 10 percent passes.
                        if (Convert.ToDouble(txtdisper.Text.Trim()) > 0 && (Convert.ToDouble(txtdisper.Text.Trim()) < 100) && txtamt.Text.Trim() != "")
                        {
                            if (Convert.ToDouble(txtamt.Text.Trim()) > Convert.ToDouble(txtdisper.Text.Trim()))
                            {
                                AfterDiscountCalculation();

                            }
                            else
                            {
                                MessageBox.Show("The discount must be less than the chargeable amount");
                            }

                        }

                    }
                    else
                    {
                        txtdisamt.Clear();
                        CalculateEMpty();


                    }
                }

            }
            catch (Exception ex)
            {

                throw;
            }

        }

        /// <summary>
        /// Recomputes totals for one tax group only. counts 0 takes rows with VATPer &gt; 0, counts
        /// 1 takes rows with VATPer &lt;= 0, and rows of the other group add nothing. Any other
        /// counts value leaves every total at zero.
        /// </summary>
        public void RecalateTotalVAT(int vatcount,int counts)
        {

            // The service fields are forced to "0" here and again before txtamt is set, so service
            // charge never enters these totals.
            SERV.Text = "0";
            servgst.Text = "0";

            SERV.Text = "0";
            servgst.Text = "0";


            double totwithtax = 0;
            subtotal = 0;
            double totGST = 0;
            double totGST1 = 0;
            double totalGST2 = 0;
            double itemsubtot = 0;
            double itemsubtot1 = 0;

            try
            {
               
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {

                    if ((counts == 0) && (Convert.ToDouble((dgvPurchase.Rows[i].Cells["VATPer"].Value).ToString()) > 0) ) 
                    {
                        // A row with a discounted base recomputes its taxes from AfterDiscount and
                        // writes them back into the row. For example, AfterDiscount 90 with
                        // CGSTPer and SGSTPer 2.5 gives 2.25 each. subtotal then grows by 94.5
                        // plus VAT and KotTax.BillOther for that row.
                        if (dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString().Trim() != "" && dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString().Trim() != "0")
                        {
                            itemsubtot1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                            totwithtax += Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString());
                            itemsubtot = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString());
                            double csgst = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTPer"].Value) / 100;
                            double ssgst = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTPer"].Value) / 100;
                            double VATGST = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;
                            dgvPurchase.Rows[i].Cells["CGSTAmt"].Value = csgst;
                            dgvPurchase.Rows[i].Cells["SGSTAmt"].Value = ssgst;
                            dgvPurchase.Rows[i].Cells["VATAMT"].Value = VATGST;
                            subtotal = subtotal + itemsubtot + csgst + ssgst + VATGST + KotTax.BillOther(dgvPurchase.Rows[i], itemsubtot);
                            totGST += Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                            totGST1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                            totalGST2 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAMT"].Value);
                        }
                        else
                        {
                            // An undiscounted row keeps its stored tax cells. Its gross Qty * Rate
                            // goes into the base total, and its value at column position 16 goes
                            // into subtotal.
                            itemsubtot1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                            totwithtax += Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                            subtotal += Convert.ToDouble((dgvPurchase.Rows[i].Cells[16].Value).ToString());

                            totGST += Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                            totGST1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                            totalGST2 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAMT"].Value);

                        }
                    }
                    if ((counts == 1) && (Convert.ToDouble((dgvPurchase.Rows[i].Cells["VATPer"].Value).ToString()) <= 0)) 
                    {
                        if (dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString().Trim() != "")
                        {
                            itemsubtot1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                            totwithtax += Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString());
                            itemsubtot = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString());
                            double csgst = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTPer"].Value) / 100;
                            double ssgst = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTPer"].Value) / 100;
                            double VATGST = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;
                            dgvPurchase.Rows[i].Cells["CGSTAmt"].Value = csgst;
                            dgvPurchase.Rows[i].Cells["SGSTAmt"].Value = ssgst;
                            dgvPurchase.Rows[i].Cells["VATAMT"].Value = VATGST;
                            subtotal = subtotal + itemsubtot + csgst + ssgst + VATGST + KotTax.BillOther(dgvPurchase.Rows[i], itemsubtot);
                            totGST += Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                            totGST1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                            totalGST2 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAMT"].Value);
                        }
                        else
                        {
                            itemsubtot1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                            totwithtax += Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                            subtotal += Convert.ToDouble((dgvPurchase.Rows[i].Cells[16].Value).ToString());

                            totGST += Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                            totGST1 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                            totalGST2 += Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATAMT"].Value);

                        }
                    }
                }

                // The displayed discount is a percentage of the chosen group's gross Qty * Rate.
                // For example, 10 percent of 300 is 30.
                if (txtdisper.Text.Trim() != "" && txtdisper.Text  != "0")
                {
                    double DISPER = Convert.ToDouble(txtdisper.Text);

                    double disamt = itemsubtot1 * DISPER / 100;
                    txtdisamt.Text = disamt.ToString();
                }

                GSTAMT.Text = (Math.Round(totGST + totGST1, MidpointRounding.AwayFromZero)).ToString("0.00");
                VATAMOUNT.Text = (Math.Round(totalGST2, MidpointRounding.AwayFromZero)).ToString("0.00");

                txtTotalAMount.Text = (Math.Round(totwithtax, MidpointRounding.AwayFromZero)).ToString("0.00");


                double tablserv = 0;

                double tabservgst = 0;
                SERV.Text = "0";
                servgst.Text = "0";
                // tablserv and tabservgst are always zero, so txtamt is the rounded subtotal.
                txtamt.Text = (Math.Round(subtotal + tablserv + tabservgst, MidpointRounding.AwayFromZero)).ToString("0.00");
            }
            catch (Exception ex)
            {

            }
            // Runs even after a swallowed exception, passing the same group selector on to the
            // discount and points steps.
            ItemDiscountTotals(counts);
            ApplyPoints(counts);

        }

        
        
        /// <summary>
        /// Applies the percentage stored in disper to every row. The rows must be written first,
        /// because RecalateTotal reads AfterDiscount back from the grid.
        /// </summary>
        private void AfterDiscountCalculation()
        {
           

            totamt = 0;
            disAmt = 0;
            dispercentage = disper;
            tempDis = 0;
            // txtdisamt briefly shows the payable amount; it is overwritten with the summed
            // discount after RecalateTotal.
            tempDis += Convert.ToDouble(txtamt.Text.Trim());
            txtdisamt.Text = tempDis.ToString("0.00");

            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {


                if (txtdisper.Text.Trim() != "")
                {
                    // Qty is converted to a whole number here. For example, Qty 2, Rate 150 and 10
                    // percent give a discount of 30 and an AfterDiscount of "270.00".
                    disAmt += (Convert.ToInt32(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value)) * (disper) / 100;
                }
                double discountAmount = (Convert.ToInt32(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value)) * (disper) / 100;

                dgvPurchase.Rows[i].Cells["DiscountAmount"].Value = discountAmount.ToString();
                dgvPurchase.Rows[i].Cells["DiscountPer"].Value = txtdisper.Text;
                dgvPurchase.Rows[i].Cells["AfterDiscount"].Value = ((Convert.ToInt32(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value)) - discountAmount).ToString("0.00");

            }

            RecalateTotal();

            txtdisamt.Text = disAmt.ToString();
            
             // ApplyPoints also runs inside RecalateTotal, so with a discount it is called twice
             // in a row.
             ItemDiscountTotals(-1);
            ApplyPoints(-1);
        }

        /// <summary>
        /// Sums only rows whose AfterDiscount text is non-empty, and recomputes their CGST, SGST
        /// and VAT from that base. The payable amount is base + GST + VAT + the KotTax.BillOther
        /// amounts, less any redeemed points value.
        /// </summary>
        public void RecalateTotal()
        {

            SERV.Text = "0";
            servgst.Text = "0";

            try
            {

                double totwithtax = 0;
                double totGST = 0;
                double totalGST2 = 0;
                double totalOthers = 0;


                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    if (dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString().Trim() != "")

                    {

                        // The subtotal field is overwritten with each row's discounted base so
                        // BillOther can use it. After the loop it holds only the last counted
                        // row's value.
                        subtotal = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString());

                        double csgst = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTPer"].Value) / 100;
                        double ssgst = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTPer"].Value) / 100;
                        double VATGST = Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;


                        totalGST2 += VATGST;
                        totGST = totGST + csgst + ssgst;
                        totalOthers += KotTax.BillOther(dgvPurchase.Rows[i], subtotal);

                        dgvPurchase.Rows[i].Cells["CGSTAmt"].Value = csgst;
                        dgvPurchase.Rows[i].Cells["SGSTAmt"].Value = ssgst;
                        dgvPurchase.Rows[i].Cells["VATAMT"].Value = VATGST;

                        
                        totwithtax += Convert.ToDouble(dgvPurchase.Rows[i].Cells["AfterDiscount"].Value.ToString());
                    }
                }

                txtTotalAMount.Text = totwithtax.ToString();

                double total = totwithtax + totGST + totalGST2 + totalOthers;
                if (txtRedemPoint.Text == "")
                {


                    double serv = 0;
                    double servgstamt = 0;
                    SERV.Text = serv.ToString();
                    servgst.Text = servgstamt.ToString();

                    txtamt.Text = (Math.Round(total + serv + servgstamt, MidpointRounding.AwayFromZero)).ToString("0.00");

                }
                else
                {
                    DataTable DtPNT = new DataTable();

                    // The value per point comes from NUMBER_OF_POINT of tblRoyalityPoint row ID 1.
                    // For example, a total of 525 with 0.5 per point and 100 points gives 475.
                    double clientPer = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT", "ID = 1").Rows[0][0]);
                    double RemapAmt = Convert.ToDouble(total) - (clientPer * Convert.ToDouble(txtRedemPoint.Text));
                    double serv = 0 ;
                    double servgstamt = 0;
                    SERV.Text = serv.ToString();
                    servgst.Text = servgstamt.ToString();
                    txtamt.Text = (Math.Round(RemapAmt + serv + servgstamt, MidpointRounding.AwayFromZero)).ToString("0.00");
                    
                }
                // GSTAMT is shown unrounded here, whereas VATAMOUNT and the other methods round to
                // "0.00".
                GSTAMT.Text = totGST.ToString();
                VATAMOUNT.Text = (Math.Round(totalGST2, MidpointRounding.AwayFromZero)).ToString("0.00");

            }
            catch (Exception ex)
            {

            }
           

            ApplyPoints(-1);

        }
        /// <summary>
        /// Rebuilds totals with no discount. Taxes are recomputed from each row's Amount cell,
        /// while the base total uses Qty * Rate. AfterDiscount, DiscountPer and DiscountAmount are
        /// reset to "0" in every row.
        /// </summary>
        public void CalculateEMpty()
        {
            SERV.Text = "0";
            servgst.Text = "0";

            try
            {
                double totwithtax = 0;
                double totGST = 0;
                double totalGST2 = 0;
                double totalOthers = 0;
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    // csgst holds the row's gross Qty * Rate here, not a tax. For example, Amount
                    // 200 at 2.5 percent each gives 5 + 5, so GSTAMT shows "10.00".
                    double csgst = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                    totalOthers += KotTax.BillOther(dgvPurchase.Rows[i], csgst);
                    double ssgst = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Amount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTPer"].Value) / 100;
                    double ssgst1 = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Amount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTPer"].Value) / 100;
                    double ssgst3 = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Amount"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value) / 100;


                    totGST = totGST + ssgst + ssgst1;
                    totalGST2 += ssgst3;
                    dgvPurchase.Rows[i].Cells["CGSTAmt"].Value = ssgst;
                    dgvPurchase.Rows[i].Cells["SGSTAmt"].Value = ssgst1;
                    dgvPurchase.Rows[i].Cells["VATAMT"].Value = ssgst3;
                    string strnill = "0";
                    dgvPurchase.Rows[i].Cells["AfterDiscount"].Value =strnill;
                    dgvPurchase.Rows[i].Cells["DiscountPer"].Value = strnill;
                    dgvPurchase.Rows[i].Cells["DiscountAmount"].Value = strnill;
                    totwithtax += csgst;

                }
                GSTAMT.Text = (Math.Round(totGST, MidpointRounding.AwayFromZero)).ToString("0.00");
                VATAMOUNT.Text = (Math.Round(totalGST2, MidpointRounding.AwayFromZero)).ToString("0.00");
                txtTotalAMount.Text = totwithtax.ToString();
                if (txtRedemPoint.Text == "")
                {

                    double serv = 0;
                    double servgstamt = 0;
                    // Without redemption the payable amount is gross + rounded GST + VAT +
                    // BillOther amounts, rounded away from zero.
                    double gstall = Convert.ToDouble(GSTAMT.Text);
                    
                    SERV.Text = serv.ToString();
                    servgst.Text = servgstamt.ToString();

                    txtamt.Text = (Math.Round(totwithtax + serv + servgstamt + gstall + totalGST2 + totalOthers, MidpointRounding.AwayFromZero)).ToString("0.00");
                   
                }
                else
                {
                    DataTable DtPNT = new DataTable();
                    double clientPer = Convert.ToDouble(Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT", "ID = 1").Rows[0][0]);

                    double RemapAmt = totwithtax + totGST + totalGST2 + totalOthers - (Convert.ToDouble(txtRedemPoint.Text) * clientPer);
                    double gstall = Convert.ToDouble(GSTAMT.Text);
                    double servgstamt = 0;
                    double Servchrg = 0;
                    SERV.Text = Servchrg.ToString();
                    servgst.Text = servgstamt.ToString();
                    txtamt.Text = (Math.Round(RemapAmt + Servchrg + servgstamt + gstall + totalGST2, MidpointRounding.AwayFromZero)).ToString("0.00");
                    
                }
            }
            catch (Exception ex)
            {

            }
            ItemDiscountTotals(-1);
            ApplyPoints(-1);

        }

        /// <summary>
        /// Discards any key that is not a digit, a control key or '.', so only numeric-looking text
        /// reaches txtdisper_TextChanged.
        /// </summary>
        private void txtdisper_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!Char.IsControl(e.KeyChar) && !Char.IsDigit(e.KeyChar) &&
      (e.KeyChar != '.'))
            {
                e.Handled = true;
            }
        }

        private void dataGridView1_CellContentClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
           



                // Only clicks in grid column 0 open the order. Customer ID (cell 1) and order ID
                // (cell 2) go through Int16, so values above 32767 throw OverflowException.
                if (e.ColumnIndex == 0)
                {
                    short customerid = Convert.ToInt16(dataGridView1.Rows[e.RowIndex].Cells[1].Value);
                    int orderid = Convert.ToInt16(dataGridView1.Rows[e.RowIndex].Cells[2].Value);
                    string mobileno = (dataGridView1.Rows[e.RowIndex].Cells[3].Value.ToString());
                    frmKot frm1 = new frmKot(customerid, orderid, mobileno);
                    // This form is closed and disposed before frmKot is shown modally, so control
                    // does not come back to it afterwards.
                    base.Close();
                    this.Dispose();
                    frm1.ShowDialog();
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

        private void chkByName_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Name and contact-number filtering are mutually exclusive; checking one unchecks the
            // other.
            if (chkByName.IsChecked.GetValueOrDefault())
            {
                chkContactNo.IsChecked = false;

            }
        }

        private void panel2_Paint(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Filters the bound DataTable's default view with a LIKE pattern. Single quotes are
        /// doubled so the filter literal stays valid; for example, O'Neil becomes 'O''Neil'. With
        /// neither box checked the text is ignored.
        /// </summary>
        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (chkByName.IsChecked.GetValueOrDefault())
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    (dataGridView1.DataSource as DataTable).DefaultView.RowFilter = string.Format("Name LIKE '%{0}%'", txtFilter.Text.Replace("'", "''"));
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
                    (dataGridView1.DataSource as DataTable).DefaultView.RowFilter = string.Format("ContactNo LIKE '%{0}%'", txtFilter.Text.Replace("'", "''"));
                }
                else
                {
                    MessageBox.Show("NO DATA AVAILABLE");
                    return;
                }

            }

        }

        private void chkContactNo_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkContactNo.IsChecked.GetValueOrDefault())
            {
                chkByName.IsChecked = false;

            }
        }

        private void btnHide_Click(object sender, RoutedEventArgs e)
        {
            pnlCustomerdata.Visible = false;
            pnlTable.Visible = true;
        }

        private void chkTakeAway_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Checking take-away unchecks table-wise mode and fills the take-away grid. tblGrid is
            // then set to 0.
            if (chkTakeAway.IsChecked.GetValueOrDefault())
            {
                chkTableWise.IsChecked = false;
                FillTakeAwayGrid();
                tblGrid = 0;
            }
        }
    }
}
