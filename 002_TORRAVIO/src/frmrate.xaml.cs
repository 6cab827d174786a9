/*
 * Maintains tblTax_Rate rows, each pairing an active HSN and an active tax code (both stored by
 * ID) with a percentage and an effective date. Load fills the two combos. The search panel joins
 * the rate, HSN and tax tables so rows show codes instead of IDs. Picking a row loads it and
 * switches to update mode. Saving validates, confirms, and opens util.CON and a transaction;
 * Insert then writes the row, commits and reopens the form blank, while ID and the save button's
 * text carry the edit state between these steps.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    public partial class frmRate : FormWindow
    {
        /// <summary>
        /// Source of the CON connection used by every query and transaction here; Init runs in the
        /// constructor before any use.
        /// </summary>
        private ClsUtility util;

        private OleDbDataAdapter da;

        private OleDbCommand cmd;

        /// <summary>
        /// Begun in savedata just before Insert, which attaches it to its command and commits or
        /// rolls it back.
        /// </summary>
        private OleDbTransaction tran;

        /// <summary>
        /// Rate being edited; it stays 0 until DoubleClickdata sets it, and it is excluded from the
        /// duplicate check so an update does not clash with itself.
        /// </summary>
        private int ID;

        private int IsUsed;

        private int type;

        private int check = 1;

        private int check1 = 100;

        private string access = "";

        public frmRate()
        {
            InitializeComponent();
            util = new ClsUtility();
            util.Init();
            // Routes key presses in the percentage box to txtTaxPercentage_KeyPress.
            Compat.KeyPress(txtTaxPercentage, txtTaxPercentage_KeyPress);
        }

        /// <summary>
        /// Closes this window and opens a new modal one with fresh fields; ShowDialog blocks, so
        /// the caller's remaining code runs after the new window closes.
        /// </summary>
        private void R_efresh()
        {
            Close();
            Dispose();
            frmRate frmRate = new frmRate();
            frmRate.ShowDialog();
        }

        private void txtSearchRate_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Requeries on every change to the search text.
            fillgrid();
        }

        private void btnPnlClose_Click(object sender, RoutedEventArgs e)
        {
            txtSearchRate.Text = "";
            pnlRate.Visible = false;
        }

        private void dgvSearchRate_DoubleClick(object sender, EventArgs e)
        {
            DoubleClickdata();
        }

        private void DoubleClickdata()
        {
            if (dgvSearchRate.Rows.Count > 0)
            {
                // Uses the row of the first selected cell.
                int index = dgvSearchRate.SelectedCells[0].RowIndex;
                ID = Convert.ToInt32(dgvSearchRate.Rows[index].Cells["ID"].Value);
                // The combos are set from the hidden ID columns, not the visible codes; the combos
                // hold only rows with Status=1, so an HSN or tax code made inactive since is not
                // among their items.
                cmbHSNCode.SelectedValue = Convert.ToInt32(dgvSearchRate.Rows[index].Cells["hsnid"].Value.ToString());
                cmbTaxCode.SelectedValue = Convert.ToInt32(dgvSearchRate.Rows[index].Cells["Taxid"].Value.ToString());
                txtTaxPercentage.Text = dgvSearchRate.Rows[index].Cells["Tax Percentage"].Value.ToString();
                // The date reaches the picker through its text.
                dtpEffectivedate.Text = dgvSearchRate.Rows[index].Cells["Effective Date"].Value.ToString();
                pnlRate.Visible = false;
                // The button text is the mode flag Insert tests.
                btnSave.Text = "&Update";
                btnDelete.Enabled = true;
            }
            txtTaxPercentage.Focus();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // Only the percentage is cleared, and search mode 0 filters by HSN code.
            txtTaxPercentage.Text = "";
            pnlRate.Visible = true;
            cmbSearchRate.SelectedIndex = 0;
            fillgrid();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }

        private void btnCancle_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        private string ValidateFields()
        {
            // Index 0 and -1 both count as nothing chosen.
            if (cmbHSNCode.SelectedIndex <= 0)
            {
                cmbHSNCode.Focus();
                return "Please Select HSN Code";
            }
            if (cmbTaxCode.SelectedIndex <= 0)
            {
                cmbTaxCode.Focus();
                return "Please Select Tax Code";
            }
            if (util.FixQuotes(txtTaxPercentage.Text.Trim()) == "")
            {
                txtTaxPercentage.Focus();
                return "Please Enter Tax %";
            }
            // Text that is not a number is refused; 100 itself is accepted, 100.01 is
            // not.
            decimal percentage;
            if (!decimal.TryParse(util.FixQuotes(txtTaxPercentage.Text.Trim()), out percentage))
            {
                txtTaxPercentage.Focus();
                return "Please Enter Tax %";
            }
            if (percentage > 100m)
            {
                txtTaxPercentage.Focus();
                return "Tax % must be 100 or less";
            }
            // A clash is any other row with the same HSN and tax code, whatever its date: if HSN 3
            // and tax 2 already exist at ID 11, a new row for 3 and 2 is refused, while updating
            // ID 11 itself passes.
            DataTable dataTable = util.ExecQuery("select * from tblTax_Rate where HSNCode=" + Convert.ToInt32(cmbHSNCode.SelectedValue).ToString() + " AND TaxCode=" + Convert.ToInt32(cmbTaxCode.SelectedValue).ToString() + "  and ID <> " + ID);
            if (dataTable.Rows.Count > 0)
            {
                dtpEffectivedate.Focus();
                return "Duplicate data is not allowed";
            }
            return "";
        }

        private void btnclear_Click(object sender, RoutedEventArgs e)
        {
            txtSearchRate.Text = "";
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            savedata();
        }

        private void savedata()
        {
            string text = "";
            text = ValidateFields();
            if (text == "")
            {
                // Substring(1) strips the access-key ampersand: "&Save" asks to "save", and Insert
                // later reports "Saved successfully".
                if (MessageBox.Show(this, "Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    if (util.CON.State == ConnectionState.Closed)
                    {
                        util.CON.Open();
                    }
                    // Insert needs this transaction already open.
                    tran = util.CON.BeginTransaction();
                    Insert();
                    util.CON.Close();
                }
            }
            else
            {
                MessageBox.Show(text);
            }
        }

        private void Insert()
        {
            try
            {
                if (btnSave.Text == "&Save")
                {
                    // The percentage is written as a bare number in the SQL text, so it is
                    // formatted with the invariant culture's decimal point.
                    cmd = new OleDbCommand("insert into tblTax_Rate(HSNCode,TaxCode,TaxPercentage,EffectiveDate,CreateUser,CreationDate) VALUES (" + Convert.ToInt32(cmbHSNCode.SelectedValue).ToString() + "," + Convert.ToInt32(cmbTaxCode.SelectedValue).ToString() + ", " + Convert.ToDecimal(txtTaxPercentage.Text.Trim()).ToString(CultureInfo.InvariantCulture) + ",?," + ClsUtility.LoginAutoID + ",'" + DateTime.Now.ToString() + "')", util.CON);
                    cmd.Transaction = tran;
                }
                else if (btnSave.Text == "&Update")
                {
                    // The update also stamps the modification time as text from the local clock.
                    cmd = new OleDbCommand("Update tblTax_Rate set [HSNCode]=" + Convert.ToInt32(cmbHSNCode.SelectedValue).ToString() + ",[TaxCode]=" + Convert.ToInt32(cmbTaxCode.SelectedValue).ToString() + ",[TaxPercentage]=" + Convert.ToDecimal(txtTaxPercentage.Text.Trim()).ToString(CultureInfo.InvariantCulture) + ",[EffectiveDate]=?,[ModifyUser]=" + ClsUtility.LoginAutoID + ",[ModificationDate]='" + DateTime.Now.ToString() + "' where ID=" + ID, util.CON);
                    cmd.Transaction = tran;
                }
                // OleDb binds ? placeholders by position, not by name, so this value fills the
                // single ? in whichever command was built; .Date drops the time, so only the day
                // is stored.
                cmd.Parameters.AddWithValue("EffectiveDate", dtpEffectivedate.Value.Date);
                cmd.ExecuteNonQuery();
                cmd.Cancel();
                tran.Commit();
                // The tax code is trimmed and upper-cased before the lookup, so " cgst" matches if
                // frmTax.BillingTaxes holds "CGST"; a code not in that list gets a note appended
                // to the success message.
                string text = Convert.ToString(cmbTaxCode.Text).Trim().ToUpperInvariant();
                MessageBox.Show(btnSave.Text.Substring(1, btnSave.Text.Length - 1) + "d successfully" + (frmTax.BillingTaxes.Contains(text) ? "" : "\n\nNote: bills charge CGST + SGST (GST items) and VAT (liquor); a rate of " + text + " is kept but not added to bills."), "RetailKey Dine");
                R_efresh();
            }
            catch (Exception)
            {
                // Undoes the write on any failure; finally closes the connection.
                if (tran != null)
                {
                    tran.Rollback();
                }
                MessageBox.Show("Save failed due to an error");
            }
            finally
            {
                util.CON.Close();
            }
        }

        private void frmRate_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only rows with Status=1 are loaded, and Insert stores each combo's SelectedValue
                // as the row's ID.
                util.FillComboBox(cmbHSNCode, util.CON, "select ID,[HSNCode] from tblTax_HSN where Status=1", "HSNCode", "id");
                util.FillComboBox(cmbTaxCode, util.CON, "select ID,[TaxCode] from tblGSTTax where Status=1", "TaxCode", "id");
                // Errors while loading are ignored, leaving the combos as they were.
                cmbHSNCode.Focus();
            }
            catch (Exception)
            {
            }
        }

        private void fillgrid()
        {
            DataTable dataTable = new DataTable();
            // The comma-joined tables with WHERE conditions act as inner joins, so a rate whose
            // HSN or tax row is gone is not listed. ID, hsnid, taxid and Creation Date are hidden
            // after binding, and DoubleClickdata still reads them.
            string text = "select tr.ID,tr.HSNCode as hsnid,th.HSNCode as [HSN Code],tr.TaxCode as taxid,t.TaxCode as [Tax Code],tr.TaxPercentage as [Tax Percentage],tr.EffectiveDate as [Effective Date],tr.CreationDate as [Creation Date] from tblTax_Rate tr,tblTax_HSN th,tblGSTTax t where tr.HSNCode=th.ID and tr.TaxCode=t.ID ";
            if (txtSearchRate.Text.Trim() != "")
            {
                if (cmbSearchRate.SelectedIndex == 0)
                {
                    // Filters start with "and" because the base query already has a WHERE; index 0
                    // searches HSN codes, 1 tax codes, and any other index adds nothing.
                    text = text + "and th.HSNCode like '%" + util.FixQuotes(txtSearchRate.Text.Trim()) + "%'";
                }
                else if (cmbSearchRate.SelectedIndex == 1)
                {
                    text = text + "and t.TaxCode like '%" + util.FixQuotes(txtSearchRate.Text.Trim()) + "%'";
                }
            }
            else
            {
                text = text ?? "";
            }
            dataTable = util.ExecQuery(text);
            if (dataTable.Rows.Count > 0)
            {
                dgvSearchRate.DataSource = dataTable;
                dgvSearchRate.Columns["ID"].Visible = false;
                dgvSearchRate.Columns["hsnid"].Visible = false;
                dgvSearchRate.Columns["taxid"].Visible = false;
                dgvSearchRate.Columns["Creation Date"].Visible = false;
            }
            else
            {
                // No matches clears the grid.
                dgvSearchRate.DataSource = null;
            }
        }

        private void btnSearchCountry_Click(object sender, RoutedEventArgs e)
        {
            // Opens the search panel, listing rows that match the current search text.
            pnlRate.Visible = true;
            fillgrid();
        }

        private void dgvSearchRate_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter acts as a double-click; exceptions here are ignored.
                if (e.Key == Key.Enter)
                {
                    DoubleClickdata();
                }
            }
            catch (Exception)
            {
            }
        }

        private void txtName_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // Marks Escape as handled after closing.
                e.Handled = true;
            }
        }

        private void txtTaxPercentage_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Each key press in the percentage box is handed, with the box itself, to
            // util.DecimalAllowOnlyTwoDigitAfterDigit.
            util.DecimalAllowOnlyTwoDigitAfterDigit(e, sender);
        }
    }
}
