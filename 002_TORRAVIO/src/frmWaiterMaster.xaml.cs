/*
 * A waiter maintenance form that lists tblWaiter rows, filtered by a search box, and adds or edits
 * a waiter's name and optional contact number. A grid double-click loads a row into the text
 * boxes, stores its ID in DID and switches btnSave's caption to "&Update". The caption then
 * decides in IU_Group whether an INSERT or an UPDATE is built. ValidateFeilds checks the name, the
 * contact format and name uniqueness before the user is asked to confirm. On success, or when the
 * clear button is pressed, R_efresh replaces the window with a new instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;




namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmWaiterMaster.xaml
    /// </summary>
    public partial class frmWaiterMaster : TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// ID of the waiter being edited; it stays 0 until a grid row is double-clicked. It also
        /// serves as the row excluded from the duplicate-name check.
        /// </summary>
        int DID;
        ClsUtility Util;
        public frmWaiterMaster()
        {
            InitializeComponent();
            Util = new ClsUtility();

            // The Enter key in the name box moves focus to the contact box.
            Compat.KeyPress(txtWaiterName, txtWaiterName_KeyPress);
        }

        private void frmWaiterMaster_Load(object sender, RoutedEventArgs e)
        {
            RetrieveData();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            IU_Group();
        }

        private void RetrieveData()
        {
            try
            {
               // The search text is matched anywhere in the name, so an empty search box lists
               // every waiter. The ID is hidden in column 0, but double-click reads it back by
               // index. Any load error is swallowed.
               System.Data.DataTable dt = Util.SelectParticular("tblWaiter", "ID as Sn,WaiterName as [Waiter Name],ContactNumber as [Contact Number]", "WaiterName like '%" + Util.FixQuotes(txtsearchgroup.Text.Trim()) + "%' order by WaiterName");
                dgvMain.DataSource = dt;
                dgvMain.Columns[2].Width = 100;
                dgvMain.Columns[1].Width = 200;
                dgvMain.Columns[0].Visible = false;
            }
            catch (Exception x)
            {
            }


        }


        string ValidateFeilds()
        {

            if (txtWaiterName.Text.Trim() == "")
            {
                txtWaiterName.Focus();
                return "Enter Waiter Name";
            }
            // The contact number is optional: an empty box skips the format check, and an empty
            // string is stored.
            string contact = txtContactNo.Text.Trim();
            if (contact != "")
            {
                // The regex allows an optional "+" followed by 6 to 15 digits or spaces, so the
                // whole string can be 16 characters. The length check limits it to 15. For
                // example, "+123456789012345" matches the pattern but is rejected because its
                // length is 16.
                if (contact.Length > 15 || !System.Text.RegularExpressions.Regex.IsMatch(contact, "^\\+?[0-9 ]{6,15}$"))
                {
                    txtContactNo.Focus();
                    return "Contact number: digits only (6 to 15), or leave it empty";
                }
            }
            // The row being edited is excluded, so saving a waiter under its own name passes. For
            // a new record DID is 0, so rows are compared only where ID is not 0.
            if (Util.SelectParticular("tblWaiter", "ID", "WaiterName='" + Util.FixQuotes(txtWaiterName.Text.Trim()) + "' and ID <> " + DID.ToString()).Rows.Count > 0)
            {
                return "Waiter Name Already Exists";
            }

            return "";
        }

        void ShowMessage(string Msg)
        {
            Error.Visible = true;
            ErrorText.Text = Msg;
        }

        void HideMessage()
        {
            Error.Visible = false;
            ErrorText.Text = "";
        }

        /// <summary>
        /// Closes this window and shows a new one modally, so DID, the caption, the search box and
        /// the fields all reset.
        /// </summary>
        void R_efresh()
        {
            this.Close();
            this.Dispose();
            frmWaiterMaster f = new frmWaiterMaster();
            f.ShowDialog();
        }
        void IU_Group()
        {
            string Command = "";
            string Msg = "";

            Msg = ValidateFeilds();


            if (Msg == "")
            {
                // Substring(1) removes the leading "&" access-key marker, so the prompt reads
                // "save" or "update". Choosing No leaves the form unchanged.
                if (MessageBox.Show(this, "Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {

                    // Only the exact "&Save" caption inserts; any other caption updates the row
                    // with ID DID.
                    if (btnSave.Text == "&Save")
                    {
                        Command = "Insert Into tblWaiter (WaiterName,ContactNumber) values " +
                        "('" + Util.FixQuotes(txtWaiterName.Text.Trim()) + "','" + txtContactNo.Text.Trim() + "')";
                    }
                    else
                    {
                        Command = "Update  tblWaiter  set [WaiterName]='" + Util.FixQuotes(txtWaiterName.Text.Trim()) +
                            "',[ContactNumber]='" + txtContactNo.Text.Trim() +
                            "' where id=" + DID.ToString() + "";
                    }

                    Msg = Util.MultipleTransactions(Command);
                    // Only the exact string "Successfull" counts as success; any other result is
                    // shown to the user.
                    if (Msg == "Successfull")
                    {
                        R_efresh();
                    }
                    else
                    {
                        MessageBox.Show(Msg);
                    }
                }
            }
            else
            {
                MessageBox.Show(Msg);
            }
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        private void dgvDepartment_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // The row is taken from the first selected cell. Errors such as a null cell or an
                // empty selection are caught and discarded.
                int i = dgvMain.SelectedCells[0].RowIndex;

                DID = Convert.ToInt32(dgvMain.Rows[i].Cells[0].Value.ToString());
                txtWaiterName.Text = dgvMain.Rows[i].Cells[1].Value.ToString();
                // Column 2 is the contact number from RetrieveData's column list, so the loaded
                // value goes back through the same format check on save.
                txtContactNo.Text = dgvMain.Rows[i].Cells[2].Value.ToString();
                txtWaiterName.Focus();
                btnSave.Text = "&Update";
            }
            catch (Exception x)
            {
            }
        }

      

        private void txtWaiterName_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                txtContactNo.Focus();
            }
        }

        /// <summary>
        /// The grid is requeried on every keystroke in the search box.
        /// </summary>
        private void txtsearchgroup_TextChanged(object sender, TextChangedEventArgs e)
        {
            RetrieveData();
        }
    }
}
