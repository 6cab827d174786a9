/*
 * Lists KOT records (Trantype 1) between two typed dates in a grid that ends with a red totals row
 * counting them and summing their grand totals. The same records can also go to a report viewer or
 * an Excel export. Queries go through the ClsUtility made in the constructor. ShowReport and print
 * each build their own table from the same filter and share only the tBill count. Double-clicking
 * a record opens it in frmKot.
 */
using TORRAVIO.Controls;
using TORRAVIO.Data;
using System;
using System.Data;
using System.Windows;
using OleDbConnection          = TORRAVIO.Data.OleDbConnection;
using OleDbDataAdapter         = TORRAVIO.Data.OleDbDataAdapter;

namespace TORRAVIO
{
    public partial class frmDailyKOTREPORT : FormWindow
    {
        /// <summary>
        /// Query helper made and initialised in the constructor and used by both report methods.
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
        /// Number of records in the report built most recently, written by both ShowReport and
        /// print.
        /// </summary>
        int tBill = 0;
        public frmDailyKOTREPORT()
        {
            InitializeComponent();
            // Lets Enter in the from-date box move focus on to the to-date box.
            Compat.KeyPress(txtDate, txtDate_KeyPress);
            Compat.KeyPress(txtDateTo, txtDateTo_KeyPress);
            Util = new ClsUtility();
            Util.Init();
        }

        void frmDailyKOTREPORT_Load(object sender, RoutedEventArgs e)
        {
            _ = txtDate.Focus();
            // Starts both boxes at the current date and time; the report methods keep only the
            // date part.
            txtDate.Text = System.DateTime.Now.ToString();
            txtDateTo.Text = System.DateTime.Now.ToString();
        }

        void R_efresh()
        {
            // Replacing this window with a new modal instance returns both boxes to today and
            // empties the grid.
            Close();
            Dispose();
            frmDailyKOTREPORT frmDailyKOTREPORT = new frmDailyKOTREPORT();
            frmDailyKOTREPORT.ShowDialog();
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
            // Month-name dates such as Mar/05/2024 go between # marks; an unreadable date makes
            // Convert.ToDateTime throw.
            string fromddate = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string Todate = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double Totsale = 0;
            // BillNo is renamed KOT, but rows are copied by position below, so only the column
            // order matters.
            DataTable table1 = Util.SelectParticular("tblTranmaster", "ID,BillNo as KOT,BillDate,GrandTotal,Trantype", "(BillDate >= #" + fromddate.ToString() + "# and BillDate <= #" + Todate.ToString() + "#)  and Trantype in(1)");
            if (table1.Rows.Count > 0)
            {
                // String columns let the totals row put text labels into the KOT and Grand Total
                // cells.
                DataTable table = new DataTable();
                table.Columns.Add("ID", typeof(string));
                table.Columns.Add("KOT", typeof(string));
                table.Columns.Add("KOT Date", typeof(string));
                table.Columns.Add("Grand Total", typeof(string));
                table.Columns.Add("TranType", typeof(string));
               
                for (int i = 0; i < table1.Rows.Count; i++)
                {

                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["ID"] = table1.Rows[i][0].ToString();
                    table.Rows[table.Rows.Count - 1]["KOT"] = table1.Rows[i][1].ToString();
                    // Keeps the date before the first space and drops the time part.
                    string[] lsresult = table1.Rows[i][2].ToString().Split(' ');
                    table.Rows[table.Rows.Count - 1]["KOT Date"] = lsresult[0].ToString();
                    table.Rows[table.Rows.Count - 1]["Grand Total"] = table1.Rows[i][3].ToString();
                    table.Rows[table.Rows.Count - 1]["TranType"] = table1.Rows[i][4].ToString();
                    // A GrandTotal that is not numeric throws here and stops the report.
                    Totsale += Convert.ToDouble(table1.Rows[i][3].ToString());
                    tBill = i + 1;
                }

                // Added last, so it is the final row; totals of 30 and 50 give "Total KOTs: 2" and
                // "Total Sale: 80.00".
                table.Rows.Add();
                table.Rows[table.Rows.Count - 1]["KOT"] = "Total KOTs: " + tBill.ToString();
                table.Rows[table.Rows.Count - 1]["Grand Total"] = "Total Sale: " + Totsale.ToString("0.00");

                dgvSaleRegister.DataSource = table;
                lblBills.Text = tBill.ToString();
                lblTotalSale.Text = Totsale.ToString("0.00");
                // Colours the last row, which the step above made the totals row.
                dgvSaleRegister.Rows[table.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                // ID and TranType are hidden but kept, since the double-click handler reads
                // columns 0 and 4.
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                // With no records, the grid is cleared, a message is shown and a blank window
                // replaces this one.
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
            // On the totals row the ID cell is empty, so nothing is opened.
            int r1 = dgvSaleRegister.SelectedCells[0].RowIndex;
            if (string.IsNullOrEmpty(Convert.ToString(dgvSaleRegister.Rows[r1].Cells[0].Value)))
                return;

            ID = Convert.ToInt32(dgvSaleRegister.Rows[r1].Cells[0].Value.ToString());
            // Column 4 is the transaction type; only type 1 opens a form.
            trantype = Convert.ToInt32(dgvSaleRegister.Rows[r1].Cells[4].Value.ToString());
            if (trantype == 1)
            {
                // Opens the record by its ID and type, with an empty string as the third argument.
                frmKot frmKot = new frmKot(ID, trantype, "");
                frmKot.ShowDialog();
            }
        }

        void print()
        {
            // MM/dd/yyyy dates such as 03/05/2024 with the same filter as the grid.
            string fromddate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string Todate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double Totsale = 0;
            DataTable table1 = Util.SelectParticular("tblTranmaster", "ID,BillNo as KOT,BillDate,GrandTotal,Trantype", "(BillDate >= #" + fromddate.ToString() + "# and BillDate <= #" + Todate.ToString() + "#)  and Trantype in(1)");
            // If nothing matches, the method ends without a message.
            if (table1.Rows.Count > 0)
            {
                // This table keeps the Bill No and Bill Date headings, not the KOT names the grid
                // uses, and gets no totals row.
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


                // Passes from-date text, unrounded total and count as one comma-joined string,
                // e.g. "…,80,2".
                string Details = (txtDate.Text + "," + Totsale.ToString() + "," + tBill.ToString());
                frmReportviewer Frm = new frmReportviewer(table, Details, "Daily KOT Report");
                Frm.ShowDialog();
            }
        }

        void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            print();
        }

        void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Exports only when the grid has rows, under a "KOT Details" heading with the
            // from-date.
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util.CheckExcelExist();
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() + " KOT Details ");
            }
        }
    }
}
