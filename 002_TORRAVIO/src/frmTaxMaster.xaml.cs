/*
 * A tax-rate maintenance form that lists taxes from tblTaxMaster in a grid and saves a name and
 * percentage as a new row or as an edit of an existing one. Double-clicking a grid row loads that
 * row's ID into the id field, and btnSave_Click uses the field to choose between INSERT and
 * UPDATE. ValidateFields must return an empty string before any SQL is built. After a successful
 * save or a clear, R_efresh closes this window and opens a fresh one modally, which reloads the
 * grid and resets id to 0.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Security.Cryptography;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmTaxMaster.xaml
    /// </summary>
    public partial class frmTaxMaster : TORRAVIO.Controls.FormWindow
    {
        ClsUtility Util;
        /// <summary>
        /// ID of the row being edited: 0 means a new tax. It is set only by a grid double-click and
        /// is reset only when R_efresh builds a new form.
        /// </summary>
        int id;
        public frmTaxMaster()
        {
            InitializeComponent();
            Util = new ClsUtility();

            // The Enter key moves focus from the name box to the percent box, and from the percent
            // box to Save.
            Compat.KeyPress(txtTaxName, txtTaxName_KeyPress);
            Compat.KeyPress(txtTaxPer, txtTaxPer_KeyPress);
        }

        private void frmTaxMaster_Load(object sender, RoutedEventArgs e)
        {
            txtTaxName.Focus();
            FillGrid();
        }
        private void FillGrid()
        {
            // Column 0 is the ID. It is hidden below, but dgvTax_DoubleClick still reads it by
            // index, so the column order here must stay ID, name, percent.
            System.Data.DataTable dt = Util.SelectParticular("tblTaxMaster", "ID,TaxName as [Tax Name],TaxPercent as [Tax percent]", "1=1 order by TaxName");
            dgvTax.DataSource = dt;

            dgvTax.Columns[0].Visible = false;
            dgvTax.Columns[1].Width = 200;
        }

        /// <summary>
        /// Returns the first problem found and focuses that box. An empty string means every check
        /// passed, which is the only case where btnSave_Click goes on to save.
        /// </summary>
        string ValidateFields()
        {
            if (txtTaxName.Text == "")
            {
                txtTaxName.Focus();
                return "Please Enter Tax Name";
            }
            if (txtTaxPer.Text == "")
            {
                txtTaxPer.Focus();
                return "Please Enter Tax Percent";
            }
            // Only digits and one decimal point pass under the invariant culture. For example,
            // "12.5" parses, while "-5", "1,000" and "12,5" fail because signs and group
            // separators are not allowed.
            if (!decimal.TryParse(txtTaxPer.Text.Trim(), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                txtTaxPer.Focus();
                return "Please Enter Tax Percent";
            }
            return "";
        }

        /// <summary>
        /// The current window is closed, and a new instance is then shown modally, so all fields,
        /// id and the button caption return to their starting values.
        /// </summary>
        void R_efresh()
        {
            this.Close();
            this.Dispose();
            frmTaxMaster f = new frmTaxMaster();
            f.ShowDialog();
        }

        private void txtTaxName_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                txtTaxPer.Focus();
            }
        }

        private void txtTaxPer_KeyPress(object sender, KeyPressEventArgs e)
        {
            // digitonly is given the key event before the Enter check, so any filtering it applies
            // happens first.
            Util.digitonly(e);
            if (e.KeyChar == 13)
            {
                btnSave.Focus();
            }
        }
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string Msg = ValidateFields();
            string sql;

            if (Msg == "")
            {
                // The mode is taken from id and not from the button caption, so the "Update"
                // caption set on double-click is only a visual cue.
                if (id == 0)
                {
                    sql = "Insert into tblTaxMaster (TaxName,TaxPercent) values "
                        + "('" + Util.FixQuotes(txtTaxName.Text.Trim()) + "'," + Util.FixQuotes(txtTaxPer.Text.Trim()) + ")";
                }
                else
                {
                    sql = "Update tblTaxMaster set TaxName='" + Util.FixQuotes(txtTaxName.Text.Trim()) + "',TaxPercent="
                    + txtTaxPer.Text.Trim() + " where ID=" + id.ToString();
                }
                Msg = Util.MultipleTransactions(sql);
                // Only the exact string "Successfull" is treated as success. Any other returned
                // text is shown to the user, and the form stays open.
                if (Msg == "Successfull")
                {
                    R_efresh();
                }
                else
                {
                    MessageBox.Show(Msg);
                }
            }
            else
            {
                MessageBox.Show(Msg);
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        private void dgvTax_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // The row of the first selected cell is used, so a double-click anywhere in a row
                // loads that row.
                int i = dgvTax.SelectedCells[0].RowIndex;

                // Reading Cells[0] relies on the hidden ID column from FillGrid. Any failure, such
                // as a null cell, is caught and ignored, leaving the form as it was.
                id = Convert.ToInt32(dgvTax.Rows[i].Cells[0].Value.ToString());
                txtTaxName.Text = dgvTax.Rows[i].Cells[1].Value.ToString();
                txtTaxPer.Text = dgvTax.Rows[i].Cells[2].Value.ToString();
                txtTaxName.Focus();
                btnSave.Text = "Update";

            }
            catch (Exception x)
            {
            }
        }

    }
}
