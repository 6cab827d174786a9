/*
 * Lists the sale bills of type 2 or 3 whose bill date falls between the From and To boxes. It can
 * show them in a grid with a totals row, print them through a report viewer, or export the grid to
 * a spreadsheet. ShowReport and print run the same query through Util, copy each row into a new
 * five-column table and add up GrandTotal, while tBill carries the bill count into the labels or
 * the report text. Double-clicking a bill opens it in the direct-sale or table-wise-sale window,
 * chosen by its TranType. Refresh replaces this window with a new one.
 */
using System;
using System.Data;
using TORRAVIO.Data;
using TORRAVIO.Controls;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO
{
    public partial class frmDailySaleRegister : FormWindow
    {
        /// <summary>
        /// Wires Enter handling for the date boxes and prepares Util, which must exist before any
        /// Show, Print or Export click because each of them goes through it.
        /// </summary>
        public frmDailySaleRegister()
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, new KeyPressEventHandler(txtDate_KeyPress));
            Compat.KeyPress(txtDateTo, new KeyPressEventHandler(txtDateTo_KeyPress));
            Util = new ClsUtility();
            Util.Init();
        }

        private ClsUtility Util;
        OleDbDataAdapter da = new OleDbDataAdapter();
        OleDbDataAdapter da1 = new OleDbDataAdapter();
        OleDbDataAdapter da2 = new OleDbDataAdapter();
        OleDbDataAdapter da3 = new OleDbDataAdapter();
        /// <summary>
        /// ID and trantype hold the bill picked by the last double-click; tBill is the bill count
        /// of the last query, written by both ShowReport and print.
        /// </summary>
        int ItemId, ID, trantype, tBill;

        private void frmDailySaleRegister_Load(object sender, RoutedEventArgs e)
        {
            txtDate.Focus();
            // Both boxes start at the current date and time; ShowReport and print later parse this
            // text back with Convert.ToDateTime, so it must stay in a form the current culture can
            // read.
            txtDate.Text = DateTime.Now.ToString();
            txtDateTo.Text = DateTime.Now.ToString();
        }

        private void R_efresh()
        {
            // Closes this window and opens a new instance modally, so the dates, grid and labels
            // go back to their load-time values; this is also the path taken when a query finds no
            // bills.
            Close();
            Dispose();
            frmDailySaleRegister frmRpt = new frmDailySaleRegister();
            frmRpt.ShowDialog();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }

        /// <summary>
        /// This fills the grid with the bills of the From to To range, followed by a summary row.
        /// </summary>
        private void ShowReport()
        {
            // The format keeps only month, day and year and uses the invariant culture, so the
            // month is an English three-letter name inside the # date literals of the filter.
            string FromDate = Convert.ToDateTime(this.txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string Todate = Convert.ToDateTime(this.txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double totalSale = 0.0;
            // This matches bills whose BillDate lies from the From date to the To date, both ends
            // inclusive, and whose Trantype is 2 or 3.
            DataTable dt = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + FromDate + "# and BillDate <= #" + Todate + "#) and Trantype in(2,3)");
            // With no matching bills, the else branch shows a message and rebuilds the window
            // instead of clearing the grid.
            if (dt.Rows.Count > 0)
            {
                // Every column is untyped, so the last row can hold text such as Total Bills in
                // columns that otherwise carry numbers.
                DataTable dbRpt;
                dbRpt = new DataTable();
                dbRpt.Columns.Add("ID");
                dbRpt.Columns.Add("Bill No");
                dbRpt.Columns.Add("Bill Date");
                dbRpt.Columns.Add("Grand Total");
                dbRpt.Columns.Add("TranType");

                for (int x = 0; x < dt.Rows.Count; x++)
                {
                    dbRpt.Rows.Add();
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["ID"] = dt.Rows[x][0].ToString();
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["Bill No"] = dt.Rows[x][1].ToString();
                    // Only the text before the first space is kept, which drops the time part of
                    // the stored date's text from the Bill Date column.
                    string[] splittedBillDate = dt.Rows[x][2].ToString().Split(' ');
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["Bill Date"] = splittedBillDate[0].ToString();
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["Grand Total"] = dt.Rows[x][3].ToString();
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["TranType"] = dt.Rows[x][4].ToString();
                    // Traced: grand totals 120.5 and 79.5 give totalSale 200, shown as 200.00, and
                    // tBill ends at 2, the number of rows copied.
                    totalSale += Convert.ToDouble (dt.Rows[x][3].ToString());
                    tBill = x + 1;
                }
                // The summary row leaves ID and TranType empty, and the double-click handler
                // relies on that to ignore it.
                dbRpt.Rows.Add();
                dbRpt.Rows[dbRpt.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                dbRpt.Rows[dbRpt.Rows.Count - 1]["Grand Total"] = "Total Sale: " + totalSale.ToString("0.00");
                this.dgvSaleRegister.DataSource = dbRpt;
                lblBills.Text = tBill.ToString();
                lblTotalSale.Text = totalSale.ToString("0.00");
                 // The summary is the last row, at index dbRpt.Rows.Count - 1, and it is painted
                 // red.
                 this.dgvSaleRegister.Rows[dbRpt.Rows.Count-1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                // The ID and TranType columns are hidden but stay in the grid, because the
                // double-click handler reads them from cells 0 and 4.
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                MessageBox.Show("Record Not Found"); R_efresh(); 
            }
        }

        private void print()
        {
            // Unlike ShowReport, the dates here use the numeric MM/dd/yyyy form; the query and row
            // copying are otherwise the same, but no summary row is added and nothing happens when
            // no bills match.
            string FromDate = Convert.ToDateTime(this.txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string Todate = Convert.ToDateTime(this.txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double totalSale = 0.0;
            DataTable dt = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + FromDate + "# and BillDate <= #" + Todate + "#) and Trantype in(2,3)");
            if (dt.Rows.Count > 0)
            {
                DataTable dbRpt;
                dbRpt = new DataTable();
                dbRpt.Columns.Add("ID");
                dbRpt.Columns.Add("Bill No");
                dbRpt.Columns.Add("Bill Date");
                dbRpt.Columns.Add("Grand Total");
                dbRpt.Columns.Add("TranType");

                for (int x = 0; x < dt.Rows.Count; x++)
                {
                    dbRpt.Rows.Add();
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["ID"] = dt.Rows[x][0].ToString();
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["Bill No"] = dt.Rows[x][1].ToString();
                    string[] splittedBillDate = dt.Rows[x][2].ToString().Split(' ');
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["Bill Date"] = splittedBillDate[0].ToString();
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["Grand Total"] = dt.Rows[x][3].ToString();
                    dbRpt.Rows[dbRpt.Rows.Count - 1]["TranType"] = dt.Rows[x][4].ToString();
                    totalSale += Convert.ToDouble(dt.Rows[x][3].ToString());
                    tBill = x + 1;
                }
                // The raw From and To text, the unformatted total and the bill count go to the
                // viewer as one comma-separated string; for example, totals 120.5 and 79.5 end it
                // with ",200,2".
                string filterString = this.txtDate.Text + "," + this.txtDateTo.Text + "," + totalSale.ToString() + "," + tBill.ToString();
                frmReportviewer frm = new frmReportviewer(dbRpt, filterString, "Daily Sale Register");
                frm.ShowDialog();
            }
        }

        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }

        private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter in the From box moves focus to the To box.
            if (e.KeyChar == '\r')
            {
                this.txtDateTo.Focus();
            }
        }
        private void txtDateTo_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            // Uses the row of the first selected cell; a row whose ID cell is empty, such as the
            // summary row, opens nothing.
            int selRow = dgvSaleRegister.SelectedCells[0].RowIndex;
            if (string.IsNullOrEmpty(Convert.ToString(dgvSaleRegister.Rows[selRow].Cells[0].Value)))
                return;
            ID = Convert.ToInt32(dgvSaleRegister.Rows[selRow].Cells[0].Value.ToString());
            trantype = Convert.ToInt32 (dgvSaleRegister.Rows[selRow].Cells[4].Value.ToString ());
            // TranType 2 opens the bill in the direct-sale window and 3 in the table-wise-sale
            // window; both receive the bill ID and its type.
            if ( trantype == 2)
            {
                frmDirectSale frmDirect = new frmDirectSale(ID,trantype);
                frmDirect.ShowDialog();
            }
            else if (trantype == 3)
            {
                frmTableWiseSale frmTable = new frmTableWiseSale( ID,trantype);
                frmTable.ShowDialog();
            }
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            print();
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Export runs only when the grid has rows, and the report title starts with the From
            // box text.
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util.CheckExcelExist();
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() + " Sale Register ");
            }
        }
    }
}
