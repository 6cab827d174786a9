/*
 * Handles the item grid of a table-wise dine-in bill: recalculating a row's discount, tax, service
 * charge and amount after an edit, removing rows, numbering the bill, listing tables that still
 * have open orders, and writing the finished bill. Row recalculation starts from the grid's
 * end-edit event and ends in calculateTotal for the bill totals. Saving goes through the shared
 * Cmd and tran fields. insertTranmaster writes the bill header, updates the table, advances a bill
 * counter and closes the table's open order rows, while InsertDetails copies grid rows into
 * tblTranDetail under the same tranid. InsertDetails and grouptotal pick rows by one rule (every
 * row, only rows with a positive VATPer, or only the rest), so a bill can be split into taxed and
 * untaxed parts.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;


namespace TORRAVIO
{
    public partial class frmTableWiseSale:TORRAVIO.Controls.FormWindow
    {
        #region BASIC OPERATIONAL FUNCTIONS

        /// <summary>
        /// Recomputes the derived cells of one grid row from its quantity (cell 5), rate (cell 6)
        /// and discount percent (cell 7), plus the item's tax and service-charge settings from the
        /// database, then refreshes the bill totals. Because calculateTotal sits inside the try, it
        /// runs only when every step before it succeeds.
        /// </summary>
        private void DiscountAtEdit(int row)
        {
            try
            {
                // Looks up the item whose ID is in cell 3, joined to its group and tax master
                // rows; later steps read Rate, TaxPercent and ServiceChargeApplicable from the
                // first row of this result.
                da = new TORRAVIO.Data.OleDbDataAdapter("Select I.ID,I.GroupID,G.GroupName,I.ItemName,I.Rate,I.TaxID,T.TaxName,T.TaxPercent,I.Discount,I.ServiceChargeApplicable from tblItem as I,tblGroup as G,tblTaxMaster as T where I.ID=" + Convert.ToInt32(dgvPurchase.Rows[row].Cells[3].Value.ToString()).ToString() + " and I.GroupID=G.ID and I.TaxID=T.ID", Util.CON);
                System.Data.DataTable Dt = new System.Data.DataTable();
                da.Fill(Dt);
                decimal subtotal = 0;
                decimal prate = 0;
                decimal Discount = 0;

                int p_id = 0;
                if (dgvPurchase.Rows[row].Cells[3].Value.ToString() != "")
                {
                    p_id = Convert.ToInt32(dgvPurchase.Rows[row].Cells[3].Value.ToString());
                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {
                        if (p_id == Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()))
                        {
                            subtotal = subtotal + Convert.ToDecimal(Dt.Rows[0]["Rate"].ToString());

                        }
                    }
                    decimal rate = Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString());
                    prate = Convert.ToDecimal(Dt.Rows[0]["Rate"].ToString());
                    decimal wellamount = rate * prate;
                    // Discount amount is quantity × rate × percent / 100, e.g. 2 × 150 × 10 / 100
                    // = 30, written to cell 8.
                    decimal itemDiscount = (Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[6].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[7].Value.ToString()) / 100);

                    dgvPurchase.Rows[row].Cells[8].Value = itemDiscount.ToString();
                    // The tax base is quantity × rate less the local Discount, which holds 0 here,
                    // so 2 × 150 at a 5% TaxPercent gives 15 in cell 11.
                    decimal VAT = (Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[6].Value.ToString()) - Discount) * Convert.ToDecimal(Dt.Rows[0]["TaxPercent"].ToString()) / 100;
                    dgvPurchase.Rows[row].Cells[11].Value = VAT.ToString();
                    decimal servicetax = 0;
                    // Any trimmed ServiceChargeApplicable text other than "0" turns the service
                    // charge on; otherwise cell 12 is set to 0.
                    if (Dt.Rows[0]["ServiceChargeApplicable"].ToString().Trim() != "0")
                    {
                        // The service-charge percent comes from the first row of
                        // tblServiceCharges, since the 1=1 condition selects every row; at 10% the
                        // example row gets 2 × 150 × 10 / 100 = 30 in cell 12.
                        System.Data.DataTable Dt1 = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
                        servicetax = (Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[6].Value.ToString()) * Convert.ToDecimal(Dt1.Rows[0][0].ToString())) / 100;
                        dgvPurchase.Rows[row].Cells[12].Value = servicetax.ToString();
                    }
                    else
                    {
                        dgvPurchase.Rows[row].Cells[12].Value = servicetax.ToString();
                    }
                    // Row amount is quantity × rate − Discount + tax + service charge, so the
                    // example gives 300 − 0 + 15 + 30 = 345 in cell 13; the discount written to
                    // cell 8 does not enter this sum.
                    decimal amount = (Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[6].Value.ToString())) - Discount + VAT + servicetax;
                    dgvPurchase.Rows[row].Cells[13].Value = amount.ToString();
                }

                calculateTotal();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Stores the clicked position in the rowindex and cellindex fields for other handlers, and
        /// a click on the MyButton column of a data row offers to delete that row.
        /// </summary>
        private void dgvPurchase_CellClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            rowindex = this.dgvPurchase.SelectedCells[0].RowIndex;
            cellindex = this.dgvPurchase.CurrentCell.ColumnIndex;
            // The e.RowIndex >= 0 check leaves out the column header, which reports row index -1.
            if (e.ColumnIndex == dgvPurchase.Columns["MyButton"].Index && e.RowIndex >= 0)
            {
                if (MessageBox.Show(this, "Do you want to remove this row?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    dgvPurchase.Rows.RemoveAt(e.RowIndex);

                }
                // Totals are recomputed whether or not the user confirmed the removal.
                calculateTotal();

            }

        }

        /// <summary>
        /// Finishing an edit in any cell recalculates that whole row through DiscountAtEdit.
        /// </summary>
        private void dgvPurchase_CellEndEdit(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            int row = e.RowIndex;
            DiscountAtEdit(row);
        }
        #endregion

        /// <summary>
        /// Returns the next bill number text for the current Payment mode: mode 0 uses counter type
        /// 1 with prefix CA, any other mode type 3 with prefix CD. insertTranmaster advances the
        /// same tblBillNo type when it saves a non-VAT bill.
        /// </summary>
        private string SerialNo()
        {

            // When BillStock reports numbers available, numbering goes to BillNumbers.Next with
            // the same type 1 or 3, and tblBillNo is not read.
            if (TORRAVIO.Inventory.BillStock.Available)
                return Inventory.BillNumbers.Next(Payment == 0 ? 1 : 3);
            if (Payment == 0)
            {
                System.Data.DataTable Dt1 = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=1");
                // An empty result gives the first number, CA1.
                if (Dt1.Rows.Count == 0)
                    return "CA1";
                string AA = "CA";
                // The next number is the stored maximum plus one: a stored 41 gives CA42.
                int SrNo = Convert.ToInt32(Dt1.Rows[0][0].ToString()) + 1;
                return AA + SrNo.ToString();
            }
            else
            {
                System.Data.DataTable Dt1 = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=3");
                // Same rule for the other payment modes: no row gives CD1, a stored 7 gives CD8.
                if (Dt1.Rows.Count == 0)
                    return "CD1";
                string CA = "CD";
                int SrNo = Convert.ToInt32(Dt1.Rows[0][0].ToString()) + 1;
                return CA + SrNo.ToString();
            }
        }

        /// <summary>
        /// Adds one tile button to pnlTableButtons per table that has a tblTranMaster row with
        /// TableStatus 0; every selected column is fixed per table once TableStatus is 0, so
        /// Distinct leaves one row per table.
        /// </summary>
        private void FetchTable()
        {
            System.Data.DataTable da = Util.SelectParticular("tblTableName as TN,tblTranMaster as T", "Distinct TN.ID,TN.TableName,TN.Status,T.TableIDNo,T.TableStatus", "TN.ID=T.TableIDNo and T.TableStatus=0");
            for (int i = 0; i < da.Rows.Count; i++)
            {
                System.Windows.Controls.Button buttonT = new System.Windows.Controls.Button();
                buttonT.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "TileButton");
                buttonT.Text = da.Rows[i]["TableName"].ToString();



                // Tables with an open order are drawn red with white text.
                if (Convert.ToInt32(da.Rows[i]["TableStatus"].ToString()) == 0)
                {
                    buttonT.BackColor = System.Drawing.Color.Red;
                    buttonT.ForeColor = System.Drawing.Color.White;
                }
                // The tag holds the table ID from the first selected column, as text, for
                // buttonT_Click to read.
                buttonT.Tag = da.Rows[i][0].ToString();
                buttonT.Click += new System.Windows.RoutedEventHandler(buttonT_Click);
                pnlTableButtons.Children.Add(buttonT);
            }
        }

        /// <summary>
        /// Writes the bill header for the current table and then updates the table, the bill
        /// counter and the table's open order rows, all inside tran; nothing runs unless btnSave
        /// reads "&amp;Save". tranid and TblID must already hold the bill and table IDs.
        /// </summary>
        private void insertTranmaster()
        {
            #region INSERT FROM HERE DIRECTLY

            double dobper = 0;


            double dobamt = 0;

            // Redeemed points from txtRedemPoint, 0 when the box is empty.
            int p_troute = 0;
            if (txtRedemPoint.Text != "")
            {
                p_troute = Convert.ToInt32(txtRedemPoint.Text);

            }

            if (btnSave.Text.Trim() == "&Save")
            {
                // Blank discount percent, discount amount and points-amount boxes count as 0; the
                // percent is parsed as a whole number.
                if (txtdisper.Text == "")
                    dobper = 0;
                else
                    dobper = Convert.ToInt32(txtdisper.Text);

                if (txtdisamt.Text == "")
                    dobamt = 0;
                else
                    dobamt = Convert.ToDouble(txtdisamt.Text);

                double PointAmt = 0;
                if (txtPointsAmount.Text == "")
                    PointAmt = 0;
                else
                    PointAmt = Convert.ToDouble(txtPointsAmount.Text);

                // A VAT bill carries no loyalty points: the points count and their value are both
                // zeroed before the insert.
                if (_docKind == "VAT")
                {
                    p_troute = 0; PointAmt = 0;
                }


                // Bill date is today as abbreviated month name, day and four-digit year separated
                // by slashes.
                string DATENEW = DateTime.Now.ToString("MMM/dd/yyyy");
                // The header row stores TableStatus 1, TranType 3, the bill number from txtKOT and
                // PaymentMode as the Payment value; text values pass through Util.FixQuotes before
                // being quoted.
                Cmd = new TORRAVIO.Data.OleDbCommand("Insert into tblTranMaster(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount,[PointsApplied],disper,disamt,pointamt,[bank],[cheque_no],[customer_name],[customer_no],[serv]) VALUES (" + tranid.ToString() + ",'" + Util.FixQuotes(txtKOT.Text.Trim()) + "', '" + DATENEW + "', " + TblID.ToString() + ",1," + Convert.ToInt32(cmbwaiter.SelectedValue) + "," + Convert.ToDouble(txtTotalAMount.Text.Trim()) + "," + Convert.ToDouble(txtamt.Text.Trim()) + ",3," + ClsUtility.LoginAutoID + ",'" + Payment.ToString() + "','" + Util.FixQuotes(txtCardNo.Text.Trim()) + "','" + Util.FixQuotes(txtCardAmount.Text.Trim()) + "'," + p_troute + "," + dobper.ToString() + "," + dobamt.ToString() + "," + PointAmt.ToString() + ",'" + Util.FixQuotes(bankname.Text.ToString()) + "','" + Util.FixQuotes(chqueno.Text.ToString()) + "','" + Util.FixQuotes(customername.Text.Trim()) + "','" + Util.FixQuotes(mobileno.Text.Trim()) + "'," + Convert.ToDouble(SERV.Text).ToString() + ")", Util.CON);
                // Each command here is enlisted in tran, so all these writes belong to one
                // transaction.
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
                // Hands the same connection, transaction and tranid to RedesignHooks with the
                // DineIn kind right after the header is written.
                RedesignHooks.OrderSaved(Util.CON, tran, tranid, "DineIn");
                // Sets the chosen table's Status to 0 in tblTableName.
                Cmd = new TORRAVIO.Data.OleDbCommand("update tblTableName set Status=0 where ID=" + TblID.ToString(), Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
                // The counter advanced depends on the bill kind: VAT bills go through
                // RedesignHooks, payment mode 0 increments tblBillNo type 1 and other modes type
                // 3, the same types SerialNo reads.
                if (_docKind == "VAT")
                {
                    RedesignHooks.AdvanceVatCounter(Util.CON, tran);
                }
                else if (Payment == 0)
                {
                    Cmd = new TORRAVIO.Data.OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=1", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();
                }
                else
                {
                    Cmd = new TORRAVIO.Data.OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=3", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();
                }
                // Closes this table's open order rows by moving TableStatus from 0 to 1; the
                // header inserted above already has status 1 so it is untouched, and FetchTable
                // stops listing the table once no status-0 row is left.
                Cmd = new TORRAVIO.Data.OleDbCommand("update tblTranMaster set TableStatus=1 where TableIDNo=" + TblID.ToString() + " and TableStatus=0", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
            }
            #endregion
        }

        /// <summary>
        /// Copies grid rows into tblTranDetail under tranid and flags each source row billed.
        /// valuevat 1 copies every row; otherwise LOPI 0 copies only rows whose VATPer is above 0,
        /// and any other LOPI only rows whose VATPer is 0 or less.
        /// </summary>
        private void InsertDetails(int valuevat, int LOPI)
        {
            #region INSERT DETAILS
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                if (valuevat == 1)
                {
                    // Column mapping: cell 3 item ID, 5 quantity as an integer, 6 rate, 7 and 8
                    // discount percent and amount, 9 amount text, 1 KotNo, 0 KotID, then cells 10
                    // to 15 for the CGST, SGST and IGST percent and amount pairs.
                    Cmd = new TORRAVIO.Data.OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid.ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()).ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[5].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()).ToString() + ",'" + Util.FixQuotes(dgvPurchase.Rows[i].Cells[9].Value.ToString()) + "','" + Util.FixQuotes(dgvPurchase.Rows[i].Cells[1].Value.ToString()) + "'," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[0].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[10].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[11].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[12].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[13].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[14].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[15].Value.ToString()).ToString() + ")", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    // KotTax.SaveOther receives the same grid row and transaction right after its
                    // detail insert.
                    KotTax.SaveOther(Util.CON, tran, dgvPurchase.Rows[i], "tblTranDetail", "OTHER");
                    // Marks billed the tblTranDetail row whose id equals this grid row's KotID in
                    // cell 0.
                    Cmd = new TORRAVIO.Data.OleDbCommand("update tblTranDetail SET isbilled=1 where id=" + Convert.ToDouble(dgvPurchase.Rows[i].Cells[0].Value.ToString()).ToString() + " ", Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                    Cmd.Cancel();
                }
                else
                {
                    if (LOPI == 0)
                    {
                        // This pass copies only VAT-rated rows.
                        if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString()) > 0)
                        {
                            Cmd = new TORRAVIO.Data.OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid.ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()).ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[5].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()).ToString() + ",'" + Util.FixQuotes(dgvPurchase.Rows[i].Cells[9].Value.ToString()) + "','" + Util.FixQuotes(dgvPurchase.Rows[i].Cells[1].Value.ToString()) + "'," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[0].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[10].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[11].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[12].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[13].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[14].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[15].Value.ToString()).ToString() + ")", Util.CON);
                            Cmd.Transaction = tran;
                            Cmd.ExecuteNonQuery();
                            KotTax.SaveOther(Util.CON, tran, dgvPurchase.Rows[i], "tblTranDetail", "OTHER");
                            Cmd = new TORRAVIO.Data.OleDbCommand("update tblTranDetail SET isbilled=1 where id=" + Convert.ToDouble(dgvPurchase.Rows[i].Cells[0].Value.ToString()).ToString() + " ", Util.CON);
                            Cmd.Transaction = tran;
                            Cmd.ExecuteNonQuery();
                            Cmd.Cancel();
                        }
                    }
                    else
                    {
                        // This pass copies only rows with no positive VATPer.
                        if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString()) <= 0)
                        {
                            Cmd = new TORRAVIO.Data.OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid.ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()).ToString() + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[5].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()).ToString() + ",'" + Util.FixQuotes(dgvPurchase.Rows[i].Cells[9].Value.ToString()) + "','" + Util.FixQuotes(dgvPurchase.Rows[i].Cells[1].Value.ToString()) + "'," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[0].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[10].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[11].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[12].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[13].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[14].Value.ToString()).ToString() + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[15].Value.ToString()).ToString() + ")", Util.CON);
                            Cmd.Transaction = tran;
                            Cmd.ExecuteNonQuery();
                            KotTax.SaveOther(Util.CON, tran, dgvPurchase.Rows[i], "tblTranDetail", "OTHER");
                            Cmd = new TORRAVIO.Data.OleDbCommand("update tblTranDetail SET isbilled=1 where id=" + Convert.ToDouble(dgvPurchase.Rows[i].Cells[0].Value.ToString()).ToString() + " ", Util.CON);
                            Cmd.Transaction = tran;
                            Cmd.ExecuteNonQuery();
                            Cmd.Cancel();
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Deletes every tblTranDetail row for tranid inside tran.
        /// </summary>
        private void DeleteKOT()
        {
            Cmd = new TORRAVIO.Data.OleDbCommand("delete from tblTranDetail where TranId=" + tranid.ToString(), Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Same delete against tblTranDetailp.
        /// </summary>
        private void DeleteKOTp()
        {
            Cmd = new TORRAVIO.Data.OleDbCommand("delete from tblTranDetailp where TranId=" + tranid.ToString(), Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Rebuilds grouptax with one row per selected grid line: id from cell 1, Rate, a taxable
        /// base in gsamt and the CGSTPer value in hsncode. VATCOUNT and TYPECOUNT choose rows the
        /// way valuevat and LOPI do in InsertDetails.
        /// </summary>
        private void grouptotal(int VATCOUNT, int TYPECOUNT)
        {
            // When TableBillTax reports the grid active, TableBillTax.Base supplies each row's
            // base in every branch below.
            bool bill_mode = TableBillTax.Active(dgvPurchase);
            // A new table on each call, so earlier results are discarded and the column setup
            // below runs every time.
            grouptax = new System.Data.DataTable();
            if (grouptax.Rows.Count == 0)
            {
                grouptax.Columns.Add("id");
                grouptax.Columns.Add("Rate", typeof(double));
                grouptax.Columns.Add("gsamt", typeof(double));
                grouptax.Columns.Add("hsncode", typeof(double));
            }
            // An empty discount box is written back to the form as "0" so the comparison that
            // follows can parse it.
            if (txtdisper.Text == "")
                txtdisper.Text = "0";
            // With a bill discount above zero, the base outside bill mode is AfterDiscountOf for
            // the row; with none it is plain quantity × rate.
            if (Convert.ToDouble(txtdisper.Text) > 0)
            {
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    if (VATCOUNT == 1)
                    {
                        int id = Convert.ToInt32(dgvPurchase.Rows[i].Cells[1].Value);
                        double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                        double Amount = bill_mode ? TableBillTax.Base(dgvPurchase.Rows[i]) : AfterDiscountOf(dgvPurchase.Rows[i]);
                        string hsncode = (dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString());
                        grouptax.Rows.Add(id, rate, Amount, hsncode);

                    }
                    else
                    {
                        if (TYPECOUNT == 0)
                        {
                            if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString()) > 0)
                            {
                                int id = Convert.ToInt32(dgvPurchase.Rows[i].Cells[1].Value);
                                double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                                double Amount = bill_mode ? TableBillTax.Base(dgvPurchase.Rows[i]) : AfterDiscountOf(dgvPurchase.Rows[i]);
                                string hsncode = (dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString());
                                grouptax.Rows.Add(id, rate, Amount, hsncode);

                            }
                        }
                        else
                        {
                            if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString()) <= 0)
                            {
                                int id = Convert.ToInt32(dgvPurchase.Rows[i].Cells[1].Value);
                                double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                                double Amount = bill_mode ? TableBillTax.Base(dgvPurchase.Rows[i]) : AfterDiscountOf(dgvPurchase.Rows[i]);
                                string hsncode = (dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString());
                                grouptax.Rows.Add(id, rate, Amount, hsncode);

                            }
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    if (VATCOUNT == 1)
                    {
                        int id = Convert.ToInt32(dgvPurchase.Rows[i].Cells[1].Value);
                        double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                        // Without a discount the base is Qty × Rate, e.g. 3 × 120 = 360 in gsamt.
                        double Amount = bill_mode ? TableBillTax.Base(dgvPurchase.Rows[i]) : Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                        string hsncode = (dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString());
                        grouptax.Rows.Add(id, rate, Amount, hsncode);

                    }
                    else
                    {
                        if (TYPECOUNT == 0)
                        {
                            if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString()) > 0)
                            {
                                int id = Convert.ToInt32(dgvPurchase.Rows[i].Cells[1].Value);
                                double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                                double Amount = bill_mode ? TableBillTax.Base(dgvPurchase.Rows[i]) : Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                                string hsncode = (dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString());
                                grouptax.Rows.Add(id, rate, Amount, hsncode);

                            }
                        }
                        else
                        {
                            if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString()) <= 0)
                            {
                                int id = Convert.ToInt32(dgvPurchase.Rows[i].Cells[1].Value);
                                double rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                                double Amount = bill_mode ? TableBillTax.Base(dgvPurchase.Rows[i]) : Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value);
                                string hsncode = (dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString());
                                grouptax.Rows.Add(id, rate, Amount, hsncode);

                            }
                        }
                    }
                }

            }
        }
    }
}
