/*
 * Maintains the rows of the tblGSTTax table, each a tax name, a code and an active flag. The
 * caption of the save button decides whether a save inserts a new row or updates the one loaded
 * from the grid. A search panel fills a grid from a filtered query, and double-clicking or
 * pressing Enter on a row copies it into the fields, keeps its ID and switches the form to update
 * mode. Saving validates the fields, asks for confirmation, then opens a transaction on the shared
 * utility connection, which Insert commits or rolls back. After a successful save or a cancel, the
 * window closes and a new instance is shown, which resets every field and the ID.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;
using System.Data;

namespace TORRAVIO
{
    public partial class frmTax : Controls.FormWindow
    {
        /// <summary>
        /// Holds the connection CON and the query helpers; Init runs in the constructor, before any
        /// query is made.
        /// </summary>
        ClsUtility util;
        TORRAVIO.Data.OleDbDataAdapter da;
        TORRAVIO.Data.OleDbCommand cmd;
        TORRAVIO.Data.OleDbTransaction tran;
        /// <summary>
        /// Key of the row loaded from the grid. It stays 0 on a new form, so the duplicate check in
        /// ValidateFields then excludes only a row whose ID is 0.
        /// </summary>
        int ID;
        /// <summary>
        /// i holds 1 or 0 from the active check box. btnSave_Click sets it and Insert writes it to
        /// Status.
        /// </summary>
        int type,check = 1,check1 = 100,i;

        // Taxes that are charged on restaurant bills (CGST + SGST on GST items, VAT on liquor).
        // Any other tax saved here is stored but not added to a bill.
        internal static readonly string[] BillingTaxes = { "CGST", "SGST", "VAT" };

        public frmTax()
        {
            InitializeComponent();
            util = new ClsUtility();
            util.Init();
            Compat.KeyPress(txtTaxName, new KeyPressEventHandler(this.txtName_KeyPress));
        }
        //To Clear Fileds
        private void R_efresh()
        {
            // Resets by replacing the window: this one is closed and disposed, and a new one is
            // shown with ShowDialog, so the call returns only when the new window closes.
            this.Close();
            Dispose();
            frmTax Eob = new frmTax();
            Eob.ShowDialog();
        }
       
        private void txtSearchTax_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs the query again on every keystroke, using whichever search column is selected.
            fillgrid();
        }
        //Close Panel
        private void btnPnlClose_Click(object sender, RoutedEventArgs e)
        {
            txtSearchTax.Text = "";
            pnlTax.Visible = false;
        }
        // To fill Values in TextBoxes from DataGridView
        private void dgvSearchTax_DoubleClick(object sender, EventArgs e)
        {
            DoubleClickdata();
        }
        private void DoubleClickdata()
        {
            if (dgvSearchTax.Rows.Count > 0)
            {
                // Takes the row of the first selected cell and reads it through the column aliases
                // set in fillgrid.
                int rowvalue = dgvSearchTax.SelectedCells[0].RowIndex;
                ID = Convert.ToInt32(dgvSearchTax.Rows[rowvalue].Cells["ID"].Value);
                txtTaxName.Text = dgvSearchTax.Rows[rowvalue].Cells["TAX NAME"].Value.ToString();
                txtTaxCode.Text = dgvSearchTax.Rows[rowvalue].Cells["Tax Code"].Value.ToString();
                // Status holds the text made by the IIF in fillgrid, so only the exact string
                // "Inactive" clears the box.
                if (dgvSearchTax.Rows[rowvalue].Cells["Status"].Value.ToString() == "Inactive")
                {
                    chkActive.IsChecked = false;
                }
                else
                {
                    chkActive.IsChecked = true;
                }
                pnlTax.Visible = false;
                // Insert reads this caption as the mode flag; the ampersand marks the access key.
                btnSave.Text = "&Update";
                btnDelete.Enabled = true;
            }
            // The name box gets focus even when the grid has no rows.
            txtTaxName.Focus();
        }
        //To Search Data...
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            txtTaxName.Text = "";
            pnlTax.Visible = true;
            cmbSearchTax.SelectedIndex = 0;
            fillgrid();
        }
        // button to close
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            Dispose();
        }
        //To Clear Fields
        private void btnCancle_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }
        //To Validate Fields
        private string ValidateFields()
        {
            // Returns the message for the first failing check and focuses that box; an empty
            // string means every check passed.
            if (util.FixQuotes(txtTaxName.Text.Trim()) == "")
            {
                txtTaxName.Focus();
                return "Please Enter Tax Name";
            }
            if (util.FixQuotes(txtTaxCode.Text.Trim()) == "")
            {
                txtTaxCode.Focus();
                return "Please Enter Tax Code";
            }
            // Another row with the same name or the same code blocks the save. For example,
            // editing ID 3 to a code already used by ID 5 returns this message.
            if (util.ExecQuery("select * from tblGSTTax where (TaxName='" + util.FixQuotes(txtTaxName.Text.Trim()) + "' OR TaxCode='" + util.FixQuotes(txtTaxCode.Text.Trim()) + "') and ID <> " + ID).Rows.Count > 0)
            {
                txtTaxName.Focus();
                return "The tax " + txtTaxName.Text.Trim().ToUpperInvariant() +
                       " (or the tax code " + txtTaxCode.Text.Trim().ToUpperInvariant() +
                       ") already exists. Use Edit to change it.";
            }
            return "";
        }
        private void btnclear_Click(object sender, RoutedEventArgs e)
        {
            txtSearchTax.Text = "";
        }
        //To save tax details
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string msg = "";
            msg = ValidateFields();
            if (msg == "")
            {
                if (chkActive.IsChecked == true)
                {
                    i = 1;
                }
                else
                {
                    i = 0;
                }

                // Substring(1) drops the leading ampersand, so "&Save" reads as "save" in the
                // prompt.
                if (MessageBox.Show(this,"Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?","RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    if (util.CON.State == ConnectionState.Closed)
                    {
                        util.CON.Open();
                    }
                    // The transaction begun here is used and ended inside Insert. The connection
                    // is closed here and also in Insert's finally block.
                    tran = util.CON.BeginTransaction();
                    Insert();
                    util.CON.Close();
                }
            }
            else
            {
                MessageBox.Show(msg);
            }
        }
        //Insert Data 
        private void Insert()
        {
            try
            {
                // The caption picks the statement: "&Save" inserts a row and "&Update" updates the
                // row matching ID.
                if (btnSave.Text == "&Save")
                {
                    // Status comes from i and CreateUser from ClsUtility.LoginAutoID. The date is
                    // written with DateTime.Now.ToString(), in the current culture's format.
                    cmd = new TORRAVIO.Data.OleDbCommand("insert into tblGSTTax(TaxName,TaxCode,Status,CreateUser,CreationDate) VALUES ('" + util.FixQuotes(txtTaxName.Text.Trim()) + "','" + util.FixQuotes(txtTaxCode.Text.Trim()) + "', " + Convert.ToInt32(i) + "," + ClsUtility.LoginAutoID + ",'" + DateTime.Now.ToString() + "')", util.CON);
                    cmd.Transaction = tran;
                }
                if (btnSave.Text == "&Update")
                {
                    cmd = new TORRAVIO.Data.OleDbCommand("Update tblGSTTax set [TaxName]='" + util.FixQuotes(txtTaxName.Text.Trim()) + "',[TaxCode]='" + util.FixQuotes(txtTaxCode.Text.Trim()) + "',[Status]=" + Convert.ToInt32(i) + ",[ModifyUser]=" + ClsUtility.LoginAutoID + ",[ModificationDate]='" + DateTime.Now.ToString() + "' where ID=" + ID + "", util.CON);
                    cmd.Transaction = tran;
                }
                cmd.ExecuteNonQuery();
                cmd.Cancel();
                tran.Commit();
                // The upper-cased name is checked against BillingTaxes. "cgst" gets no note,
                // "IGST" gets the general note plus the extra sentence, and "CESS" gets only the
                // general note. The caption minus its ampersand plus "d" gives "Saved" or
                // "Updated".
                string savedName = txtTaxName.Text.Trim().ToUpperInvariant();
                MessageBox.Show(btnSave.Text.Substring(1, btnSave.Text.Length - 1) + "d successfully" +
                                (Array.Exists(BillingTaxes, t => t == savedName) ? ""
                                 : "\n\nNote: restaurant bills charge CGST + SGST (GST items) and VAT (liquor). "
                                   + savedName + " is kept in the masters but is not added to bills"
                                   + (savedName == "IGST" ? " (IGST is for supplies to another state; a restaurant bill is charged CGST + SGST)." : ".")),
                                "RetailKey Dine");
                // Runs only on success; after a failure the form keeps the values that were
                // entered.
                R_efresh();
            }
            catch (Exception ex)
            {
                // Any exception, including one from Commit, rolls back the transaction; the error
                // detail is not shown.
                if (tran != null) { tran.Rollback(); }
                MessageBox.Show("Save failed due to an error");
            }
            finally
            {
                util.CON.Close();
            }
        }
        // On LOad Txtbox Focused
        private void frmTax_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception while building the list is swallowed, and the label keeps its
                // earlier text.
                txtTaxName.Focus();
                // What is in the database right now
                DataTable taxes = util.ExecQuery("select TaxName, Status from tblGSTTax order by ID");
                // Builds a comma list in ID order, for example "CGST, SGST, IGST (not charged on
                // bills)". Any Status other than 1 adds "(inactive)".
                lblTaxList.Text = "Taxes in this database: " + (taxes.Rows.Count == 0 ? "none"
                    : string.Join(", ", taxes.Rows.OfType<DataRow>().Select(r =>
                        r["TaxName"] + (Convert.ToInt32(r["Status"]) == 1 ? "" : " (inactive)")
                        + (Array.Exists(BillingTaxes, t => t == Convert.ToString(r["TaxName"]).ToUpperInvariant()) ? "" : " (not charged on bills)"))));
            }
            catch (Exception ex)
            {

            }
        }
        //To Fill Datagridview
        private void fillgrid()
        {
            DataTable dtVendor = new DataTable();
            // These aliases are the column names that DoubleClickdata reads. statusnum is kept in
            // the result but hidden.
            string query = "select ID,TaxName as [Tax Name],TaxCode as [Tax Code],Status as statusnum,IIF (status=1,'Active','Inactive') as Status,CreationDate as [Creation Date] from tblGSTTax ";
            if (txtSearchTax.Text.Trim() != "")
            {
                // Index 0 filters on name, 1 on code and 2 on the status text, so "Act" matches
                // Active rows. Any other index leaves the query unfiltered.
                if(cmbSearchTax.SelectedIndex==0)
                {
                    query = query + "where TaxName like '%" + util.FixQuotes(txtSearchTax.Text.Trim()) + "%'";
                }
                else if(cmbSearchTax.SelectedIndex==1)
                {
                    query = query + "where TaxCode like '%" + util.FixQuotes(txtSearchTax.Text.Trim()) + "%'";
                }
                else if (cmbSearchTax.SelectedIndex == 2)
                {
                    query = query + "where IIF (status=1,'Active','Inactive') like '%" + util.FixQuotes(txtSearchTax.Text.Trim()) + "%'";
                }
            }
            else
            {
                // The query is already set, so the full list is used unchanged.
                query = query ?? "";
            }
            dtVendor = util.ExecQuery(query);
            // The ID, date and numeric status columns are hidden only when rows came back.
            if (dtVendor.Rows.Count > 0)
            {
                dgvSearchTax.DataSource = dtVendor;
                dgvSearchTax.Columns["id"].Visible = false;
                dgvSearchTax.Columns["Creation Date"].Visible = false;
                dgvSearchTax.Columns["Statusnum"].Visible = false;
            }
            else
            {
                // The grid is emptied when nothing matches.
                dgvSearchTax.DataSource = null;
            }
        }
        //search button to show panel
        private void btnSearchCountry_Click(object sender, RoutedEventArgs e)
        {
            pnlTax.Visible = true;
            fillgrid();
        }
        //TO Pass Values TO Textboxes when press Enter
        private void dgvSearchTax_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // Enter does the same as a double-click. Exceptions here are swallowed, for
                // example when no cell is selected.
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    DoubleClickdata();
                }
            }
            catch (Exception ex)
            {

            }
        }
        private void txtName_KeyPress(object sender, KeyPressEventArgs e)
        {

        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes the window, and marking the key as handled stops it from reaching any
            // other handler.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }

        
    }
}
