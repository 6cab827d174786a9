/*
 * Lists direct-sale bills (Trantype 2) between two typed dates in a grid that ends with a red
 * totals row. The same bills can also go to a report viewer or an Excel export. Every query goes
 * through the ClsUtility made in the constructor. ShowReport and print each run the query
 * themselves and share only the tBill count. Double-clicking a bill row opens that bill in its own
 * form, using the hidden ID and TranType columns.
 */
using TORRAVIO.Controls;
using TORRAVIO.Data;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using OleDbConnection          = TORRAVIO.Data.OleDbConnection;
using OleDbDataAdapter         = TORRAVIO.Data.OleDbDataAdapter;

namespace TORRAVIO
{
    public partial class frmDailyDirectsale : FormWindow
    {
        /// <summary>
        /// Query helper made and initialised in the constructor; ShowReport and print both read
        /// through it.
        /// </summary>
        ClsUtility Util;
        OleDbDataAdapter da;
        OleDbDataAdapter da1;
        OleDbDataAdapter da2;
        OleDbDataAdapter da3;

        int ItemId;
        int ID;
        int trantype;
        int TblID;
        /// <summary>
        /// Number of bills in the report built most recently; ShowReport and print both write it.
        /// </summary>
        int tBill = 0;
        public frmDailyDirectsale()
        {
            InitializeComponent();
            // Routes key presses so Enter in the from-date box moves focus to the to-date box.
            Compat.KeyPress(txtDate, txtDate_KeyPress);
            Compat.KeyPress(txtDateTo, txtDateTo_KeyPress);
            Util = new ClsUtility();
            Util.Init();
        }

        void frmDailyDirectsale_Load(object sender, RoutedEventArgs e)
        {
            _ = txtDate.Focus();
            // Both boxes start at the current date and time, but only the date reaches the query,
            // since both report methods format the dates without a time.
            txtDate.Text = System.DateTime.Now.ToString();
            txtDateTo.Text = System.DateTime.Now.ToString();
        }

        void R_efresh()
        {
            // Opening a new modal instance resets every box and the grid to the state set by the
            // Load handler.
            Close();
            Dispose();
            frmDailyDirectsale frmDailyDirectsale = new frmDailyDirectsale();
            frmDailyDirectsale.ShowDialog();
        }

        void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }

        void ShowReport()
        {
            // The dates are written between # marks as date literals, e.g. 5 March 2024 becomes
            // Mar/05/2024. The invariant culture keeps the month name in English on any locale.
            // Convert.ToDateTime throws if a box does not hold a readable date.
            string fromddate = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string Todate = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double Totsale = 0;
            // Both ends of the range are inclusive, and only Trantype 2 rows are selected.
            DataTable table1 = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + fromddate.ToString() + "# and BillDate <= #" + Todate.ToString() + "#)  and Trantype in(2)");
            if (table1.Rows.Count > 0)
            {
                // Every column is a string, so the totals row can hold labels in the Bill No and
                // Grand Total cells.
                DataTable table = new DataTable();
                table.Columns.Add("ID", typeof(string));
                table.Columns.Add("Bill No", typeof(string));
                table.Columns.Add("Bill Date", typeof(string));
                table.Columns.Add("Grand Total", typeof(string));
                table.Columns.Add("TranType", typeof(string));
                for (int i = 0; i < table1.Rows.Count; i++)
                {

                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["ID"] = table1.Rows[i][0].ToString();
                    table.Rows[table.Rows.Count - 1]["Bill No"] = table1.Rows[i][1].ToString();
                    // Keeps the text before the first space, e.g. "3/5/2024 12:00:00 AM" gives
                    // "3/5/2024".
                    string[] lsresult = table1.Rows[i][2].ToString().Split(' ');
                    table.Rows[table.Rows.Count - 1]["Bill Date"] = lsresult[0].ToString();
                    table.Rows[table.Rows.Count - 1]["Grand Total"] = table1.Rows[i][3].ToString();
                    table.Rows[table.Rows.Count - 1]["TranType"] = table1.Rows[i][4].ToString();
                    Totsale += Convert.ToDouble(table1.Rows[i][3].ToString());
                    // After the loop this equals the row count, e.g. 3 bills leave tBill at 3.
                    tBill = i + 1;
                }

                // Added after every bill, so it is always the last row; bills of 100, 50.5 and 20
                // give "Total Bills: 3" and "Total Sale: 170.50".
                table.Rows.Add();
                table.Rows[table.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                table.Rows[table.Rows.Count - 1]["Grand Total"] = "Total Sale: " + Totsale.ToString("0.00");


                dgvSaleRegister.DataSource = table;
                lblBills.Text = tBill.ToString();
                lblTotalSale.Text = Totsale.ToString("0.00");
                // The row to colour is found by index, which holds only because the totals row was
                // added last.
                dgvSaleRegister.Rows[table.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                // ID and TranType stay in the grid, only hidden, because the double-click handler
                // reads columns 0 and 4.
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                // When no bill matches, the grid is cleared, a message is shown and the window is
                // reopened blank.
                dgvSaleRegister.DataSource = null;
                MessageBox.Show("Record Not Found");
                R_efresh();
            }
        }

        void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }

        void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                _ = txtDateTo.Focus();
            }
        }

        void txtDateTo_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            // Reads the first selected cell; the totals row, whose ID cell is empty, opens
            // nothing.
            int r1 = dgvSaleRegister.SelectedCells[0].RowIndex;

            if (!int.TryParse(Convert.ToString(dgvSaleRegister.Rows[r1].Cells[0].Value), out ID))
            {
                return;
            }
            // Column 4 holds the transaction type, which decides the form that shows the bill.
            trantype = Convert.ToInt32(dgvSaleRegister.Rows[r1].Cells[4].Value.ToString());
            if (trantype == 2)
            {
                frmDirectSale frmDirectSale = new frmDirectSale(ID, trantype);
                frmDirectSale.ShowDialog();
            }
            else if (trantype == 3)
            {
                frmTableWiseSale frmTableWise = new frmTableWiseSale(ID, trantype);
                frmTableWise.ShowDialog();
            }
        }

        void print()
        {
            // Formats the dates as MM/dd/yyyy, e.g. 03/05/2024, not the month-name form ShowReport
            // uses; the filter is otherwise the same.
            string fromddate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string Todate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double Totsale = 0;
            DataTable table1 = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + fromddate.ToString() + "# and BillDate <= #" + Todate.ToString() + "#)  and Trantype in(2)");
            // When no bills match, nothing opens and no message is shown.
            if (table1.Rows.Count > 0)
            {
                // Built like the grid table but with no totals row; the totals travel in Details
                // instead.
                DataTable table = new DataTable();
                table.Columns.Add("ID", typeof(string));
                table.Columns.Add("Bill No", typeof(string));
                table.Columns.Add("Bill Date", typeof(string));
                table.Columns.Add("Grand Total", typeof(string));
                table.Columns.Add("TranType", typeof(string));
                
                for (int i = 0; i < table1.Rows.Count; i++)
                {

                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["ID"] = table1.Rows[i][0].ToString();
                    table.Rows[table.Rows.Count - 1]["Bill No"] = table1.Rows[i][1].ToString();
                    string[] lsresult = table1.Rows[i][2].ToString().Split(' ');
                    table.Rows[table.Rows.Count - 1]["Bill Date"] = lsresult[0].ToString();
                    table.Rows[table.Rows.Count - 1]["Grand Total"] = table1.Rows[i][3].ToString();
                    table.Rows[table.Rows.Count - 1]["TranType"] = table1.Rows[i][4].ToString();
                    Totsale += Convert.ToDouble(table1.Rows[i][3].ToString());
                    tBill = i + 1;
                }


                // Joins the from-date text, the unrounded total and the bill count with commas,
                // e.g. "…,170.5,3", for frmReportviewer.
                string Details = (txtDate.Text + "," + Totsale.ToString() + "," + tBill.ToString());
                frmReportviewer Frm = new frmReportviewer(table, Details, "Daily DirectSale Report");
                Frm.ShowDialog();
            }
        }

        void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            print();
        }

        void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Exports the grid as it stands, so a report must be shown first; the heading is the
            // trimmed from-date text.
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util.CheckExcelExist();
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() + "   Direct Sale Register ");
            }
        }

    }
}
