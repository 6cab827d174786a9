/*
 * Maintains shop records in tblShopMaster: a name, three address lines, a contact number and an
 * email. The grid shows all rows. Double-clicking one copies its cells into the text boxes, stores
 * its ID in iWareHouseiD, removes the row from the grid and switches the buttons to "MODIFY" and
 * "Cancel". btnSave_Click reads the save button's text to choose between an INSERT (text "Save")
 * and an UPDATE by iWareHouseiD. re_fresh puts both button texts and the ID back to the add state.
 * The grid's column order, the INSERT column list and the double-click's cell indexes must all
 * agree.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// Shop master.
    /// </summary>
    public partial class frmShopMaster : FormWindow
    {
        private ClsUtility Util;
        private OleDbCommand cmd;
        private OleDbDataAdapter da;
        /// <summary>
        /// ID of the shop being modified; 0 in add mode.
        /// </summary>
        private int iWareHouseiD;

        public frmShopMaster()
        {
            InitializeComponent();
            Util = new ClsUtility();
            Compat.KeyPress(txtContactNo, txtContactNo_KeyPress);
        }

        private void frmShopMaster_Load(object sender, RoutedEventArgs e)
        {
            RetrieveData();
        }

        public void iCheckVisiblity(string FormName)
        {
            try
            {
                DataTable dataTable = new DataTable();
                btnSave.Visible = System.Convert.ToBoolean(dataTable.Rows[0]["SAVE_FLG"]);
            }
            catch (System.Exception)
            {
            }
        }

        public string ValidateEmail()
        {
            Regex regex = new Regex("^[a-zA-Z][\\w\\.-]{2,28}[a-zA-Z0-9]@[a-zA-Z0-9][\\w\\.-]*[a-zA-Z0-9]\\.[a-zA-Z][a-zA-Z\\.]*[a-zA-Z]$");
            // An empty box passes, so the email is optional.
            if (txtMail.Text.Length > 0 && !regex.IsMatch(txtMail.Text))
            {
                return "Enter a valid email address";
            }
            return "";
        }

        public void RetrieveData()
        {
            Util = new ClsUtility();
            Compat.KeyPress(txtContactNo, txtContactNo_KeyPress);
            try
            {
                DataTable dataTable = new DataTable();
                // The whole table is selected, with every column in stored order.
                da = new OleDbDataAdapter("Select * From tblShopMaster", Util.CON);
                da.Fill(dataTable);
                dgvWareHouseData.DataSource = dataTable;
                // The ID column is hidden by name, but the headers are set by position, which
                // assumes the columns run ID, Shop, AddressLine1 to AddressLine3, Contact_No and
                // Email-ID.
                dgvWareHouseData.Columns["ID"].Visible = false;
                dgvWareHouseData.Columns[1].HeaderText = "SHOP";
                dgvWareHouseData.Columns[2].HeaderText = "ADDRESS LINE 1";
                dgvWareHouseData.Columns[3].HeaderText = "ADDRESS LINE 2";
                dgvWareHouseData.Columns[4].HeaderText = "ADDRESS LINE 3";
                dgvWareHouseData.Columns[5].HeaderText = "CONTACT NO";
                dgvWareHouseData.Columns[6].HeaderText = "EMAIL ID";
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string str = string.Empty;
            // An empty string from validateUser means every required field is filled and the
            // email, if given, matches.
            string str1 = validateUser();
            if (str1 == "")
            {
                try
                {
                    Util = new ClsUtility();
                    Compat.KeyPress(txtContactNo, txtContactNo_KeyPress);
                    // The exact text "Save" selects an insert; any other text, such as "MODIFY"
                    // after a double-click, selects an update.
                    if (btnSave.Text == "Save")
                    {
                        str = "insert into tblShopMaster([Shop],[AddressLine1],[AddressLine2],[AddressLine3],[Contact_No],[Email-ID])Values('" + Util.FixQuotes(txtShop.Text) + "','" + Util.FixQuotes(txtAddressline1.Text) + "','" + Util.FixQuotes(txtAddressLine2.Text) + "','" + Util.FixQuotes(txtAddressline3.Text) + "','" + Util.FixQuotes(txtContactNo.Text) + "','" + Util.FixQuotes(txtMail.Text) + "')";
                        RetrieveData();
                    }
                    else
                    {
                        str = "Update tblShopMaster set [Shop]= '" + Util.FixQuotes(txtShop.Text) + "',[AddressLine1]='" + Util.FixQuotes(txtAddressline1.Text) + "',[AddressLine2]='" + Util.FixQuotes(txtAddressLine2.Text) + "',[AddressLine3]='" + Util.FixQuotes(txtAddressline3.Text) + "',[Contact_No]='" + Util.FixQuotes(txtContactNo.Text) + "',[Email-ID]='" + Util.FixQuotes(txtMail.Text) + "' WHERE ID =" + iWareHouseiD.ToString();
                    }
                    // This call runs the statement built by either branch.
                    str = Util.MultipleTransactions(str);
                    // Only a "Successfull" result counts as success, as on the other screens.
                    if (str == "Successfull")
                    {
                        MessageBox.Show("Data saved successfully");
                        // re_fresh clears the boxes and returns to add mode before the grid is
                        // reloaded.
                        re_fresh();
                        RetrieveData();
                    }
                }
                catch (System.Exception)
                {
                    throw;
                }
            }
            else
            {
                // Validation messages are shown under the title "Alert", and nothing is saved.
                MessageBox.Show(str1, "Alert");
                return;
            }
        }

        public string validateUser()
        {
            // Checks run in order and the first empty field wins; AddressLine3 is never checked,
            // and a field holding only spaces passes because the text is not trimmed.
            if (txtShop.Text == "")
            {
                return "Please Enter Shop Name";
            }
            if (txtAddressline1.Text == "")
            {
                return "Please enter the address";
            }
            if (txtAddressLine2.Text == "")
            {
                return "Please Enter Your Complete Address";
            }
            if (txtContactNo.Text == "")
            {
                return "Please enter the contact no.";
            }
            if (ValidateEmail() != "")
            {
                 return ValidateEmail();
            }
            return "";
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }

        public void re_fresh()
        {
            txtMail.Clear();
            txtAddressline1.Clear();
            txtAddressLine2.Clear();
            txtAddressline3.Clear();
            txtContactNo.Clear();
            txtShop.Clear();
            iWareHouseiD = 0;
            // btnSave_Click compares against this exact text, so it must stay "Save" for inserts
            // to happen.
            btnSave.Text = "Save";
            btnClear.Text = "Clear";
        }

        private void dgvWareHouseData_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Row index -1 is the header, and the new-row placeholder has no stored record to
            // load.
            if (e.RowIndex < 0 || dgvWareHouseData.Rows[e.RowIndex].IsNewRow)
            {
                return;
            }
            iWareHouseiD = 0;
            // Cell 0 is the ID column, hidden but still readable.
            iWareHouseiD = System.Convert.ToInt32(dgvWareHouseData.Rows[e.RowIndex].Cells[0].Value);
            txtShop.Text = dgvWareHouseData.Rows[e.RowIndex].Cells[1].Value.ToString();
            txtAddressline1.Text = dgvWareHouseData.Rows[e.RowIndex].Cells[2].Value.ToString();
            txtAddressLine2.Text = dgvWareHouseData.Rows[e.RowIndex].Cells[3].Value.ToString();
            txtAddressline3.Text = dgvWareHouseData.Rows[e.RowIndex].Cells[4].Value.ToString();
            txtContactNo.Text = dgvWareHouseData.Rows[e.RowIndex].Cells[5].Value.ToString();
            txtMail.Text = dgvWareHouseData.Rows[e.RowIndex].Cells[6].Value.ToString();
            btnSave.Text = "MODIFY";
            // Only the grid row is removed; the database row is not touched here.
            dgvWareHouseData.Rows.RemoveAt(e.RowIndex);
            btnClear.Text = "Cancel";
        }

        public void Cancel(int Flag)
        {
            // After a double-click the button reads "Cancel", so this clears the fields and
            // reloads the grid to restore the removed row.
            if (btnClear.Text == "Clear")
            {
                // In the Clear state no grid row was removed, so resetting the fields is enough.
                re_fresh();
            }
            else
            {
                re_fresh();
                RetrieveData();
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            Cancel(2);
        }

        private void txtContactNo_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Registered from the constructor and from RetrieveData through Compat.KeyPress.
            Util.NumericOnly(e);
        }
    }
}
