/*
 * A unit-of-measure form that lists tblUnit names in a grid and adds or renames them. The mode is
 * carried by btnSave's caption: it reads "&Save" for a new unit, and a grid double-click switches
 * it to "&Update" and stores the row ID in DID. IU_Unit validates the input, asks the user to
 * confirm using the caption's verb, and builds an INSERT or an UPDATE. On success, or when the
 * clear button is pressed, R_efresh replaces the window with a new instance. ShowMessage and
 * HideMessage toggle an inline hint panel while the unit box has focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Security.Cryptography;




namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmUnitMaster.xaml
    /// </summary>
    public partial class frmUnitMaster : TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// ID of the unit being edited, set from hidden grid column 0 on double-click. It is read
        /// only when the caption says "&amp;Update".
        /// </summary>
        int DID;
        ClsUtility Util;
        public frmUnitMaster()
        {
            InitializeComponent();
            Util = new ClsUtility();

            // The Enter key in the unit box moves focus to Save.
            Compat.KeyPress(txtUnit, txtDepartmentName_KeyPress);
        }

        private void frmDepartment_Load(object sender, RoutedEventArgs e)
        {
            RetrieveData();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            IU_Unit();
        }

        private void RetrieveData()
        {
            try
            {
                // The ID is aliased as Sn and hidden, but dgvDepartment_DoubleClick reads it back
                // from column 0. Any error while loading is swallowed, which leaves the grid
                // empty.
                System.Data.DataTable dt = Util.SelectParticular("tblUnit", "ID as Sn,UnitName as [Unit Name]", "1=1 order by UnitName");
                dgvMain.DataSource = dt;
                dgvMain.Columns[0].Visible = false;
            }
            catch (Exception x)
            {
            }


        }


        /// <summary>
        /// Returns an empty string when valid, or otherwise the message to show.
        /// </summary>
        string ValidateFeilds()
        {

            if (txtUnit.Text.Trim() == "")
            {
                txtUnit.Focus();
                return "Enter Unit";
            }

            // The duplicate-name check runs only in save mode. When renaming, a name that another
            // unit already has is not rejected here.
            if (btnSave.Text.Trim() == "&Save")
            {
                if (Util.SelectParticular("tblUnit", "*", "UnitName='" + Util.FixQuotes(txtUnit.Text.Trim()) + "'").Rows.Count > 0)
                {
                    return "Unit already exists";
                }
            }

            return "";

        }

        /// <summary>
        /// Shows the inline hint panel with the given text. HideMessage reverses this and also
        /// clears the text.
        /// </summary>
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
        /// Closes this window and shows a new one modally, resetting DID, the caption and the grid.
        /// </summary>
        void R_efresh()
        {
            this.Close();
            this.Dispose();
            frmUnitMaster f = new frmUnitMaster();
            f.ShowDialog();
        }
        void IU_Unit()
        {
            string Command = "";
            string Msg = "";

            Msg = ValidateFeilds();


            if (Msg == "")
            {
                // Substring(1) drops the caption's leading "&" access-key marker: "&Save" becomes
                // "save" and "&Update" becomes "update". Choosing No abandons the save without any
                // message.
                if (MessageBox.Show(this, "Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {

                    // This must match the exact caption literal that dgvDepartment_DoubleClick and
                    // the designer use, because any other caption falls into the UPDATE branch.
                    if (btnSave.Text == "&Save")
                    {
                        Command = "Insert Into tblUnit (UnitName) values " +
                        "('" + Util.FixQuotes(txtUnit.Text.Trim()) + "')";

                    }
                    else
                    {
                        Command = "Update  tblUnit  set [UnitName]='" + Util.FixQuotes(txtUnit.Text.Trim()) +
                            "' where id=" + DID.ToString() + "";
                    }

                    Msg = Util.MultipleTransactions(Command);
                    // Only the exact "Successfull" result counts as success. Anything else is
                    // shown, and the form keeps its input.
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

        private void txtDepartmentCode_Leave(object sender, RoutedEventArgs e)
        {
            HideMessage();
        }

        private void txtDepartmentCode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                txtUnit.Focus();
            }
        }

        /// <summary>
        /// Shows a prompt while the unit box has focus, and the matching Leave handler hides it.
        /// </summary>
        private void txtDepartmentName_Enter(object sender, RoutedEventArgs e)
        {
            ShowMessage("Enter Unit Name");
        }

        private void txtDepartmentName_Leave(object sender, RoutedEventArgs e)
        {
            HideMessage();
        }

        private void txtDepartmentName_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                btnSave.Focus();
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
                // The row of the first selected cell is loaded. If the cell values are null or the
                // selection is empty, the exception is discarded.
                int i = dgvMain.SelectedCells[0].RowIndex;

                DID = Convert.ToInt32(dgvMain.Rows[i].Cells[0].Value.ToString());
                txtUnit.Text = dgvMain.Rows[i].Cells[1].Value.ToString();
                // Switching the caption is what puts IU_Unit into update mode and turns off the
                // duplicate check.
                btnSave.Text = "&Update";

            }
            catch (Exception x)
            {
            }
        }
    }
}
