/*
 * Maintains the tblTax_HSN list of HSN names and codes, each with an active flag, in one window
 * that both adds and edits. A search panel fills a grid from the table as the user types. Picking
 * a row loads it into the fields and switches the save button into update mode. Save and delete
 * each confirm, open util.CON and a transaction, then hand off to Insert or Delete, which run the
 * SQL, commit or roll back, and reopen the form blank. The fields ID and i carry the chosen row
 * and its status between those steps.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    public partial class frmHSN : FormWindow
    {
        /// <summary>
        /// Created and initialised in the constructor; its CON connection is shared by every query,
        /// transaction and command in the form.
        /// </summary>
        private ClsUtility util;

        private OleDbDataAdapter da;

        private OleDbCommand cmd;

        /// <summary>
        /// Begun by savedata or btnDelete_Click just before Insert or Delete runs, and both of
        /// those expect it already open on util.CON.
        /// </summary>
        private OleDbTransaction tran;

        /// <summary>
        /// Row being edited; it stays 0 until DoubleClickdata loads a row, and Insert, Delete and
        /// the duplicate check all key on it.
        /// </summary>
        private int ID;

        private int type;

        /// <summary>
        /// Status to store, set by savedata from chkActive (1 active, 0 inactive) and read by
        /// Insert when it builds the SQL.
        /// </summary>
        private int i;

        private int check = 1;

        private int check1 = 100;

        private string access = "";

        public frmHSN()
        {
            InitializeComponent();
            util = new ClsUtility();
            // Init runs before anything else in the form touches util.
            util.Init();
            Compat.KeyPress(txtHSNName, txtName_KeyPress);
        }

        /// <summary>
        /// Resets the form by closing it and opening a new modal instance, so ID, the fields and
        /// the save button start over. ShowDialog blocks, so the caller's remaining code, including
        /// its finally block, runs only after that new window closes.
        /// </summary>
        private void R_efresh()
        {
            Close();
            Dispose();
            frmHSN frmHSN = new frmHSN();
            frmHSN.ShowDialog();
        }

        private void txtSearchHSN_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The grid is requeried on every change to the search text.
            fillgrid();
        }

        private void btnPnlClose_Click(object sender, RoutedEventArgs e)
        {
            txtSearchHSN.Text = "";
            pnlHSN.Visible = false;
        }

        private void dgvSearchHSN_DoubleClick(object sender, EventArgs e)
        {
            DoubleClickdata();
        }

        private void DoubleClickdata()
        {
            if (dgvSearchHSN.Rows.Count > 0)
            {
                // Only the row of the first selected cell is used, whatever else is selected.
                int index = dgvSearchHSN.SelectedCells[0].RowIndex;
                ID = Convert.ToInt32(dgvSearchHSN.Rows[index].Cells["ID"].Value);
                txtHSNName.Text = dgvSearchHSN.Rows[index].Cells["HSN Name"].Value.ToString();
                txtHSNCode.Text = dgvSearchHSN.Rows[index].Cells["HSN Code"].Value.ToString();
                // Status holds the text produced by fillgrid's IIF; any value other than
                // "Inactive" ticks the box.
                if (dgvSearchHSN.Rows[index].Cells["Status"].Value.ToString() == "Inactive")
                {
                    chkActive.IsChecked = false;
                }
                else
                {
                    chkActive.IsChecked = true;
                }
                pnlHSN.Visible = false;
                // The button text doubles as the mode flag Insert tests, so it must be exactly
                // "&Update" here.
                btnSave.Text = "&Update";
                btnDelete.Enabled = true;
            }
            txtHSNName.Focus();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            txtHSNName.Text = "";
            pnlHSN.Visible = true;
            // Search mode is set to name (index 0) before fillgrid, so any text already in the
            // search box is matched against HSN names.
            cmbSearchHSN.SelectedIndex = 0;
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

        /// <summary>
        /// Returns an empty string when the fields pass, otherwise the message to show, with focus
        /// moved to the field at fault.
        /// </summary>
        private string ValidateFields()
        {
            if (util.FixQuotes(txtHSNName.Text.Trim()) == "")
            {
                txtHSNName.Focus();
                return "Please Enter HSN Name";
            }
            if (util.FixQuotes(txtHSNCode.Text.Trim()) == "")
            {
                txtHSNCode.Focus();
                return "Please Enter HSN Code";
            }
            // A row clashes if it shares either the name or the code and is not the row being
            // edited; for example, editing ID 5 with code 0910 fails if ID 9 already has code
            // 0910, while ID 5's own row is ignored.
            DataTable dataTable = util.ExecQuery("select * from tblTax_HSN where (HSNName='" + util.FixQuotes(txtHSNName.Text.Trim()) + "' OR HSNCode='" + util.FixQuotes(txtHSNCode.Text.Trim()) + "') and ID <> " + ID);
            if (dataTable.Rows.Count > 0)
            {
                txtHSNName.Focus();
                return "Duplicate data is not allowed";
            }
            return "";
        }

        private void btnclear_Click(object sender, RoutedEventArgs e)
        {
            txtSearchHSN.Text = "";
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
                // An unset (null) check state counts as inactive.
                if (chkActive.IsChecked.GetValueOrDefault())
                {
                    i = 1;
                }
                else
                {
                    i = 0;
                }
                // Substring(1) drops the leading access-key ampersand, so "&Update" becomes
                // "update" in this question.
                if (MessageBox.Show(this, "Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    if (util.CON.State == ConnectionState.Closed)
                    {
                        util.CON.Open();
                    }
                    // The transaction must exist before Insert, which attaches it to its command
                    // and commits or rolls it back.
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
                    cmd = new OleDbCommand("insert into tblTax_HSN(HSNName,HSNCode,Status,CreateUser,CreationDate) VALUES ('" + util.FixQuotes(txtHSNName.Text.Trim()) + "','" + util.FixQuotes(txtHSNCode.Text.Trim()) + "', " + Convert.ToInt32(i.ToString()).ToString() + "," + ClsUtility.LoginAutoID + ",'" + DateTime.Now.ToString() + "')", util.CON);
                    cmd.Transaction = tran;
                }
                else if (btnSave.Text == "&Update")
                {
                    // Unlike the insert, no date is written here; only the modify user changes
                    // alongside the edited fields.
                    cmd = new OleDbCommand("Update tblTax_HSN set [HSNName]='" + util.FixQuotes(txtHSNName.Text.Trim()) + "',[HSNCode]='" + util.FixQuotes(txtHSNCode.Text.Trim()) + "',[Status]=" + Convert.ToInt32(i.ToString()).ToString() + ",[ModifyUser]=" + ClsUtility.LoginAutoID + " where ID=" + ID, util.CON);
                    cmd.Transaction = tran;
                }
                cmd.ExecuteNonQuery();
                cmd.Cancel();
                tran.Commit();
                // Same trimming as savedata: "&Save" yields "Saved successfully" and "&Update"
                // yields "Updated successfully".
                MessageBox.Show(btnSave.Text.Substring(1, btnSave.Text.Length - 1) + "d successfully", "RetailKey Dine");
                R_efresh();
            }
            catch (Exception)
            {
                // Rolls back whatever part of the write ran; the connection is closed in finally
                // either way.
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

        private void fillgrid()
        {
            DataTable dataTable = new DataTable();
            // statusnum keeps the raw 1/0 while Status shows it as Active/Inactive; ID, statusnum
            // and Creation Date are loaded but hidden once bound.
            string text = "select ID,HSNName as [HSN Name],HSNCode as [HSN Code],Status as statusnum,IIF (status=1,'Active','Inactive') as Status,CreationDate as [Creation Date] from tblTax_HSN ";
            if (txtSearchHSN.Text.Trim() != "")
            {
                // Search modes by combo index: 0 name, 1 code, 2 status text; any other index adds
                // no filter.
                if (cmbSearchHSN.SelectedIndex == 0)
                {
                    text = text + "where HSNName like '%" + util.FixQuotes(txtSearchHSN.Text.Trim()) + "%'";
                }
                else if (cmbSearchHSN.SelectedIndex == 1)
                {
                    text = text + "where HSNCode like '%" + util.FixQuotes(txtSearchHSN.Text.Trim()) + "%'";
                }
                else if (cmbSearchHSN.SelectedIndex == 2)
                {
                    // This is a substring match on the displayed word, so "act" finds both Active
                    // and Inactive rows while "inact" finds only inactive ones.
                    text = text + "where IIF (status=1,'Active','Inactive') like '%" + util.FixQuotes(txtSearchHSN.Text.Trim()) + "%'";
                }
            }
            else
            {
                text = text ?? "";
            }
            dataTable = util.ExecQuery(text);
            if (dataTable.Rows.Count > 0)
            {
                dgvSearchHSN.DataSource = dataTable;
                dgvSearchHSN.Columns["id"].Visible = false;
                dgvSearchHSN.Columns["Creation Date"].Visible = false;
                dgvSearchHSN.Columns["Statusnum"].Visible = false;
            }
            else
            {
                // An empty result clears the grid instead of binding an empty table.
                dgvSearchHSN.DataSource = null;
            }
        }

        private void btnSearchHSN_Click(object sender, RoutedEventArgs e)
        {
            pnlHSN.Visible = true;
            fillgrid();
        }

        private void dgvSearchHSN_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter on the grid behaves like a double-click; exceptions, for example from an
                // empty selection, are ignored.
                if (e.Key == Key.Enter)
                {
                    DoubleClickdata();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Wired to the name box by the constructor; it does nothing, so every key reaches the box.
        /// </summary>
        private void txtName_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // Handled stops the Escape key from being processed further once the window
                // closes.
                e.Handled = true;
            }
        }

        private void frmHSN_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                // Puts the cursor in the name box when the window loads; any error is ignored.
                txtHSNName.Focus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the HSN loaded from the search grid after the same confirmation as Save; the
        /// transaction opens only after the user answers Yes.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "Are you sure you want to delete this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                if (util.CON.State == ConnectionState.Closed)
                {
                    util.CON.Open();
                }
                tran = util.CON.BeginTransaction();
                Delete();
                util.CON.Close();
            }
        }

        /// <summary>
        /// An HSN that items or tax rates still name is kept, since their taxes come from it; it can
        /// be made inactive instead.
        /// </summary>
        private void Delete()
        {
            try
            {
                // An item refers to its HSN by the code text, so the subquery looks up the code
                // for ID first.
                cmd = new OleDbCommand("select count(*) from tblItem where HSNCode in (select HSNCode from tblTax_HSN where ID=?)", util.CON, tran);
                cmd.Parameters.AddWithValue("p0", ID);
                int items = Convert.ToInt32(cmd.ExecuteScalar());
                // Tax rates store the HSN's ID rather than its code (frmRate writes the combo's ID
                // into tblTax_Rate.HSNCode), so ID is compared directly.
                cmd = new OleDbCommand("select count(*) from tblTax_Rate where HSNCode=?", util.CON, tran);
                cmd.Parameters.AddWithValue("p0", ID);
                int rates = Convert.ToInt32(cmd.ExecuteScalar());
                if (items + rates > 0)
                {
                    // The rollback ends the transaction before the early return, and finally still
                    // closes the connection; with 3 items and 0 rates the message reads "used by 3
                    // item(s) and 0 tax rate(s)".
                    tran.Rollback();
                    MessageBox.Show("This HSN is used by " + items + " item(s) and " + rates + " tax rate(s), so it cannot be deleted. Make it inactive instead.", "RetailKey Dine");
                    return;
                }
                // ID goes in as a positional parameter here, unlike the string-built SQL in
                // Insert.
                cmd = new OleDbCommand("delete from tblTax_HSN where ID=?", util.CON, tran);
                cmd.Parameters.AddWithValue("p0", ID);
                cmd.ExecuteNonQuery();
                tran.Commit();
                MessageBox.Show("Deleted successfully", "RetailKey Dine");
                // Reopens a blank form, as after a save.
                R_efresh();
            }
            catch (Exception)
            {
                if (tran != null)
                {
                    tran.Rollback();
                }
                MessageBox.Show("Delete failed due to an error");
            }
            finally
            {
                util.CON.Close();
            }
        }
    }
}
