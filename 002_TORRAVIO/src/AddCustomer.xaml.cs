/*
 * Lets the user add a customer after checking name, mobile number and that the mobile number is
 * not already in tblClient. The add button runs ValidateData, which checks the two fields and then
 * calls checkCustomerExist; that call also shows an existing customer in dgvCustomerDetails. Only
 * when validation returns an empty string does InsertData write the new row. Double-clicking the
 * grid copies the shown customer back into the text boxes.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for AddCustomer.xaml
    /// </summary>
    public partial class AddCustomer : FormWindow
    {
        public AddCustomer()
        {
            InitializeComponent();
        }

        private OleDbCommand Cmd;
        private OleDbDataAdapter da;
        /// <summary>
        /// Util is replaced with a new ClsUtility on every existence check and insert.
        /// </summary>
        private ClsUtility Util;

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Dispose();
            this.Close();
        }

        public void sSelectCustomer()
        {
        }
        
        private void btnAddCustomer_Click(object sender, RoutedEventArgs e)
        {
            // An empty string means every check passed; any other value is the message to show.
            string sAns = ValidateData().ToString();
            if (sAns == "")
            {
                // InsertData returns either a success message or the exception text, so the fields
                // are cleared after any insert attempt, including a failed one.
                MessageBox.Show(InsertData());
                txtMobileNumber.Text = "";
                txtName.Text = "";
            }
            else
            {
                MessageBox.Show(sAns.ToString());
            }
        }

        /// <summary>
        /// Checks run in order and the first failure's message is returned, so the database is only
        /// queried once both fields are filled.
        /// </summary>
        public string ValidateData()
        {
            if (string.IsNullOrEmpty(txtName.Text))
            {
                return "Please Enter Customer Name";
            }
            else if (string.IsNullOrEmpty(txtMobileNumber.Text))
            {
                return "Please Enter Mobile Number";
            }
            else if (checkCustomerExist() != "")
            {
                return "Customer Already Exists";
            }
            return "";
        }

        public string checkCustomerExist()
        {
            Util = new ClsUtility();
            string sTable = "tblClient";
            string sField = "[MainName],[ContactMobile]";
            // Apostrophes are doubled so the typed number stays inside the SQL string literal; for
            // example 555'1 becomes 555''1.
            string sFilter = "ContactMobile ='" + txtMobileNumber.Text.Replace("'", "''") + "'";
            DataTable dt = Util.SelectParticular(sTable, sField, sFilter);
            if (dt.Rows.Count == 0)
            {
                return "";
            }
            else
            {
                // Only the first matching row is shown, written into row 0 of the grid.
                dgvCustomerDetails.Rows[0].Cells[0].Value = dt.Rows[0].ItemArray[0].ToString();
                dgvCustomerDetails.Rows[0].Cells[1].Value = dt.Rows[0].ItemArray[1].ToString();
                dgvCustomerDetails.Visible = true;
                return "Customer already exists";
            }
        }

        public string InsertData()
        {
            try
            {
                Util = new ClsUtility();
                if (Util.CON.State == System.Data.ConnectionState.Closed)
                {
                    Util.CON.Open();
                }
                // Delivary and TakeAwayStatus are both set to 1 for each new customer.
                string sQry = "Insert into tblClient(MainName,ContactMobile,Delivary,TakeAwayStatus) Values('" + txtName.Text.Replace("'", "''") + "','" + txtMobileNumber.Text.Replace("'", "''") + "'" + "," + 1 + "" + "," + 1 + ")";
                Cmd = new OleDbCommand(sQry, Util.CON);
                Cmd.ExecuteNonQuery();
                return "Customer added successfully";
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        private void AddCustomer_Load(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Whichever cell is double-clicked, the values always come from row 0, which
        /// checkCustomerExist filled.
        /// </summary>
        private void dgvCustomerDetails_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            txtName.Text = dgvCustomerDetails.Rows[0].Cells[0].Value.ToString();
            txtMobileNumber.Text = dgvCustomerDetails.Rows[0].Cells[1].Value.ToString();
        }
    }
}
