/*
 * Maintains the list of print location names in tblPrintlocation through one text box, a grid and
 * a save button. Loading fills the grid. Double-clicking a row copies its ID into DID and its name
 * into the box, and relabels the button. That label alone decides whether IU_Unit builds an INSERT
 * or an UPDATE. Saving validates, asks for confirmation and runs the statement; on success it
 * replaces the whole window with a new instance, which resets the grid, DID and the button label.
 */
using System;
using System.Data;
using System.Windows;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    /// <summary>
    /// Print locations master.
    /// </summary>
    public partial class frmPrintLocationMaster : FormWindow
    {
        /// <summary>
        /// ID of the row picked in the grid for editing; it is only read when the save button's
        /// text is not "&amp;Save".
        /// </summary>
        private int DID;
        private readonly ClsUtility Util;

        public frmPrintLocationMaster()
        {
            InitializeComponent();
            Util = new ClsUtility();
            // Pressing Enter in the name box moves focus to the save button.
            Compat.KeyPress(txtUnit, txtDepartmentName_KeyPress);
        }

        private void frmPrintLocationMaster_Load(object sender, RoutedEventArgs e)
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
                // Column 0 is the row ID, aliased as Sn, and column 1 is the name; the
                // double-click handler reads cells by these positions, so the select list order
                // must stay as it is.
                DataTable dataTable = Util.SelectParticular("tblPrintlocation", "ID as Sn,LocationName as [Location Name]", "1=1 order by LocationName");
                dgvMain.DataSource = dataTable;
                dgvMain.Columns[0].Visible = false;
            }
            catch (System.Exception)
            {
            }
        }

        private string ValidateFeilds()
        {
            // A name made only of spaces counts as empty because the text is trimmed first.
            if (txtUnit.Text.Trim() == "")
            {
                txtUnit.Focus();
                return "Enter Location Name";
            }
            // The same trimmed, quote-fixed text is used here and in the saved statement, so the
            // duplicate check compares exactly what would be stored.
            if (Util.SelectParticular("tblPrintlocation", "*", "LocationName='" + Util.FixQuotes(txtUnit.Text.Trim()) + "'").Rows.Count > 0)
            {
                return "Location already exists";
            }
            // An empty string means valid; IU_Unit treats any other value as the message to show.
            return "";
        }

        private void ShowMessage(string Msg)
        {
            Error.Visible = true;
            ErrorText.Text = Msg;
        }

        private void HideMessage()
        {
            Error.Visible = false;
            ErrorText.Text = "";
        }

        /// <summary>
        /// Closing and reopening as a fresh dialog clears the text box, sets DID back to zero and
        /// restores the button label set at construction.
        /// </summary>
        private void R_efresh()
        {
            Close();
            Dispose();
            frmPrintLocationMaster frmPrintLocationMaster = new frmPrintLocationMaster();
            frmPrintLocationMaster.ShowDialog();
        }

        private void IU_Unit()
        {
            string str = "";
            string str1 = "";
            str1 = ValidateFeilds();
            if (str1 == "")
            {
                // The verb is the button label minus its first character: "&Save" gives "save" and
                // "&Update" gives "update".
                if (MessageBox.Show(this, "Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    if (btnSave.Text == "&Save")
                    {
                        str = "Insert Into tblPrintlocation (LocationName) values ('" + Util.FixQuotes(txtUnit.Text.Trim()) + "')";
                    }
                    else
                    {
                        str = "Update  tblPrintlocation  set [LocationName]='" + Util.FixQuotes(txtUnit.Text.Trim()) + "' where id=" + DID.ToString();
                    }
                    // Only the exact string "Successfull" counts as success; any other returned
                    // text is shown to the user as is.
                    str = Util.MultipleTransactions(str);
                    if (str == "Successfull")
                    {
                        R_efresh();
                    }
                    else
                    {
                        MessageBox.Show(str);
                    }
                }
            }
            else
            {
                MessageBox.Show(str1);
            }
        }

        private void txtDepartmentCode_Leave(object sender, RoutedEventArgs e)
        {
            HideMessage();
        }

        private void txtDepartmentCode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                txtUnit.Focus();
            }
        }

        private void txtDepartmentName_Enter(object sender, RoutedEventArgs e)
        {
            ShowMessage("Enter Location Name");
        }

        private void txtDepartmentName_Leave(object sender, RoutedEventArgs e)
        {
            HideMessage();
        }

        private void txtDepartmentName_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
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
            Close();
            Dispose();
        }

        private void dgvDepartment_DoubleClick(object sender, System.EventArgs e)
        {
            try
            {
                // The row comes from the first selected cell; with no selected cell, indexing
                // throws before anything is changed and the catch ends the handler.
                int rowIndex = dgvMain.SelectedCells[0].RowIndex;
                DID = System.Convert.ToInt32(dgvMain.Rows[rowIndex].Cells[0].Value.ToString());
                txtUnit.Text = dgvMain.Rows[rowIndex].Cells[1].Value.ToString();
                // From now on a save updates the row with ID DID instead of inserting.
                btnSave.Text = "&Update";
            }
            catch (System.Exception)
            {
            }
        }
    }
}
