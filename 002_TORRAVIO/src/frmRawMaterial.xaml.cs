/*
 * Records raw-material purchases per shop, records issues of those materials, and reports stock,
 * all through one window with three tabs backed by an OLE DB database. On the purchase tab,
 * choosing an item pulls its unit, rate and tax rates. Saving runs CalCulateTotal into shared
 * amount fields and then inserts or updates a tblRowMaterial row. The issue tab works out
 * available stock as purchased minus issued and writes tblIssuedItem rows. The report tab shows
 * remaining stock per item or filtered purchase and issue lists. ISelectedgrid is shared by both
 * grids: whichever grid row was double-clicked last decides which record an update or delete
 * touches.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    public partial class frmRawMaterial : FormWindow
    {
        OleDbCommand Cmd;
        OleDbDataAdapter da;
        ClsUtility Util;
        OleDbTransaction tran;
        /// <summary>
        /// Quantity of the purchase row last double-clicked; DeleteValidation subtracts it from the
        /// item's purchased total to test whether deleting that row would leave less stock than was
        /// already issued.
        /// </summary>
        int TotalQty;
        /// <summary>
        /// Amounts written by CalCulateTotal and read straight afterwards by btnAdd_Click when it
        /// builds the insert or update statement.
        /// </summary>
        double dRate; double dTotalAmt; double dCgstAmt; double DsgstAmt; double GrandTotal; double totalvat;
        /// <summary>
        /// Row ID picked by double-clicking either grid; it is the target of the purchase update
        /// and delete and of the issue update, so a double-click on one grid changes what the other
        /// tab's buttons act on.
        /// </summary>
        int ISelectedgrid;
        string iUnit = string.Empty;
        string iSelectedValue = string.Empty;
        /// <summary>
        /// Builds the window, creates the shared utility object whose connection every query here
        /// uses, and hooks the digit-only key filters to the purchase and issue quantity boxes.
        /// </summary>
        public frmRawMaterial()
        {
            InitializeComponent();
            Util = new ClsUtility();
            Compat.KeyPress(txtQty, new KeyPressEventHandler(txtQty_KeyPress));
            Compat.KeyPress(txtIsuueQty, new KeyPressEventHandler(txtIsuueQty_KeyPress));
            DirectPortUi.FixComboDisplay(cmbItem, cmbShop, cmbBoxIssueItem, cmbfilterItem);
        }

        /// <summary>
        /// On load, the purchase grid shows today's purchases, the item and shop combos are filled,
        /// and the tab headers are hidden.
        /// </summary>
        private void frmRawMaterial_Load(object sender, RoutedEventArgs e) { ReteriveData(); ReteriveGroup(); HideTab(); }
        /// <summary>
        /// Blanks every tab header, so moving between tabs goes through the buttons that set
        /// tabControl1.SelectedIndex (next, back, generate report).
        /// </summary>
        public void HideTab()
        {
            foreach (TabItem obj in tabControl1.Items) { obj.Header = ""; }
        }

        /// <summary>
        /// Fills the purchase item combo and the shop combo; exceptions are rethrown to the caller.
        /// </summary>
        public void ReteriveGroup()
        {
            try
            {
                DataTable dt = new DataTable();
                // Lists only items flagged RawMaterial=1 whose group is named 'RAW MATERIAL'.
                da = new OleDbDataAdapter("select Ti.ID,Ti.ItemName,Ti.ItemUnit from  tblItem  TI,tblGroup Tg where Ti.[RawMaterial]=1 and  Tg.iD = Ti.GroupID  and  Tg.GroupName = 'RAW MATERIAL'", Util.CON);
                da.Fill(dt);
                // A placeholder row goes in at index 0 with no ID; ValidateField and
                // cmbItem_SelectedIndexChanged both treat index 0 as "nothing chosen".
                DataRow row = dt.NewRow(); row["ItemName"] = "--Select Item--"; dt.Rows.InsertAt(row, 0);
                cmbItem.DataSource = dt; cmbItem.DisplayMember = "ItemName"; cmbItem.ValueMember = "ID";

                DataTable dtable = Util.SelectParticular("tblShopMaster", "ID,Shop", "1=1");
                // With no shops, a single message entry sits at index 0, so ValidateField keeps
                // rejecting the save until a shop exists.
                if (dtable.Rows.Count > 0) { Util.FillCombo(cmbShop, "Shop", dtable, "Select Shop", "Shop", "ID"); }
                else { cmbShop.Items.Insert(0, "No Shop Has Been Created"); cmbShop.SelectedIndex = 0; }
            }
            catch (Exception) { throw; }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) { this.Close(); Dispose(); }
        /// <summary>
        /// Accepts only digits and control keys such as Backspace, which keeps the typed quantity a
        /// non-negative whole number before Convert.ToInt32 reads it.
        /// </summary>
        private void txtQty_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) { e.Handled = true; }
        }

        #region Add/Modify
        /// <summary>
        /// Looks up the tax rates for an HSN code and puts them in the CGST, SGST and VAT boxes
        /// that CalCulateTotal reads later; any failure is swallowed and leaves the boxes
        /// unchanged.
        /// </summary>
        public void GetTaxPercent(string ihsnCode)
        {
            try
            {
                DataTable dt = new DataTable();
                // At most two distinct rate/name pairs come back; for GST codes these are the two
                // halves of the tax, and the apostrophe doubling keeps a quote in the code from
                // ending the SQL string.
                dt = Util.SelectParticular("tblTax_Rate r,tblGSttax t,tblTax_HSN as h", "distinct top 2 r.TaxPercentage, t.TaxName", " t.id=r.TaxCode and h.HSNCode='" + ihsnCode.Replace("'", "''") + "'  and  r.taxcode=t.id  and r.hsncode=h.id");
                if (dt.Rows.Count > 0)
                {
                    // A non-VAT first row means GST: row 0 fills CGST, row 1 fills SGST and VAT is
                    // zeroed. A VAT first row zeroes both GST boxes and takes the VAT percentage.
                    if (dt.Rows[0]["TaxName"].ToString() != "VAT")
                    { txtCgst.Text = dt.Rows[0]["TaxPercentage"].ToString(); txtSgst.Text = dt.Rows[1]["TaxPercentage"].ToString(); VATPER.Text = "0"; }
                    else { txtCgst.Text = "0"; txtSgst.Text = "0"; VATPER.Text = dt.Rows[0]["TaxPercentage"].ToString(); }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// When a real item is chosen, fills the unit, rate and code boxes from tblItem and, if the
        /// item has an HSN code, its tax percentages.
        /// </summary>
        private void cmbItem_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbItem.SelectedIndex != 0)
            {
                string strhsncode = string.Empty;
                // SelectedValue holds the item ID, since ValueMember was set to "ID" in
                // ReteriveGroup.
                int iItem = Convert.ToInt16(cmbItem.SelectedValue);
                DataTable dt = new DataTable(); dt = Util.SelectParticular("tblItem", "[ItemUnit],[HSNCODE],[Rate]", "ID = " + iItem.ToString());
                if (dt.Rows.Count > 0) { txtUnit.Text = dt.Rows[0][0].ToString(); strhsncode = dt.Rows[0][1].ToString(); txtRate.Text = dt.Rows[0][2].ToString(); if (strhsncode != "") { GetTaxPercent(strhsncode); } }
                txtCode.Text = iItem.ToString();
            }
        }

        /// <summary>
        /// Works out the line amounts from the rate, quantity and tax boxes. Example: qty 10, rate
        /// 25, CGST 9, SGST 9, VAT 0 gives amount 250, CGST 22.5, SGST 22.5, VAT 0 and grand total
        /// 295. If any box fails to parse, the exception is swallowed and the fields keep their
        /// earlier values.
        /// </summary>
        public void CalCulateTotal()
        {
            try
            {
                dRate = Convert.ToDouble(txtRate.Text);
                double icgst = Convert.ToDouble(txtCgst.Text);
                double idsgst = Convert.ToDouble(txtSgst.Text);
                double iVat = Convert.ToDouble(VATPER.Text);
                dTotalAmt = Convert.ToDouble(txtQty.Text) * dRate;
                totalvat = (dTotalAmt * iVat) / 100;
                dCgstAmt = (dTotalAmt * icgst) / 100;
                DsgstAmt = (dTotalAmt * idsgst) / 100;
                GrandTotal = dTotalAmt + dCgstAmt + DsgstAmt + totalvat;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Saves the purchase line: validates, computes totals, then either inserts a new row or
        /// updates the row in ISelectedgrid, depending on the button caption.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            string IValicatedGrid = ValidateField();
            if (IValicatedGrid == "")
            {
                // The purchase date is today's date written as text in the current culture's
                // month-abbreviation form.
                DateTime iDate = System.DateTime.Now.Date; string itoday = iDate.ToString("MMM/dd/yyyy");
                string iItem = cmbItem.GetItemText(cmbItem.SelectedItem).ToString().Replace("'", "''");
                string iUnitText = txtUnit.Text.Replace("'", "''");
                int iShopID = Convert.ToInt32(cmbShop.SelectedValue);
                int iCode = Convert.ToInt32(txtCode.Text);
                int iQty = Convert.ToInt32(txtQty.Text);
                string str = string.Empty;
                // Must run before the SQL is built, because the statement reads the amount fields
                // that this call fills.
                CalCulateTotal();
                // The caption is "ADD" for a new line and becomes "MODIFY" after a purchase grid
                // row is double-clicked, which switches to an update of that row's ID.
                if (btnAdd.Content.ToString() == "ADD")
                { str = "Insert into tblRowMaterial([item_Code],[item_Description],[Unit],[Qty],[DateOfPurchase],[CgstAmount],[SgstAmount],[Amount],[Total],[Shop_ID],VATAMOUNT)Values (" + iCode.ToString() + ",'" + iItem + "','" + iUnitText + "'," + iQty.ToString() + ",'" + itoday + "'," + dCgstAmt.ToString() + "," + DsgstAmt.ToString() + "," + dTotalAmt.ToString() + "," + GrandTotal.ToString() + "," + iShopID.ToString() + "," + totalvat.ToString() + ")"; }
                else
                { str = "Update  tblRowMaterial set [item_Code]=" + iCode.ToString() + ",[item_Description] ='" + iItem + "',[Unit] ='" + iUnitText + "',[Qty]=" + iQty.ToString() + ",[DateOfPurchase]='" + itoday + "',[CgstAmount] = " + dCgstAmt.ToString() + ",[SgstAmount] = " + DsgstAmt.ToString() + ",[Amount] = " + dTotalAmt.ToString() + ",[Total] = " + GrandTotal.ToString() + " ,Shop_ID = " + iShopID.ToString() + ",VATAMOUNT=" + totalvat.ToString() + " where ID =" + ISelectedgrid.ToString(); }
                // The shared connection is opened only if closed and is left open afterwards for
                // later commands.
                if (Util.CON.State == ConnectionState.Closed) { Util.CON.Open(); }
                Cmd = new OleDbCommand(str, Util.CON); Cmd.ExecuteNonQuery(); Cmd.Cancel();
                MessageBox.Show("SAVED SUCCESSFULLY");
                // Reopens the window from scratch, which also puts the caption back to "ADD" and
                // clears the selected row.
                Refresh();
            }
            else { MessageBox.Show(IValicatedGrid); }
        }

        /// <summary>
        /// Closes and disposes this window, then shows a new instance modally, so every field
        /// resets and Load runs again; control returns here only when the new window closes.
        /// </summary>
        public void Refresh()
        {
            this.Close(); Dispose();
            frmRawMaterial objfrmRawMaterial = new frmRawMaterial(); objfrmRawMaterial.ShowDialog();
        }

        /// <summary>
        /// Returns an empty string when the purchase can be saved, otherwise the first problem
        /// found, checked in the order quantity, shop, item.
        /// </summary>
        public string ValidateField()
        {
            if (string.IsNullOrEmpty(txtQty.Text)) { return "PLEASE ENTER THE QUANTITY"; }
            else if (cmbShop.SelectedIndex == 0) { return "Please Select One Shop"; }
            else if (cmbItem.SelectedIndex == 0) { return "Please Select Item"; }
            else { return ""; }
        }

        /// <summary>
        /// Binds today's purchases, joined to their shop names, to the purchase grid and sets
        /// widths and headers; when nothing was bought today the grid is not rebound and keeps its
        /// earlier contents.
        /// </summary>
        public void ReteriveData()
        {
            string iday = System.DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string istr = string.Empty;
            try
            {
                DataTable d1 = new DataTable();
                istr = "Select tr.Shop_ID,ts.Shop,tr.ID,tr.item_Code,tr.item_Description,tr.Unit,tr.Qty,tr.DateOfPurchase,tr.CgstAmount,tr.SgstAmount,VATAMOUNT,tr.Amount,tr.Total    from tblShopMaster ts,tblRowMaterial TR where Ts.ID =  TR.Shop_ID  and DateOfPurchase = #" + iday + "# ";
                da = new OleDbDataAdapter(istr, Util.CON); da.Fill(d1);
                if (d1.Rows.Count > 0)
                {
                    dgvRawMaterial.DataSource = d1;
                    // Columns 0 and 2 are Shop_ID and ID by their position in the select list;
                    // both stay in the table because the double-click handler reads them.
                    dgvRawMaterial.Columns[0].Visible = false; dgvRawMaterial.Columns[2].Visible = false;
                    dgvRawMaterial.Columns["item_Code"].Visible = false;
                    dgvRawMaterial.Columns["Qty"].Width = 50; dgvRawMaterial.Columns["CgstAmount"].Width = 90; dgvRawMaterial.Columns["SgstAmount"].Width = 90; dgvRawMaterial.Columns["VATAMOUNT"].Width = 90; dgvRawMaterial.Columns["Total"].Width = 70; dgvRawMaterial.Columns["Amount"].Width = 70; dgvRawMaterial.Columns["item_Description"].Width = 150;
                    dgvRawMaterial.Columns["CgstAmount"].HeaderText = "CGST-AMT"; dgvRawMaterial.Columns["SgstAmount"].HeaderText = "SGST-AMT"; dgvRawMaterial.Columns["DateOfPurchase"].HeaderText = "DATE"; dgvRawMaterial.Columns["Amount"].DisplayIndex = 6;
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Loads the double-clicked purchase row into the edit fields, stores its ID and quantity
        /// for modify and delete, and switches the form into modify mode with the delete button
        /// shown.
        /// </summary>
        private void dgvRawMaterial_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                ISelectedgrid = Convert.ToInt16(dgvRawMaterial.Rows[e.RowIndex].Cells["ID"].Value);
                string iItem = dgvRawMaterial.Rows[e.RowIndex].Cells["item_Code"].Value.ToString();
                string ishop = dgvRawMaterial.Rows[e.RowIndex].Cells["Shop_ID"].Value.ToString();
                TotalQty = Convert.ToInt32(dgvRawMaterial.Rows[e.RowIndex].Cells["Qty"].Value.ToString());
                // Selecting by value relies on the combos' ValueMember being the item ID and the
                // shop ID.
                cmbItem.SelectedValue = iItem; cmbShop.SelectedValue = ishop;
                txtQty.Text = dgvRawMaterial.Rows[e.RowIndex].Cells["Qty"].Value.ToString();
                txtCode.Text = iItem;
                txtUnit.Text = dgvRawMaterial.Rows[e.RowIndex].Cells["Unit"].Value.ToString();
                btnAdd.Content = "MODIFY"; btnDelete.Visible = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Allows a delete only if the item's purchases without this row still cover what was
        /// issued. Example: purchases total 100, this row 30, issued 80; 70 is less than 80, so it
        /// is refused. An exception returns its message, which also blocks the delete.
        /// </summary>
        public string DeleteValidation()
        {
            try
            {
                string iCode = Convert.ToInt32(txtCode.Text).ToString();
                string istr = "select sum(qty) from tblRowMaterial  where  item_Code =" + iCode;
                // iif turns a missing issue sum into 0 for items never issued.
                string istr1 = "select iif(sum(IssuedQty) is null,0,sum(IssuedQty)) as Qty from tblIssuedItem   where   ItemCode =" + iCode;
                DataTable dt = new DataTable(); DataTable dt1 = new DataTable();
                da = new OleDbDataAdapter(istr, Util.CON); da.Fill(dt);
                da = new OleDbDataAdapter(istr1, Util.CON); da.Fill(dt1);
                int iRecQty = Convert.ToInt32(dt.Rows[0][0]) - TotalQty;
                int iIssQty = Convert.ToInt32(dt1.Rows[0][0]);
                if (iRecQty < iIssQty) { return "Cannot delete: the remaining quantity would be less than the quantity already issued"; }
                else return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Deletes the purchase row in ISelectedgrid once DeleteValidation passes, then reopens the
        /// window.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string IValidate = DeleteValidation();
                if (IValidate == "")
                {
                    string strdelete = "Delete from  tblRowMaterial where Id=" + ISelectedgrid.ToString();
                    if (Util.CON.State == ConnectionState.Closed) { Util.CON.Open(); }
                    Cmd = new OleDbCommand(strdelete, Util.CON); Cmd.ExecuteNonQuery(); Cmd.Cancel();
                    MessageBox.Show("DELETED SUCCESSFULLY");
                    Refresh();
                }
                else { MessageBox.Show(IValidate, "Unable To Delete"); }
            }
            catch (Exception) { }
        }
        #endregion

        #region Issues
        /// <summary>
        /// Returns an empty string when the issue quantity exceeds the available quantity,
        /// otherwise the quantity left over, such as "15" for 50 available and 35 issued;
        /// btnIssue_Click proceeds only on a non-empty result.
        /// </summary>
        public string valQty()
        {
            int iAvalQty = Convert.ToInt16(txtAvailqty.Text); int iIssueQty = Convert.ToInt16(txtIsuueQty.Text);
            iSelectedValue = cmbBoxIssueItem.GetItemText(cmbBoxIssueItem.SelectedItem).ToString();
            if (txtIsuueQty.Text == "") { return "NOT NULL"; }
            else if (iSelectedValue == "") { return "NOT NULL"; }
            else if (iIssueQty > iAvalQty) { return ""; } else { return (iAvalQty - iIssueQty).ToString(); }
        }
        /// <summary>
        /// Re-binds the issue grid and item combo and clears the issue entry boxes after an issue
        /// is saved.
        /// </summary>
        public void Re_Fresh() { ReterivaData(); FillComboxBox(); txtAvailqty.Clear(); txtIssueCode.Clear(); txtIsuueQty.Clear(); }

        /// <summary>
        /// Inserts a new issue dated today, or, when the caption is not "ISSUE", updates the issue
        /// row in ISelectedgrid; the unit, quantity and name come from the issue boxes.
        /// </summary>
        private void btnIssue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (valQty() != "")
                {
                    // The issue date is written as a #MM/dd/yyyy# literal, as the issue list reads it.
                    DateTime dt1 = System.DateTime.Now.Date; string itoday = dt1.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    iSelectedValue = cmbBoxIssueItem.GetItemText(cmbBoxIssueItem.SelectedItem).ToString();
                    string iItemName = iSelectedValue.Replace("'", "''");
                    string iIssuedUnit = txtIssuedUnit.Text.Replace("'", "''");
                    int iIssueCode = Convert.ToInt32(txtIssueCode.Text);
                    int iIssueQty = Convert.ToInt32(txtIsuueQty.Text);
                    if (btnIssue.Content.ToString() == "ISSUE")
                    {
                        string iStr = "insert into tblIssuedItem ([ItemCode],[Unit],[IssuedQty],[item_Name],[DateOFIssued]) values(" + iIssueCode.ToString() + ",'" + iIssuedUnit + "'," + iIssueQty.ToString() + ",'" + iItemName + "',#" + itoday + "#)";
                        if (Util.CON.State == ConnectionState.Closed) { Util.CON.Open(); }
                        Cmd = new OleDbCommand(iStr, Util.CON); Cmd.ExecuteNonQuery(); MessageBox.Show("ITEM ISSUED"); Re_Fresh();
                    }
                    else
                    {
                        string istr = "Update tblIssuedItem set[Unit]='" + iIssuedUnit + "',[IssuedQty] = " + iIssueQty.ToString() + ",[item_Name]='" + iItemName + "' where ID =" + ISelectedgrid.ToString();
                        // Updates go through the utility's transaction helper, while inserts use a
                        // direct command on the shared connection.
                        Util.MultipleTransactions(istr); MessageBox.Show("ISSUED ITEM UPDATED"); Re_Fresh();
                    }
                }
                else { MessageBox.Show("THE ISSUE QTY IS MORE THAN THE AVAILABLE QTY"); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Shows the issues for the date picked in dateTimePicker2, or for today when the picker
        /// shows no text; as with purchases, the grid is not rebound when no rows match.
        /// </summary>
        public void ReterivaData()
        {
            try
            {
                string idate = dateTimePicker2.Text;
                if (idate == "") { DateTime dt = System.DateTime.Now.Date; idate = dt.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture); }
                else { idate = dateTimePicker2.Value.Date.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture); }
                DataTable d1 = new DataTable();
                da = new OleDbDataAdapter("Select * from tblIssuedItem  WHERE  DateOFIssued = #" + idate + "#", Util.CON);
                da.Fill(d1);
                if (d1.Rows.Count > 0)
                {
                    dgvIssueItem.DataSource = d1;
                    // The btnDeleteRow column is placed at display position 5;
                    // dgvIssueItem_CellContentClick treats a click in column index 0 as a delete.
                    dgvIssueItem.Columns["id"].Visible = false; dgvIssueItem.Columns["itemCode"].Visible = false; dgvIssueItem.Columns["SHOP_ID"].Visible = false;
                    dgvIssueItem.Columns["item_Name"].HeaderText = "ITEM NAME"; dgvIssueItem.Columns["DateOfIssued"].HeaderText = "ISSUE DATE";
                    dgvIssueItem.Columns["btnDeleteRow"].DisplayIndex = 5;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fills the issue item combo with each distinct item that has purchase rows, so only
        /// purchased items can be issued, with a placeholder row at index 0.
        /// </summary>
        public void FillComboxBox()
        {
            try
            {
                DataTable dt = new DataTable();
                da = new OleDbDataAdapter("Select  DISTINCT item_Description, item_Code from tblRowMaterial", Util.CON);
                da.Fill(dt);
                DataRow row = dt.NewRow(); row["item_Description"] = "--Select Item--"; dt.Rows.InsertAt(row, 0);
                cmbBoxIssueItem.DataSource = dt; cmbBoxIssueItem.ValueMember = "item_Code"; cmbBoxIssueItem.DisplayMember = "item_Description";
            }
            catch (Exception) { throw; }
        }

        private void btnNextTab_Click(object sender, RoutedEventArgs e) { ReterivaData(); FillComboxBox(); tabControl1.SelectedIndex = 1; }

        /// <summary>
        /// Loads the double-clicked issue row into the issue fields by column position and switches
        /// the issue button to modify mode.
        /// </summary>
        private void dgvIssueItem_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                // Cells are read by index, so this depends on the grid's column order with the
                // delete button column first.
                ISelectedgrid = Convert.ToInt32(dgvIssueItem.Rows[e.RowIndex].Cells[1].Value);
                txtIssueCode.Text = dgvIssueItem.Rows[e.RowIndex].Cells[2].Value.ToString();
                txtUnit.Text = dgvIssueItem.Rows[e.RowIndex].Cells[3].Value.ToString();
                txtIsuueQty.Text = dgvIssueItem.Rows[e.RowIndex].Cells[4].Value.ToString();
                cmbBoxIssueItem.SelectedValue = dgvIssueItem.Rows[e.RowIndex].Cells[2].Value.ToString();
                btnIssue.Content = "Modify";
            }
            catch (Exception) { }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e) { tabControl1.SelectedIndex = 0; }
        private void label12_Click(object sender, EventArgs e) { }

        /// <summary>
        /// For a chosen item, fills its code and unit and shows the available stock as total
        /// purchased minus total issued, for example 100 - 35 = 65.
        /// </summary>
        private void cmbBoxIssueItem_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbBoxIssueItem.SelectedIndex != 0)
            {
                int iItem = Convert.ToInt16(cmbBoxIssueItem.SelectedValue);
                txtIssueCode.Text = iItem.ToString();
                string istr = "select sum(qty) as [SUM]  from tblRowMaterial  where  item_Code =" + iItem.ToString();
                string istr1 = "select sum(IssuedQty) AS [SUM] from tblIssuedItem   where   ItemCode =" + iItem.ToString();
                DataTable d1 = new DataTable(); DataTable d2 = new DataTable();
                da = new OleDbDataAdapter(istr, Util.CON); da.Fill(d1);
                da = new OleDbDataAdapter(istr1, Util.CON); da.Fill(d2);
                DataTable dt = new DataTable();
                dt = Util.SelectParticular("tblItem", "ItemUnit", "ID = " + iItem.ToString());
                if (dt.Rows.Count > 0) { txtIssuedUnit.Text = dt.Rows[0][0].ToString(); }
                // An item never issued has a null issue sum, which turns into an empty string; in
                // that case the available quantity is the purchased total alone.
                if (d2.Rows[0][0].ToString() != "")
                {
                    int IRetQty = Convert.ToInt32(d1.Rows[0][0].ToString()); int IissQty = Convert.ToInt32(d2.Rows[0][0].ToString());
                    txtAvailqty.Text = (IRetQty - IissQty).ToString();
                }
                else { d1.Clear(); d1 = Util.SelectParticular("tblRowMaterial", "sum(qty)", "Item_Code =" + iItem.ToString()); txtAvailqty.Text = d1.Rows[0][0].ToString(); }
            }
            else { txtAvailqty.Clear(); txtIssueCode.Clear(); }
        }

        /// <summary>
        /// Filters the purchase grid's rows by item description as the user types; a non-table data
        /// source or a bad filter pattern is ignored.
        /// </summary>
        private void txtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            try { (dgvRawMaterial.DataSource as DataTable).DefaultView.RowFilter = string.Format("item_Description Like '%{0}%'", txtFilter.Text); }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes one issue row by ID; a non-empty result from MultipleTransactions is taken as
        /// success and triggers the window reload.
        /// </summary>
        public void DeleteIssued(int ID)
        {
            try
            {
                string istr = "Delete from tblIssuedItem where ID = " + ID.ToString();
                if (Util.MultipleTransactions(istr) != "") { MessageBox.Show("DELETED SUCCESSFULLY"); Refresh(); tabControl1.SelectedIndex = 1; }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Column 0 holds the delete button, so a click there deletes that row's issue and re-reads
        /// the issue grid.
        /// </summary>
        private void dgvIssueItem_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == 0) { int iId = Convert.ToInt32(dgvIssueItem.Rows[e.RowIndex].Cells["ID"].Value); DeleteIssued(iId); ReterivaData(); }
        }
        #endregion

        #region Report (Stock ledger)
        /// <summary>
        /// Fills the stock report grid with each raw-material item's unit and remaining stock.
        /// </summary>
        public void fillReportcmb()
        {
            try
            {
                DataTable dt = new DataTable();
                // The inner query sums issued quantities per raw-material item, with the left join
                // and iif giving 0 for items never issued; the outer query subtracts that from the
                // item's purchased total. Example: purchased 50, issued 20 gives leftstock 30.
                da = new OleDbDataAdapter("SELECT * FROM (SELECT  a.ItemName,ItemUnit ,(Select  iif(Sum(ID.Qty) is null,0, Sum(ID.Qty)) as Qty from tblRowMaterial as ID where  a.id=id.item_Code )-sum(a.Qty) AS leftstock FROM (Select iif(Sum(T.IssuedQty) is null,0,Sum(T.IssuedQty)) as Qty ,ItemName,i.id,i.ItemUnit from tblItem as i  left outer join tblIssuedItem  as  t on  i.id=t.itemcode where  RawMaterial=1 group by i.ItemName,i.id,ItemUnit   )  AS a GROUP BY ItemName,a.id,ItemUnit)  AS B", Util.CON);
                da.Fill(dt);
                if (dt.Rows.Count > 0) { dgvTotalReport.DataSource = dt; }
            }
            catch (Exception) { }
        }

        private void btnGenRpt_Click(object sender, RoutedEventArgs e) { fillReportcmb(); tabControl1.SelectedIndex = 2; }
        /// <summary>
        /// Thin wrapper over SelectParticular that passes exceptions up unchanged.
        /// </summary>
        public DataTable getRowsMaterial(string table, string column, string ifilter)
        {
            DataTable idt = new DataTable();
            try { idt = Util.SelectParticular(table, column, ifilter); }
            catch (Exception) { throw; }
            return idt;
        }
        /// <summary>
        /// Filtering by name needs a real item chosen in the filter combo, not the placeholder at
        /// index 0.
        /// </summary>
        public string fValidate()
        {
            if (chkByName.IsChecked == true && cmbfilterItem.SelectedIndex == 0) { return "Please Select Item From Drop Down"; }
            else return "";
        }

        /// <summary>
        /// Builds the purchase list on the first loop pass and the issue list on the second, each
        /// filtered by the checked date and name options and ordered by item code, then passes both
        /// to FIlldatatable.
        /// </summary>
        private void btnShowReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataTable dt = new DataTable(); DataTable dt1 = new DataTable();
                string IValidated = fValidate();
                if (IValidated == "")
                {
                    for (int i = 0; i < 2; i++)
                    {
                        if (i == 0)
                        {
                            string istr = GenerateQuery();
                            dt = getRowsMaterial("tblRowMaterial", "item_Description,item_Code,Qty,DateOfPurchase,Unit ", istr + "  order by [item_Code]");
                        }
                        else
                        {
                            string istr = GenerateQuery2();
                            dt1 = getRowsMaterial("tblIssuedItem", "item_Name,IssuedQty,DateOFIssued,Unit,[ItemCode]", istr + " order by [ItemCode]");
                        }
                    }
                    FIlldatatable(dt, dt1);
                }
                else { MessageBox.Show(IValidated); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds an eight-column table and copies item, code, quantity and date from each purchase
        /// row into it by column position.
        /// </summary>
        public void FIlldatatable(DataTable odata, DataTable odt)
        {
            DataTable iData = new DataTable();
            iData.Columns.Add("ITEM", typeof(string));
            iData.Columns.Add("ITEM_CODE", typeof(string));
            iData.Columns.Add("UNIT_PURCHASED", typeof(string));
            iData.Columns.Add("QUANTITY_PURCHASED", typeof(int));
            iData.Columns.Add("QUANTITY_ISSUED", typeof(int));
            iData.Columns.Add("DATE_OF_PURCHASED", typeof(DateTime));
            iData.Columns.Add("DATE_OF_ISSUED", typeof(DateTime));
            iData.Columns.Add("UNIT_ISSUED", typeof(string));
            if (odata.Rows.Count > 0)
            {
                for (int i = 0; i < odata.Rows.Count; i++)
                {
                    Convert.ToInt16(odata.Rows[i][1].ToString());
                    iData.Rows.Add();
                    iData.Rows[i]["ITEM"] = Convert.ToString(odata.Rows[i][0].ToString());
                    iData.Rows[i]["ITEM_CODE"] = Convert.ToInt16(odata.Rows[i][1].ToString());
                    // Convert.ToInt16 limits a purchase quantity to 32767; larger values throw,
                    // and btnShowReport_Click swallows the exception.
                    iData.Rows[i]["QUANTITY_PURCHASED"] = Convert.ToInt16(odata.Rows[i][2]);
                    iData.Rows[i]["DATE_OF_PURCHASED"] = Convert.ToString(odata.Rows[i][3]);
                    iData.Rows[i]["UNIT_ISSUED"] = Convert.ToString(odata.Rows[i][4]);
                }
            }
            if (odt.Rows.Count > 0)
            {
                for (int i = 0; i < iData.Rows.Count; i++)
                {
                    Convert.ToInt16(odata.Rows[i][1].ToString());
                }
            }
        }

        /// <summary>
        /// Builds the WHERE text for issues from the checkboxes: date and name, date only, name
        /// only, or an empty string when neither is checked. Dates go into Access-style # literals
        /// and apostrophes in the name are doubled.
        /// </summary>
        public string GenerateQuery2()
        {
            string idate = string.Empty; string iitem = string.Empty;
            // Both query builders format the filter date as MM/dd/yyyy inside the # literal.
            DateTime dt = dtpickerFilter.Value; idate = dt.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            iitem = cmbfilterItem.GetItemText(cmbfilterItem.SelectedItem).ToString().Replace("'", "''");
            if (chkByDate.IsChecked == true && chkByName.IsChecked == true) { return "DateOFIssued =#" + idate + "# and [item_Name] ='" + iitem + "'"; }
            else if (chkByDate.IsChecked == true && chkByName.IsChecked == false) { return "DateOFIssued =#" + idate + "#"; }
            else if (chkByDate.IsChecked == false && chkByName.IsChecked == true) { return "item_Name ='" + iitem + "'"; } else return "";
        }

        /// <summary>
        /// Same filter as GenerateQuery2, but against the purchase table's DateOfPurchase and
        /// item_Description columns.
        /// </summary>
        public string GenerateQuery()
        {
            string idate = string.Empty; string iitem = string.Empty;
            DateTime dt = dtpickerFilter.Value; idate = dt.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            iitem = cmbfilterItem.GetItemText(cmbfilterItem.SelectedItem).ToString().Replace("'", "''");
            if (chkByDate.IsChecked == true && chkByName.IsChecked == true) { return "DateOfPurchase =#" + idate + "# and [item_Description] ='" + iitem + "'"; }
            else if (chkByDate.IsChecked == true && chkByName.IsChecked == false) { return "DateOfPurchase =#" + idate + "#"; }
            else if (chkByDate.IsChecked == false && chkByName.IsChecked == true) { return "item_Description ='" + iitem + "'"; } else return "";
        }

        private void label13_Click(object sender, EventArgs e) { }

        /// <summary>
        /// Unchecking the date filter forces the name filter on.
        /// </summary>
        private void chkByDate_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkByDate.IsChecked == false) { chkByName.IsChecked = true; }
        }
        #endregion

        private void btnremove_Click(object sender, RoutedEventArgs e) { this.Close(); Dispose(); }
        private void dtpickerFilter_ValueChanged(object sender, EventArgs e) { }
        private void groupBox1_Enter(object sender, EventArgs e) { }
        private void cmbUnit_SelectedIndexChanged(object sender, EventArgs e) { }
        private void cmbItem_RightToLeftChanged(object sender, EventArgs e) { }

        /// <summary>
        /// Same digit-only filter as the purchase quantity box, applied to the issue quantity.
        /// </summary>
        private void txtIsuueQty_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) { e.Handled = true; }
        }

        private void button2_Click(object sender, RoutedEventArgs e) { ReteriveData(); }
        private void groupBox2_Enter(object sender, EventArgs e) { }
        private void button3_Click(object sender, RoutedEventArgs e) { ReterivaData(); }
        private void tableLayoutPanel9_Paint(object sender, EventArgs e) { }
        private void groupBox4_Enter(object sender, EventArgs e) { }
        private void button1_Click(object sender, RoutedEventArgs e) { Close(); Dispose(); }
    }
}
