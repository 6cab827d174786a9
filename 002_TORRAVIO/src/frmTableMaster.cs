/*
 * Maintains dining table names and a visibility flag in tblTableName using a text box, a check
 * box, a grid and a save button. Double-clicking a row loads its ID into DID and its name and
 * visibility into the controls. It also relabels the button "&Update", which makes IU_Group build
 * an UPDATE instead of an INSERT. ValidateFeilds both checks the input and copies the check box
 * into the Visibility field, so it must run before the SQL is built. A successful save, like the
 * clear button, replaces the window with a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// Dining table master.
    /// </summary>
    public partial class frmTableMaster : FormWindow
    {
        /// <summary>
        /// ID of the row being edited; it stays 0 until a row is double-clicked, and the duplicate
        /// check excludes it.
        /// </summary>
        private int DID;
        private ClsUtility Util;
        private OleDbCommand Cmd;
        private OleDbDataAdapter da;
        private DataTable dt;
        /// <summary>
        /// 1 or 0 from the check box, set during validation and written into both the INSERT and
        /// the UPDATE.
        /// </summary>
        private int Visibility;

        public frmTableMaster()
        {
            InitializeComponent();
            Util = new ClsUtility();
            Compat.KeyPress(txtTableMaster, txtDepartmentName_KeyPress);
        }

        private void frmDepartment_Load(object sender, RoutedEventArgs e)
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
                // Column 2 carries Visibility so the double-click handler can restore the check
                // box, even though the column is hidden.
                DataTable dataTable = Util.SelectParticular("tblTableName", "ID as Sn,TableName as [Table Name],Visibility", "1=1 order by TableName");
                dgvMain.DataSource = dataTable;
                dgvMain.Columns[0].Visible = false;
                dgvMain.Columns[1].Width = 200;
                dgvMain.Columns[2].Visible = false;
            }
            catch (System.Exception)
            {
            }
        }

        private string ValidateFeilds()
        {
            if (txtTableMaster.Text.Trim() == "")
            {
                txtTableMaster.Focus();
                return "Enter Table Name";
            }
            if (ChkVisibility.IsChecked.GetValueOrDefault())
            {
                Visibility = 1;
            }
            else
            {
                Visibility = 0;
            }
            // The row's own ID is left out, so editing ID 5 while keeping its name "T1" finds no
            // clash, while another row already named "T1" does.
            if (Util.SelectParticular("tblTableName", "ID", "TableName='" + Util.FixQuotes(txtTableMaster.Text.Trim()) + "' and ID <> " + DID.ToString()).Rows.Count > 0)
            {
                return "Table Name Already Exists";
            }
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

        private void R_efresh()
        {
            Close();
            Dispose();
            frmTableMaster frmTableMaster = new frmTableMaster();
            frmTableMaster.ShowDialog();
        }

        private void IU_Group()
        {
            string str = "";
            string str1 = "";
            str1 = ValidateFeilds();
            if (str1 == "")
            {
                // Dropping the first character turns "&Save" into "save" and "&Update" into
                // "update".
                if (MessageBox.Show(this, "Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    if (btnSave.Text == "&Save")
                    {
                        // New tables start with Status 0; the UPDATE below also sets Status back
                        // to 0.
                        str = "Insert Into tblTableName (TableName,Status,Visibility) values ('" + Util.FixQuotes(txtTableMaster.Text.Trim()) + "',0," + Visibility.ToString() + ")";
                    }
                    else
                    {
                        str = "Update  tblTableName  set [TableName]='" + Util.FixQuotes(txtTableMaster.Text.Trim()) + "',Status=0,[Visibility]=" + Visibility.ToString() + " where id=" + DID.ToString();
                    }
                    str = Util.MultipleTransactions(str);
                    // Any text other than "Successfull" is the message shown to the user.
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

        private void txtDepartmentCode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                txtTableMaster.Focus();
            }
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
                // With no selected cell, indexing throws before anything is changed and the catch
                // ends the handler.
                int rowIndex = dgvMain.SelectedCells[0].RowIndex;
                DID = System.Convert.ToInt32(dgvMain.Rows[rowIndex].Cells[0].Value.ToString());
                txtTableMaster.Text = dgvMain.Rows[rowIndex].Cells[1].Value.ToString();
                // The value is compared as text, so only a cell reading "1" checks the box;
                // anything else clears it.
                if (dgvMain.Rows[rowIndex].Cells[2].Value.ToString() == "1")
                {
                    ChkVisibility.IsChecked = true;
                }
                else
                {
                    ChkVisibility.IsChecked = false;
                }
                txtTableMaster.Focus();
                btnSave.Text = "&Update";
            }
            catch (System.Exception)
            {
            }
        }
    }
}
