/*
 * Lets the user list the delivery types in tblDelivaryType in a grid and add new ones by name.
 * Loading and each save refill the grid through FillGridView, and double-clicking a row copies its
 * name back into the text box.
 */
using System.Windows;

namespace TORRAVIO
{
public partial class frmDevlivaryType : global::TORRAVIO.Controls.FormWindow {
        private ClsUtility Util;
        private TORRAVIO.Data.OleDbCommand Cmd;
        private TORRAVIO.Data.OleDbDataAdapter da;
        public frmDevlivaryType() {
            InitializeComponent();
        }
        private void frmDevlivaryType_Load(object sender, RoutedEventArgs e) {
            FillGridView();
        }
        private void btnSave_Click(object sender, RoutedEventArgs e) {
            // The message box shows whatever insertData returns. The grid is then refilled and the
            // text box cleared whether or not a row was added.
            MessageBox.Show(insertData());
            FillGridView();
            dgvDelivaryType.Refresh();
            txtDelivarytype.Clear();
        }
        public void FillGridView() {
            Util = new ClsUtility();
            System.Data.DataTable dt = new System.Data.DataTable();
            dt = Util.sGetAllData("tblDelivaryType", "NAME");
            // Binding only when rows come back means an empty table leaves the previous grid
            // contents in place.
            if (dt.Rows.Count > 0) {
                dgvDelivaryType.DataSource = dt;
            }
        }
        public string insertData() {
            // A row is written only when validation returns an empty string and the user answers
            // Yes. In every other case nothing is written and a single space is returned.
            if ((validation() == "")
                        && (MessageBox.Show(this, "Are you sure you want to save this record?", "Alert", TORRAVIO.MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)) {
                Util = new ClsUtility();
                // The connection is opened only when it is closed, since ExecuteNonQuery needs an
                // open connection.
                if (Util.CON.State == System.Data.ConnectionState.Closed) {
                    Util.CON.Open();
                }
                string insert = ("Insert into tblDelivaryType(NAME)values('" 
                            + (Util.FixQuotes(txtDelivarytype.Text) + "')"));
                Cmd = new TORRAVIO.Data.OleDbCommand(insert, Util.CON);
                Cmd.ExecuteNonQuery();
                return "Delivery type added successfully";
            }
            return " ";
        }
        private string validation() {
            if ((txtDelivarytype.Text == "")) {
                return "Please enter the delivery type";
            }
            return "";
        }
        private void btnExit_Click(object sender, RoutedEventArgs e) {
            Close();
            Dispose();
        }
        private void btnClear_Click(object sender, RoutedEventArgs e) {
            txtDelivarytype.Clear();
        }

        private void dgvDelivaryType_CellDoubleClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e) {
            // A negative row index means the header was double-clicked, and there is no data row
            // to copy.
            if (e.RowIndex < 0) {
                return;
            }
            txtDelivarytype.Text = dgvDelivaryType.Rows[e.RowIndex].Cells[0].Value.ToString();
        }

    }
}
