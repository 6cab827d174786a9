/*
 * Maintains state and union territory records in tblState: the user fills in name, code, capital,
 * type and an active flag, and the record is validated and then inserted or updated inside a
 * transaction on util.CON. A search panel (pnlState) lists rows through fillgrid, filtered by the
 * column chosen in cmbSearchState. Picking a row loads it into the fields, stores its key in ID
 * and relabels the save button "&Update", which is the flag Insert reads to choose UPDATE over
 * INSERT. After a successful save, or on Cancel, R_efresh replaces the window with a fresh
 * instance, which resets ID, i, j and the button text.
 */
using System;
using TORRAVIO;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using TORRAVIO.Data;
using System.Windows.Input;
using TORRAVIO.Controls;
using System.Windows.Threading;

namespace TORRAVIO
{
    public partial class frmState : TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// Provides the connection CON, ExecQuery, FixQuotes and charonly; the constructor calls
        /// Init on it before any handler can use it.
        /// </summary>
        ClsUtility util;
        int check = 1;
        int check1 = 100;
        string access = "";
        OleDbDataAdapter da;
        OleDbCommand cmd;
        OleDbTransaction tran;
        /// <summary>
        /// ID is the key of the row loaded from the grid and stays 0 until a row is picked; the
        /// duplicate check and the UPDATE both filter on it.
        /// </summary>
        int ID,IsUsed,IsDelete,type;
       /// <summary>
       /// Status value written to the Status column: 1 when chkActive is checked, 0 otherwise, set
       /// in savedata.
       /// </summary>
       int i=0;
       int c;
       int l;
       int d;
       int com;
       /// <summary>
       /// Type value written to the Type column: 1 for rdbState, 2 for rdbUnion; if neither radio
       /// button is checked, it keeps its earlier value, 0 on a new window.
       /// </summary>
       int j;
        public frmState()
        {
            InitializeComponent();
            util = new ClsUtility();
            util.Init();
            // Only the state name and capital name fields get the charonly filter; the state code
            // field has none.
            Compat.KeyPress(txtStateName, new KeyPressEventHandler(txtStateName_KeyPress));
            Compat.KeyPress(txtCapitalName, new KeyPressEventHandler(txtCapitalName_KeyPress));
        }

         #region FUNCTIONS

         /// <summary>
         /// Resets the form by replacing the window instead of clearing fields; because ShowDialog
         /// is modal, this call does not return until the replacement window is closed.
         /// </summary>
         void R_efresh()
         {
             this.Close();
             this.Dispose();
             frmState frm = new frmState();
             frm.ShowDialog();
         }

        #endregion

        #region EVENTS

         /// <summary>
         /// Re-queries the database on every text change, so the grid follows each keystroke.
         /// </summary>
         private void txtSearchState_TextChanged(object sender, TextChangedEventArgs e)
        {
            fillgrid();
        }

        private void btnPnlClose_Click(object sender, RoutedEventArgs e)
         {
             txtSearchState.Text = "";
             pnlState.Visible = false;
         }

        private void dgvSearchState_DoubleClick(object sender, EventArgs e)
        {
            DoubleClickdata();
        }

        /// <summary>
        /// Uses the row of the first selected cell; the cell names must match the aliases produced
        /// by fillgrid, including the hidden Typenum column. For example, Typenum 2 checks
        /// rdbUnion, and Status "Inactive" unchecks chkActive.
        /// </summary>
        void DoubleClickdata()
        {
            if (dgvSearchState.Rows.Count > 0)
            {
                int rowno = dgvSearchState.SelectedCells[0].RowIndex;
                ID = Convert.ToInt32(dgvSearchState.Rows[rowno].Cells["ID"].Value);
                txtStateName.Text = dgvSearchState.Rows[rowno].Cells["State Name"].Value.ToString();
                txtStateCode.Text = dgvSearchState.Rows[rowno].Cells["State Code"].Value.ToString();
                txtCapitalName.Text = dgvSearchState.Rows[rowno].Cells["Capital Name"].Value.ToString();
              
                if (Convert.ToInt32(dgvSearchState.Rows[rowno].Cells["Typenum"].Value.ToString()) == 1)
                {
                    rdbState.IsChecked = true;
                }
                else
                {
                    rdbUnion.IsChecked = true;
                }
                if (dgvSearchState.Rows[rowno].Cells["Status"].Value.ToString() == "Inactive")
                {
                    chkActive.IsChecked = false;
                }
                else
                {
                    chkActive.IsChecked = true;
                }
               
                pnlState.Visible = false;
                // This button text switches Insert to the UPDATE branch and also supplies the
                // wording of the confirmation and success messages.
                this.btnSave.Text = "&Update";
                btnDelete.Enabled = true;
            }

            // Focus moves to the name field even when the grid is empty and nothing was loaded.
            txtStateName.Focus();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            txtStateName.Text = "";
            pnlState.Visible = true;
            // Resets the search column to index 0, which fillgrid maps to StateName.
            cmbSearchState.SelectedIndex = 0;
            fillgrid();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        private void btnCancle_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        /// <summary>
        /// Returns the first failing message and focuses its field; an empty string means every
        /// check passed. The duplicate query rejects any other row sharing the name, the code or
        /// the capital. For example, editing ID 5 with a capital already held by ID 7 fails, while
        /// keeping ID 5's own values passes.
        /// </summary>
        string ValidateFields()
        {
            if (util.FixQuotes(txtStateName.Text.Trim()) == "")
            {
                txtStateName.Focus();
                return "Please Enter State Name";
            }
            else if (util.FixQuotes(txtStateCode.Text.Trim()) == "")
            {
                txtStateCode.Focus();
                return "Please Enter State Code";
            }
            else if (util.FixQuotes(txtCapitalName.Text.Trim()) == "")
            {
                txtCapitalName.Focus();
                return "Please Enter Capital Name";
            }
            
            else if (util.ExecQuery("select * from tblState where (StateName='" + util.FixQuotes(txtStateName.Text.Trim()) + "' OR StateCode='" + util.FixQuotes(txtStateCode.Text.Trim()) + "' OR CapitalName='" + util.FixQuotes(txtCapitalName.Text.Trim()) + "') and ID <> " + ID.ToString()).Rows.Count > 0)
            {
                txtStateName.Focus();
                return "Duplicate data is not allowed";
            }
            return "";
        }

        private void btnclear_Click(object sender, RoutedEventArgs e)
        {
            txtSearchState.Text = "";
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            savedata();
        }

        void savedata()
        {
            string validMsg = "";
            validMsg = ValidateFields();
            if (validMsg == "")
            {


                if (chkActive.IsChecked == true)
                {
                    i = 1;

                }
                else
                {
                    i = 0;
                }
                // The two ifs run in order, so if both radio buttons were checked, rdbUnion's 2
                // would win.
                if (rdbState.IsChecked == true)
                {
                    j = 1;
                }
                if (rdbUnion.IsChecked == true)
                {
                    j = 2;
                }


                // Substring(1, ...) drops the leading '&' access-key marker, so "&Update" becomes
                // "update" in the question.
                if (MessageBox.Show(this, "Are you sure you want to " + this.btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // Opens the connection only when it is closed, then starts the transaction
                    // that Insert commits or rolls back; Insert closes the connection itself in
                    // its finally block.
                    if (util.CON.State == System.Data.ConnectionState.Closed)
                        util.CON.Open();
                    tran = util.CON.BeginTransaction();
                    Insert();

                    util.CON.Close();
                }
            }
            else
            {
                MessageBox.Show(validMsg);
            }
        }

        private  void Insert()
        {
            try
            {

                // The button text alone chooses the statement: "&Save" inserts a new row and
                // "&Update" rewrites the row whose key is ID.
                if (btnSave.Text == "&Save")
                {
                    // Type comes from j, Status from i and CreateUser from ClsUtility.LoginAutoID,
                    // and the creation date is the current local time converted to text.
                    cmd = new OleDbCommand("insert into tblState(StateName,StateCode,Type,CapitalName,Status,CreateUser,CreationDate) VALUES ('" + util.FixQuotes(txtStateName.Text.Trim()) + "','" + util.FixQuotes(txtStateCode.Text.Trim()) + "', " + Convert.ToInt32(j.ToString()).ToString() + ",'" + util.FixQuotes(txtCapitalName.Text.Trim()) + "'," + Convert.ToInt32(i.ToString()).ToString() + "," + ClsUtility.LoginAutoID.ToString() + ",'" + System.DateTime.Now.ToString() + "')", util.CON);
                    cmd.Transaction = tran;
                }
                else if (btnSave.Text == "&Update")
                {
                    cmd = new OleDbCommand("Update tblState set [StateName]='" + util.FixQuotes(txtStateName.Text.Trim()) + "',[StateCode]='" + util.FixQuotes(txtStateCode.Text.Trim()) + "',[Type]=" + Convert.ToInt32(j.ToString()).ToString() + ",[CapitalName]='" + util.FixQuotes(txtCapitalName.Text.Trim()) + "',Status=" + Convert.ToInt32(i.ToString()).ToString() + ",[ModifyUser]=" + ClsUtility.LoginAutoID.ToString() + ",[ModificationDate]='" + System.DateTime.Now.ToString() + "' where ID=" + ID.ToString(), util.CON);
                   cmd.Transaction = tran;
                }
                
                cmd.ExecuteNonQuery();
                cmd.Cancel();


                tran.Commit();
                // Builds the message from the button text without its '&': "Save" plus "d" gives
                // "Saved", and "Update" gives "Updated".
                MessageBox.Show(btnSave.Text.Substring(1, btnSave.Text.Length - 1) + "d successfully", "RetailKey Dine");
                // Runs inside the try block, so the replacement window opens before the finally
                // block closes the connection.
                R_efresh();
            }
            catch (Exception ex)
            {
                // Undoes the uncommitted statement and then shows a generic message; the exception
                // details are not displayed.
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

        private void frmState_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                // A new record defaults to the State type, so j becomes 1 unless the user changes
                // the selection.
                rdbState.IsChecked = true;
            }
       
            catch (Exception ex)
            {

            }

        }

        void fillgrid()
        {
            DataTable dt = new DataTable();

            // IIF turns the numeric codes into display text while the raw codes stay in the hidden
            // Typenum and statusnum columns. For example, Type 2 shows "Union Territory" with
            // Typenum 2.
            string str = "select ID,StateName as [State Name],StateCode as [State Code],[Type] as Typenum,(IIF (Type=1,'State','Union Territory')) as Type,CapitalName as [Capital Name],Status as statusnum,(IIF (status=1,'Active','Inactive')) as Status,CreationDate as [Creation Date] from tblState ";
            if (txtSearchState.Text.Trim() != "")
            {
                // Index 0 searches by name, 1 by code, 2 by capital and 3 by status text; any
                // other index leaves the query unfiltered.
                if (cmbSearchState.SelectedIndex == 0)
                {
                    str += " where StateName like '%" + util.FixQuotes(txtSearchState.Text.Trim()) + "%'";
                }
                else if (cmbSearchState.SelectedIndex == 1)
                {
                    str += " where StateCode like '%" + util.FixQuotes(txtSearchState.Text.Trim()) + "%'";
                }
                else if (cmbSearchState.SelectedIndex == 2)
                {
                    str += " where CapitalName like '%" + util.FixQuotes(txtSearchState.Text.Trim()) + "%'";
                }
                else if (cmbSearchState.SelectedIndex == 3)
                {
                    // This matches against the computed text, so a search for "act" returns both
                    // Active and Inactive rows.
                    str += " where (IIF (status=1,'Active','Inactive')) like '%" + util.FixQuotes(txtSearchState.Text.Trim()) + "%'";
                }
            }
            dt = util.ExecQuery(str);
            // Columns are hidden only when rows exist; an empty result clears the grid instead.
            if (dt.Rows.Count > 0)
            {
                dgvSearchState.DataSource = dt;
                dgvSearchState.Columns["ID"].Visible = false;
                dgvSearchState.Columns["Creation Date"].Visible = false;
                dgvSearchState.Columns["statusnum"].Visible = false;
                dgvSearchState.Columns["Typenum"].Visible = false;
            }
            else
            {
                dgvSearchState.DataSource = null;
            }
        }

        private void btnSearchState_Click(object sender, RoutedEventArgs e)
        {
            pnlState.Visible = true;
            fillgrid();
        }

        /// <summary>
        /// Enter acts like a double-click, and any exception raised while loading the row is
        /// swallowed.
        /// </summary>
        private void dgvSearchState_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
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

        /// <summary>
        /// PreviewKeyDown sees Escape before child controls do; setting Handled stops the key from
        /// being processed further.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
                e.Handled = true;
            }
        }

#endregion

        private void txtStateName_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Applies the helper's character filter to the key event of the state name field.
            util.charonly(e);
        }

        private void txtCapitalName_KeyPress(object sender, KeyPressEventArgs e)
        {
            util.charonly(e);
        }
    }
}
