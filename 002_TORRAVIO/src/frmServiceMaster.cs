/*
 * Shows the current service charge from tblServiceCharges and lets the user replace it with a
 * number typed into a text box. Update parses the input and writes it with an UPDATE that has no
 * WHERE clause, so every row gets the value. It then reads the first row back into the label.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    /// <summary>
    /// Service charge master.
    /// </summary>
    public partial class frmServiceMaster : FormWindow
    {
        private readonly ClsUtility Util;

        public frmServiceMaster()
        {
            InitializeComponent();
            Util = new ClsUtility();
            Compat.KeyPress(txtServiceTax, txtServiceTax_KeyPress);
        }

        private void frmServiceMaster_Load(object sender, RoutedEventArgs e)
        {
            DataTable dataTable = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
            if (dataTable.Rows.Count > 0)
            {
                // Only the first row is displayed; an empty table leaves the label unchanged.
                lblServiceCharges.Text = dataTable.Rows[0][0].ToString();
            }
        }

        private void txtServiceTax_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                btnUpdate.Focus();
            }
            // NumericOnly runs after the Enter check, for every key including Enter.
            Util.NumericOnly(e);
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (txtServiceTax.Text != "")
            {
                decimal serviceCharge;
                // Invariant parsing with NumberStyles.Number accepts "12.5" as 12.5 and "1,250.5"
                // as 1250.5; text that does not parse ends the click with nothing written.
                if (!decimal.TryParse(txtServiceTax.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out serviceCharge))
                {
                    return;
                }
                // Formatting with the invariant culture keeps a "." decimal separator in the SQL
                // whatever the user's culture.
                string str = Util.MultipleTransactions("update tblServiceCharges set ServiceCharge=" + serviceCharge.ToString(CultureInfo.InvariantCulture));
                if (str == "Successfull")
                {
                    txtServiceTax.Text = "";
                    DataTable dataTable = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
                    if (dataTable.Rows.Count > 0)
                    {
                        lblServiceCharges.Text = dataTable.Rows[0][0].ToString();
                    }
                }
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
            // Opening a fresh copy rebuilds the text box and the label from the database.
            frmServiceMaster frmServiceMaster = new frmServiceMaster();
            frmServiceMaster.ShowDialog();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }
    }
}
