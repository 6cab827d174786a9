/*
 * Runs a complementary-sale screen: a group tile lists its item tiles, an item tile adds a priced
 * row to dgvPurchase, and an on-screen keypad or cell edits change that row. Each row change
 * recomputes discount, tax, service charge and row amount, and calculateTotal sums column 13 into
 * txtamt. Saving validates the form and opens one OleDb transaction on Util.CON. It writes a
 * tblTranMaster header with TranType 4 in Save mode and one tblTranDetail row per grid row, then
 * commits, prints a receipt and reopens a fresh copy of the window. tranid, tran and Cmd are
 * shared by the save helpers, so those helpers depend on btnSave_Click having begun the
 * transaction and settled tranid.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;
using DataGridViewCellEventArgs = TORRAVIO.Controls.DataGridViewCellEventArgs;
using DataGridViewCellStyle = TORRAVIO.Controls.DataGridViewCellStyle;
using MessageBox = TORRAVIO.MessageBox;
using DataGridViewTriState = System.Windows.Forms.DataGridViewTriState;

namespace TORRAVIO
{
    public partial class frmcomplementrySale : FormWindow
    {
        #region Variables
        /// <summary>
        /// Reused for every write in a save; each helper replaces it with a new command bound to
        /// the shared transaction.
        /// </summary>
        OleDbCommand Cmd;
        /// <summary>
        /// da and dt are overwritten by each query that fetches groups or items, so they hold only
        /// the latest result.
        /// </summary>
        OleDbDataAdapter da;
        ClsUtility Util;
        DataTable dt;
        /// <summary>
        /// Running sum used only inside calculateTotal, which resets it to zero after writing
        /// txtamt.
        /// </summary>
        double subtotal = 0;
        /// <summary>
        /// One transaction spans header, detail and bill-counter writes; the catch in btnSave_Click
        /// rolls it back when it is set.
        /// </summary>
        OleDbTransaction tran;
        /// <summary>
        /// tranid is the tblTranMaster ID used by every insert, the delete and the Print queries;
        /// rowindex and cellindex come from the last grid click and steer the keypad; TblID comes
        /// from the last table tile click and stays 0 if none was picked.
        /// </summary>
        int tranid, rowindex, cellindex, TblID;
        #endregion

        #region Default Methods
        public frmcomplementrySale()
        {
            InitializeComponent();
            Util = new ClsUtility();
            // The leading space is allowed for because ValidateFields and insertTranmaster compare
            // the trimmed text with "&Save".
            btnSave.SetValue(Compat.LegacyTextProperty, " &Save");

            // Leaving a cell recomputes that row through DiscountAtEdit, as CellEndEdit does.
            DirectPortUi.AttachCellLeave(dgvPurchase, dgvPurchase_CellLeave);
            DirectPortUi.FixComboDisplay(cmbwaiter);
        }
        #endregion

        #region User Defined Methods
        /// <summary>
        /// Fills group tiles, table tiles and the waiter list (showing WaiterName, keyed by ID),
        /// then proposes the next KOT number.
        /// </summary>
        private void frmcomplementrySale_Load(object sender, RoutedEventArgs e)
        {
            fetchGroup();
            FetchTable();
            Util.FillComboBox(cmbwaiter, Util.CON, "Select ID,WaiterName from tblWaiter", "WaiterName", "ID");
            txtKOT.Text = SerialNo();
        }
        /// <summary>
        /// Makes one tile per visible tblGroup row: the caption comes from GroupName, the image
        /// from the GroupImage file name in the group image folder, and the Tag keeps the group ID
        /// that buttonv_Click puts into its item query.
        /// </summary>
        private void fetchGroup()
        {
            da = new OleDbDataAdapter("Select ID,GroupName,GroupImage,Visibility from tblGroup where  Visibility=1", Util.CON);
            dt = new DataTable();
            da.Fill(dt);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button GroupButton = new Button();
                GroupButton.SetResourceReference(StyleProperty, "TileButton");
                GroupButton.Content = DirectPortUi.Content(dt.Rows[i][1].ToString(), ImageHelper.Load(System.IO.Path.Combine(ImageHelper.ImageFolder("GroupImage"), dt.Rows[i]["GroupImage"].ToString() ?? ""), 160));
                GroupButton.Tag = dt.Rows[i][0].ToString();
                GroupButton.Click += new RoutedEventHandler(buttonv_Click);
                panel4.Children.Add(GroupButton);
            }
        }
        /// <summary>
        /// Remembers the chosen table; insertTranmaster writes TblID as TableIDNo.
        /// </summary>
        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button btnTable = (sender as Button);
            if (btnTable != null)
            {
                TblID = Convert.ToInt32(btnTable.Tag.ToString());
            }
        }
        /// <summary>
        /// Replaces the item tiles in panel5 with those of the clicked group; panel5 is emptied in
        /// both branches, so a group with no items leaves it blank.
        /// </summary>
        private void buttonv_Click(object sender, RoutedEventArgs e)
        {
            Button MyButton = sender as Button;
            MyButton.BackColor= Color.AliceBlue;
            if (MyButton != null)
            {
                da = new OleDbDataAdapter("Select * from tblItem where GroupID=" + MyButton.Tag.ToString(), Util.CON);
                dt = new DataTable();
                da.Fill(dt);
                if (dt.Rows.Count > 0)
                {
                    if (panel5.Children.Count > 0)
                    {
                        // Removing from the end keeps the remaining indexes valid while the
                        // collection shrinks.
                        for (int j = panel5.Children.Count - 1; j >= 0; j--)
                        {
                            panel5.Children.RemoveAt(j);
                        }
                    }
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        Button btChildbtn = new Button();
                        btChildbtn.SetResourceReference(StyleProperty, "TileButton");
                        // Column 2 of tblItem is used as the caption and column 0 as the Tag,
                        // which buttonI_Click reads as the item ID.
                        btChildbtn.Content = DirectPortUi.Content(dt.Rows[i][2].ToString(), ImageHelper.Load(System.IO.Path.Combine(ImageHelper.ImageFolder("ItemImage"), dt.Rows[i]["ItemImage"].ToString() ?? ""), 160));
                        btChildbtn.Tag = dt.Rows[i][0].ToString();
                        btChildbtn.Click += new RoutedEventHandler(buttonI_Click);
                        panel5.Children.Add(btChildbtn);
                    }
                }
                else
                {
                    if (panel5.Children.Count > 0)
                    {
                        for (int j = panel5.Children.Count - 1; j >= 0; j--)
                        {
                            panel5.Children.RemoveAt(j);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds the clicked item as a new grid row with quantity 1; if the item ID is already in
        /// column 3 of an earlier row, nothing is added and only the total is refreshed.
        /// </summary>
        private void buttonI_Click(object sender, RoutedEventArgs e)
        {
            int iRow = -1;
            double Disamt = 0;
            Button Mybtn = sender as Button;
            if (Mybtn != null)
            {
                da = new OleDbDataAdapter("Select I.ID,I.GroupID,G.GroupName,I.ItemName,I.Rate,I.TaxID,T.TaxName,T.TaxPercent,I.Discount,I.ServiceChargeApplicable from tblItem as I,tblGroup as G,tblTaxMaster as T where I.ID=" + Mybtn.Tag.ToString() + "and I.GroupID=G.ID and I.TaxID=T.ID and I.Visibility=1", Util.CON);
                DataTable dt1 = new DataTable();
                da.Fill(dt1);
                foreach (DataRow dr1 in dt1.Rows)
                {
                    // Column map used across the form: 0 serial, 1 group ID, 2 group name, 3 item
                    // ID, 4 item name, 5 qty, 6 rate, 7 discount %, 8 discount amount, 9 tax name,
                    // 10 tax %, 11 tax amount, 12 service charge, 13 row amount; the last grid row
                    // is left out of the duplicate check.
                    if (dgvPurchase.Rows.Count > 1)
                    {
                        for (int i = 0; i < dgvPurchase.Rows.Count - 1; i++)
                        {
                            if (dgvPurchase.Rows[i].Cells[3].Value != null && dgvPurchase.Rows[i].Cells[3].Value.ToString() == dr1["ID"].ToString())
                            {
                                iRow = i;
                            }
                        }
                    }
                }
                foreach (DataRow dr1 in dt1.Rows)
                {
                    if (iRow == -1)
                    {
                        int row = dgvPurchase.Rows.Count;
                        dgvPurchase.Rows.Add();
                        dgvPurchase.Rows[row].Cells[0].Value = row + 1;
                        dgvPurchase.Rows[row].Cells[1].Value = dr1["GroupID"].ToString();
                        dgvPurchase.Rows[row].Cells[2].Value = dr1["GroupName"].ToString();
                        dgvPurchase.Rows[row].Cells[3].Value = dr1["ID"].ToString();
                        dgvPurchase.Rows[row].Cells[4].Value = dr1["ItemName"].ToString();
                        dgvPurchase.Rows[row].Cells[5].Value = "1";
                        dgvPurchase.Rows[row].Cells[6].Value = dr1["Rate"].ToString();
                        dgvPurchase.Rows[row].Cells[7].Value = dr1["Discount"].ToString();//discountpercent
                        // Example: qty 1, rate 200, discount 10% gives 1*200*10/100 = 20.
                        Disamt = Convert.ToDouble(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[row].Cells[6].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[row].Cells[7].Value.ToString()) / 100;
                        dgvPurchase.Rows[row].Cells[8].Value = Disamt.ToString();//discountamount
                        dgvPurchase.Rows[row].Cells[9].Value = dr1["TaxName"].ToString();//taxname
                        dgvPurchase.Rows[row].Cells[10].Value = dr1["TaxPercent"].ToString();
                        // Tax applies to the discounted value: with 5%, (200 - 20) * 5 / 100 = 9.
                        double TaxAmt = (Convert.ToDouble(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[row].Cells[6].Value.ToString()) - Disamt) * Convert.ToDouble(dr1["TaxPercent"].ToString()) / 100;
                        dgvPurchase.Rows[row].Cells[11].Value = TaxAmt.ToString();
                        double SerChargAmt = 0.0;
                        if (dr1["ServiceChargeApplicable"].ToString().Trim() != "0")
                        {
                            DataTable serchg = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
                            // Service charge uses the first tblServiceCharges value on the
                            // undiscounted qty*rate: at 10%, 200 * 10 / 100 = 20.
                            SerChargAmt = Convert.ToDouble(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[row].Cells[6].Value.ToString()) * Convert.ToDouble(serchg.Rows[0][0].ToString()) / 100;
                            dgvPurchase.Rows[row].Cells[12].Value = SerChargAmt.ToString();
                        }
                        else
                        {
                            dgvPurchase.Rows[row].Cells[12].Value = SerChargAmt.ToString();
                        }
                        // Row amount = qty*rate - discount + tax + service charge, e.g. 200 - 20 +
                        // 9 + 20 = 209.
                        double amount = Convert.ToDouble(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[row].Cells[6].Value.ToString()) - Disamt + TaxAmt + SerChargAmt;
                        dgvPurchase.Rows[row].Cells[13].Value = amount.ToString();
                    }
                }
                calculateTotal();
            }
        }
        /// <summary>
        /// Returns the first missing-field message and focuses that control, or "" when the form is
        /// complete; as a side effect in Save mode it sets tranid to max(tblTranMaster.ID) + 1, or
        /// 1 when the table is empty (max returns an empty value), e.g. max 41 gives 42.
        /// </summary>
        string ValidateFields()
        {
            if (txtKOT.Text == "")
            {
                txtKOT.Focus();
                return "Please Enter KOT NO";
            }
            else if (cmbwaiter.Text == "")
            {
                cmbwaiter.Focus();
                return "Please Select Waiter";
            }
            else if (txtamt.Text == "")
            {
                txtamt.Focus();
                return "Please Enter Amount";
            }
            else
            {
                if (btnSave.Text.Trim() == "&Save")
                {
                    da = new OleDbDataAdapter("select max(ID) from tblTranMaster", Util.CON);
                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    if (dt.Rows[0][0].ToString() == "")
                    {
                        tranid = 1;
                    }
                    else
                    {
                        tranid = Convert.ToInt32(dt.Rows[0][0].ToString()) + 1;
                    }
                }
                return "";
            }
        }
        /// <summary>
        /// Adds column 13 of every grid row and writes the sum rounded to a whole number, midpoints
        /// away from zero, as two decimals, e.g. 208.5 shows "209.00"; any conversion error is
        /// caught and txtamt keeps its previous text.
        /// </summary>
        public void calculateTotal()
        {
            try
            {
                for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                {
                    subtotal += Convert.ToDouble(dgvPurchase.Rows[i].Cells[13].Value.ToString());
                }
                txtamt.Text = Math.Round(subtotal, MidpointRounding.AwayFromZero).ToString("0.00");
                subtotal = 0;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Maps keypad codes to text for key: 0 to 9 are digits, 10 is the decimal point, 11 clears
        /// the cell, and any other code does nothing.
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
        /// Appends to the grid cell chosen by the last CellClick, but only when that cell is the
        /// quantity column 5; the empty string clears the chosen cell whatever its column.
        /// </summary>
        private void key(string i)
        {
            if (cellindex == 5)
            {
                dgvPurchase.Rows[rowindex].Cells[cellindex].Value = dgvPurchase.Rows[rowindex].Cells[cellindex].Value.ToString() + i;
            }
            if (i == "")
            {
                dgvPurchase.Rows[rowindex].Cells[cellindex].Value = "";
            }
        }
        #endregion

        #region Events
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }
        #endregion


        /// <summary>
        /// Recomputes discount, tax, service charge and amount for one row after its quantity, rate
        /// or discount cell changes, then refreshes the total; any exception is swallowed, leaving
        /// the row as it was.
        /// </summary>
        private void DiscountAtEdit(int row)
        {

            try
            {
                // Looks up the item named in column 3 for its tax percent and service-charge flag;
                // unlike buttonI_Click this query has no Visibility filter.
                da = new OleDbDataAdapter("Select I.ID,I.GroupID,G.GroupName,I.ItemName,I.Rate,I.TaxID,T.TaxName,T.TaxPercent,I.Discount,I.ServiceChargeApplicable from tblItem as I,tblGroup as G,tblTaxMaster as T where I.ID=" + Convert.ToInt32(dgvPurchase.Rows[row].Cells[3].Value.ToString()).ToString() + " and I.GroupID=G.ID and I.TaxID=T.ID", Util.CON);
                DataTable dt = new DataTable();
                da.Fill(dt);
                decimal SubTotal = 0, DiscountAmt = 0;
                decimal OrgItemDiscountAmt = 0, ItemGranttotal;
                var ItemID = 0;
                if (dgvPurchase.Rows[row].Cells[3].Value.ToString() != "")
                {
                    ItemID = Convert.ToInt32(dgvPurchase.Rows[row].Cells[3].Value.ToString());
                    for (int i = 0; i < dgvPurchase.Rows.Count; i++)
                    {
                        if (ItemID == Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()))
                        {
                            // Adds the catalogue rate once for each grid row holding the same item
                            // ID.
                            SubTotal += Convert.ToDecimal(dt.Rows[0]["Rate"].ToString());
                        }
                    }

                    // DiscountAmt stays zero, so the tax and row total below use the full qty*rate
                    // while cell 8 still receives the percentage discount.
                    DiscountAmt = 0;
                    OrgItemDiscountAmt = (Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[6].Value.ToString()) * (Convert.ToDecimal(dgvPurchase.Rows[row].Cells[7].Value.ToString())) / Convert.ToDecimal(100.00));
                    dgvPurchase.Rows[row].Cells[8].Value = OrgItemDiscountAmt.ToString();


                    // Example: qty 3, rate 200, tax 5% gives (600 - 0) * 5 / 100 = 30.
                    decimal TaxAmt = ((((Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[6].Value.ToString())) - DiscountAmt) * Convert.ToDecimal(dt.Rows[0]["TaxPercent"].ToString()) / 100));
                    dgvPurchase.Rows[row].Cells[11].Value = TaxAmt.ToString();
                    decimal ServCharAmt = 0;
                    if (dt.Rows[0]["ServiceChargeApplicable"].ToString().Trim() != "0")
                    {
                        DataTable serchg = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
                        // At a 10% service charge, 3 * 200 * 10 / 100 = 60.
                        ServCharAmt = Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[6].Value.ToString()) * Convert.ToDecimal(serchg.Rows[0][0].ToString()) / 100;
                        dgvPurchase.Rows[row].Cells[12].Value = ServCharAmt.ToString();
                    }
                    else
                    {
                        dgvPurchase.Rows[row].Cells[12].Value = ServCharAmt.ToString();
                    }
                    // Row total = qty*rate - 0 + tax + service charge, e.g. 600 + 30 + 60 = 690.
                    ItemGranttotal = ((Convert.ToDecimal(dgvPurchase.Rows[row].Cells[5].Value.ToString()) * Convert.ToDecimal(dgvPurchase.Rows[row].Cells[6].Value.ToString())) - DiscountAmt + TaxAmt + ServCharAmt);
                    dgvPurchase.Rows[row].Cells[13].Value = ItemGranttotal.ToString();
                }
                calculateTotal();
            }
            catch (Exception)
            {
            }
        }


        #region Offline

        /// <summary>
        /// Stores the clicked position for the keypad; a click on the MyButton column asks before
        /// removing that row, and the total is recomputed whether or not the row is removed.
        /// </summary>
        private void dgvPurchase_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            rowindex = dgvPurchase.SelectedCells[0].RowIndex;
            cellindex = dgvPurchase.CurrentCell.ColumnIndex;
            if (e.ColumnIndex == dgvPurchase.Columns["MyButton"].Index && e.RowIndex >= 0)
            {
                DialogResult result = MessageBox.Show(this, "Do you want to remove this row?", "RetailKey Dine", MessageBoxButtons.YesNo);
                if (result == TORRAVIO.DialogResult.Yes)
                {
                    dgvPurchase.Rows.RemoveAt(e.RowIndex);
                }
                calculateTotal();
            }
        }
        private void btnone_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(1);
        }
        private void btntwo_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(2);
        }
        private void btnThree_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(3);
        }
        private void btnfour_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(4);
        }
        private void btnFive_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(5);
        }
        private void btnsix_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(6);
        }
        private void btnseven_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(7);
        }
        private void btneight_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(8);
        }
        private void btnnine_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(9);
        }
        private void btnZero_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(0);
        }
        private void btndot_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(10);
        }
        private void btndel2_Click(object sender, RoutedEventArgs e)
        {
            switchcaseNumeric(11);
        }
        /// <summary>
        /// Recomputes the edited row when editing ends; CellLeave calls the same method.
        /// </summary>
        private void dgvPurchase_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            int row = e.RowIndex;

            DiscountAtEdit(row);
        }
        /// <summary>
        /// Proposes the next type-2 bill number from BillNumbers when BillStock is available,
        /// otherwise max(BillNo) + 1 from tblBillNo, or "1" when no row comes back.
        /// </summary>
        private string SerialNo()
        {
            if (BillStock.Available)
            {
                return BillNumbers.Next(2);
            }

            DataTable dt = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=" + 2);
            return dt.Rows.Count == 0 ? "1" : (Convert.ToInt32(dt.Rows[0][0].ToString()) + 1).ToString();
        }
        /// <summary>
        /// Makes one tile per visible table; tables whose Status is 1 are coloured red, and the Tag
        /// keeps the table ID for buttonT_Click.
        /// </summary>
        private void FetchTable()
        {
            DataTable dtTab = Util.SelectParticular("tblTableName", "ID,TableName,Status", "Visibility=1");
            for (int i = 0; i < dtTab.Rows.Count; i++)
            {
                Button btnTable = new Button();
                btnTable.SetResourceReference(StyleProperty, "TileButton");

                btnTable.Text = dtTab.Rows[i]["TableName"].ToString();
                // Column 2 is Status from the select list above.
                if (Convert.ToInt32(dtTab.Rows[i][2].ToString()) == 1)
                {
                    btnTable.BackColor = Color.Red;
                }

                btnTable.Tag = dtTab.Rows[i][0].ToString();
                btnTable.Click += new RoutedEventHandler(buttonT_Click);
                pnlTable.Children.Add(btnTable);
            }
        }
        /// <summary>
        /// In Save mode writes the header inside the shared transaction, using txtamt as both
        /// SubTotal and GrandTotal, TableStatus 0 and TranType 4, then raises the type-2 counter in
        /// tblBillNo; in Update mode it writes nothing.
        /// </summary>
        private void insertTranmaster()
        {
            if (btnSave.Text.Trim() == "&Save")
            {
                Cmd = new OleDbCommand("Insert into tblTranMaster(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID) VALUES ("
                     + tranid + ",'"
                     + txtKOT.Text.Trim().Replace("'", "''") + "', '"
                     + Convert.ToDateTime(txtdate.Text.Trim()).ToString() + "',"
                     + TblID + ","
                     + 0 + ","
                     + Convert.ToInt32(cmbwaiter.SelectedValue) + ","
                     + Convert.ToDouble(txtamt.Text.Trim()) + ","
                     + Convert.ToDouble(txtamt.Text.Trim()) + ","
                     + 4 + ","
                     + ClsUtility.LoginAutoID + ")", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();

                Cmd = new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=2", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();

            }
        }
        /// <summary>
        /// Writes one tblTranDetail row per grid row under tranid, inside the shared transaction.
        /// </summary>
        private void InsertDetails()
        {
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                Cmd = new OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,TaxName,TaxPer,TaxAmount,ServiceCharges,Amount) VALUES (" +
                      tranid + "," +
                    Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()) + "," +
                    Convert.ToInt32(dgvPurchase.Rows[i].Cells[5].Value.ToString()) + "," +
                    Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString()) + "," +
                    Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()) + "," +
                    Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()) + ",'" +
                    dgvPurchase.Rows[i].Cells[9].Value.ToString().Replace("'", "''") + "'," +
                  Convert.ToDouble(dgvPurchase.Rows[i].Cells[10].Value.ToString()) + "," +
                    Convert.ToDouble(dgvPurchase.Rows[i].Cells[11].Value.ToString()) + "," +
                    Convert.ToDouble(dgvPurchase.Rows[i].Cells[12].Value.ToString()) + "," +
                    Convert.ToDouble(dgvPurchase.Rows[i].Cells[13].Value.ToString()) + ")", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes every detail row of tranid; in Update mode it runs before InsertDetails so the
        /// saved details are replaced by the grid rows.
        /// </summary>
        private void DeleteKOT()
        {
            Cmd = new OleDbCommand("delete from tblTranDetail where TranId=" + tranid, Util.CON);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Prints the receipt: item lines come from the grid, while the tax, discount and
        /// service-charge summary is read back from tblTranDetail, so it works only after the save
        /// has been committed.
        /// </summary>
        private void Print()
        {
            TORRAVIO.Reporting.CryComplementarySale report = new TORRAVIO.Reporting.CryComplementarySale();
            report.ReportDefinition.ReportObjects["txtBillNo"].Text = txtKOT.Text.Trim();
            report.ReportDefinition.ReportObjects["txtwaiterName"].Text = cmbwaiter.Text.Trim();
            DataTable dt = new DataTable();
            dt.Columns.Add("Description");
            dt.Columns.Add("Qty", typeof(int));
            dt.Columns.Add("Rate", typeof(double));
            dt.Columns.Add("Amount", typeof(double));

            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                dt.Rows.Add();
                dt.Rows[dt.Rows.Count - 1]["Description"] = dgvPurchase.Rows[i].Cells[4].Value.ToString();
                dt.Rows[dt.Rows.Count - 1]["Qty"] = dgvPurchase.Rows[i].Cells[5].Value.ToString();
                dt.Rows[dt.Rows.Count - 1]["Rate"] = dgvPurchase.Rows[i].Cells[6].Value.ToString();
                // The printed line amount is qty*rate alone; discount, tax and service charge
                // appear in the sub-report.
                dt.Rows[dt.Rows.Count - 1]["Amount"] = Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
            }

            // Groups the saved lines by tax name and percent; Amount is the taxable value qty*rate
            // minus discount, shown as "TaxName on Amount".
            DataTable dtstax = Util.SelectParticular("tblTranDetail", "TaxName,TaxPer,iif(Sum(TaxAmount) is null,0,Sum(TaxAmount)) as TaxAmount,iif(Sum(qty*rate)-sum(DiscountAmount) is null,0,Sum(qty*rate)-sum(DiscountAmount)) as Amount", "TranID=" + tranid + " group by TaxName,TaxPer");
            // Only discount percents whose summed discount is above zero get a "Dis n% on amount"
            // line.
            DataTable DtDis = Util.SelectParticular("tblTranDetail", "DiscountPer,iif(Sum(DiscountAmount) is null,0,Sum(DiscountAmount)) as DiscountAmount ,Sum(qty*rate) as Amount", "TranID=" + tranid + "  group by DiscountPer having  Sum(DiscountAmount)>0");
            // Without a GROUP BY this aggregate returns one row; when no line has a service charge
            // its sum is 0 and the row added below stays blank.
            DataTable DtServschg = Util.SelectParticular("tblTranDetail", "iif(Sum(ServiceCharges) is null,0,Sum(ServiceCharges)) as ServiceCharges,iif(Sum(qty*rate) is null,0,Sum(qty*rate)) as Amount", "TranID=" + tranid + " and ServiceCharges > 0");
            DataTable dtserchg = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
            DataTable dtstax2 = new DataTable();
            dtstax2.Columns.Add("GrandTotal");
            dtstax2.Columns.Add("TaxName");
            dtstax2.Columns.Add("TaxAmount", typeof(double));
            for (int i = 0; i < dtstax.Rows.Count; i++)
            {
                dtstax2.Rows.Add();
                dtstax2.Rows[dtstax2.Rows.Count - 1]["TaxName"] = dtstax.Rows[i]["TaxName"].ToString() + " on " + dtstax.Rows[i]["Amount"].ToString();
                dtstax2.Rows[dtstax2.Rows.Count - 1]["TaxAmount"] = dtstax.Rows[i]["TaxAmount"].ToString();
            }
            for (int i = 0; i < DtDis.Rows.Count; i++)
            {
                dtstax2.Rows.Add();
                dtstax2.Rows[dtstax2.Rows.Count - 1]["TaxName"] = "Dis " + DtDis.Rows[i]["DiscountPer"].ToString() + "% on " + DtDis.Rows[i]["Amount"].ToString();
                dtstax2.Rows[dtstax2.Rows.Count - 1]["TaxAmount"] = DtDis.Rows[i]["DiscountAmount"].ToString();
            }
            for (int i = 0; i < DtServschg.Rows.Count; i++)
            {
                dtstax2.Rows.Add();
                if (Convert.ToDouble(DtServschg.Rows[i]["ServiceCharges"].ToString()) > 0)
                {
                    dtstax2.Rows[dtstax2.Rows.Count - 1]["TaxName"] = "Service Charge " + dtserchg.Rows[0]["ServiceCharge"].ToString() + "% on " + DtServschg.Rows[i]["Amount"].ToString();
                    dtstax2.Rows[dtstax2.Rows.Count - 1]["TaxAmount"] = DtServschg.Rows[i]["ServiceCharges"].ToString();
                }
            }
            // The last summary row carries only the grand total; txtamt is already whole, so
            // Math.Round here does not change it.
            dtstax2.Rows.Add();
            dtstax2.Rows[dtstax2.Rows.Count - 1]["GrandTotal"] = Math.Round(Convert.ToDouble(txtamt.Text.Trim())).ToString("0.00");
            report.SetDataSource(dt);
            report.OpenSubreport("CrySubSaleTax.rpt").SetDataSource(dtstax2);
            // One copy, not collated, pages 0 to 10.
            report.PrintToPrinter(1, false, 0, 10);
        }
        /// <summary>
        /// Resets the form by disposing and closing this window and showing a new instance modally,
        /// so the call returns only when that new window closes.
        /// </summary>
        public void R_efresh()
        {
            Dispose();
            Close();
            frmcomplementrySale _frmcomplementry = new frmcomplementrySale();
            _frmcomplementry.ShowDialog();
        }
        /// <summary>
        /// Save flow: validate, take the bill number, open the connection, begin the transaction,
        /// claim the number, write header and details, commit, sync stock, print, then reopen the
        /// form.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string str = "";
                str = ValidateFields();

                if (str == "")
                {
                    // When this hook is off, a valid form is left unsaved with no message.
                    if (!RedesignHooks.SaveBillWithoutAsking)
                    {
                        return;
                    }

                    if (btnSave.Text != "&Update")
                    {
                        // A new bill takes a fresh serial before the transaction; Update keeps the
                        // number already shown.
                        txtKOT.Text = SerialNo();
                    }
                    if (Util.CON.State == System.Data.ConnectionState.Closed)
                    {
                        Util.CON.Open();
                    }
                    tran = Util.CON.BeginTransaction();

                    if (btnSave.Text != "&Update")
                    {
                        // Runs inside the transaction and may replace tranid and the KOT text
                        // before the header uses them.
                        RedesignHooks.ClaimInSave(
                            Util.CON,
                            tran,
                            type: 2,
                            ref tranid,
                            billNo: txtKOT);
                    }

                    insertTranmaster();

                    if (btnSave.Text == "&Update")
                    {
                        DeleteKOT();
                    }
                    InsertDetails();
                    // Commit comes before stock sync and printing, since Print reads the committed
                    // detail rows.
                    tran.Commit();
                    Util.CON.Close();

                    BillStock.SyncAfterBill(this);

                    if (Printing.AfterSave.Enabled)
                    {
                        Printing.AfterSave.Receipt(this, tranid);
                    }
                    else
                    {
                        Print();
                    }
                    R_efresh();
                }
                else
                {
                    MessageBox.Show(str);
                }
            }
            catch (Exception ex)
            {
                // tran is still null when the failure comes before BeginTransaction, so nothing is
                // rolled back then.
                if (tran != null)
                {
                    tran.Rollback();
                }

                // Inventory errors show their own message; all others show one generic text.
                MessageBox.Show(ex is InventoryException ? ex.Message : "The transaction failed due to an error");
            }
            finally
            {
                // Runs on every path, including the early return, and closes the connection even
                // though the success path already closed it.
                Util.CON.Close();
            }
        }

        private void dgvPurchase_CellLeave(object sender, DataGridViewCellEventArgs e)
        {
            int row = e.RowIndex;
            DiscountAtEdit(row);
        }

        /// <summary>
        /// Throws away the current grid and inputs by reopening the form.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        #endregion
    }
}
