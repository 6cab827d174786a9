/*
 * Lists bills whose date falls in a chosen range and whose Trantype is 2 or 3, and lets the user
 * open a bill, print the list through the report viewer or export the grid to a spreadsheet.
 * ShowReport and print run the same query on tblTranmaster, copy the rows as text into a new table
 * with the time part of the date cut off, sum the grand totals and store the bill count in tBill.
 * ShowReport appends a summary row and shows the result in the grid. print binds the table and
 * passes it, with a comma-joined heading string, to frmReportviewer as a "Sale Register".
 * Double-clicking a row opens the bill in a form picked by its type.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmSaleRegister.xaml
    /// </summary>
    public partial class frmSaleRegister : TORRAVIO.Controls.FormWindow
    {
        //Variable Declaration
        ClsUtility Util;
        OleDbDataAdapter da;
        OleDbDataAdapter da1;
        OleDbDataAdapter da2;
        OleDbDataAdapter da3;
        int ItemId = 0;
        int ID = 0;
        int trantype = 0;
        /// <summary>
        /// Bill count from the last query, set inside the copy loop, so it keeps its earlier value
        /// whenever a query returns no rows.
        /// </summary>
        int tBill = 0;
   
        public frmSaleRegister()
        {
            InitializeComponent();
            // Compat.KeyPress routes character key presses to these handlers; Enter in the
            // from-date box moves focus to the to-date box.
            Compat.KeyPress(txtDate, new KeyPressEventHandler(txtDate_KeyPress));
            Compat.KeyPress(txtDateTo, new KeyPressEventHandler(txtDateTo_KeyPress));
            Util = new ClsUtility();
            Util.Init();
        }

        #region --------------------User Define Finction ------------------
     
        /// <summary>
        /// Both boxes start at the current date and time; the query methods read them back with
        /// Convert.ToDateTime, so the text must stay parseable in the current culture.
        /// </summary>
        private void frmSaleRegister_Load(object sender, RoutedEventArgs e)
        {
            txtDate.Focus();
            txtDate.Text = DateTime.Now.ToString();
            txtDateTo.Text = DateTime.Now.ToString();
        }

        /// <summary>
        /// Resets the form by closing it and opening a fresh modal instance, whose load handler
        /// restores today's date and leaves the grid empty.
        /// </summary>
        private void R_efresh()
        {
            this.Close();
            this.Dispose();
            frmSaleRegister c = new frmSaleRegister();
            c.ShowDialog();
        }

        #endregion

        #region ----------Control Event-------------

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        #endregion

        #region --------Report----------

        /// <summary>
        /// Both dates are formatted with the invariant culture as abbreviated month name, day and
        /// year, which drops the time of day, and are placed between # delimiters in the filter
        /// string.
        /// </summary>
        private void ShowReport()
        {
             string fdate = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
             string tdate = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double amt = 0;
            // The filter is built by string concatenation; the Trantype list is always the literal
            // values 2 and 3.
            DataTable dtData = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + fdate + "# and BillDate <= #" + tdate + "#) and Trantype in(" + 2 + "," + 3 + ")");
            if (dtData.Rows.Count > 0)
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("ID");
                dt.Columns.Add("Bill No");
                dt.Columns.Add("Bill Date");
                dt.Columns.Add("Grand Total");
                dt.Columns.Add("TranType");
                // Each source row is copied as text; SplitTime keeps only the part of the date
                // before the first space, so "D T" becomes "D".
                for (int i = 0; i < dtData.Rows.Count; i++)
                {
                    dt.Rows.Add();
                    dt.Rows[dt.Rows.Count - 1]["ID"] = dtData.Rows[i][0].ToString();
                    dt.Rows[dt.Rows.Count - 1]["Bill No"] = dtData.Rows[i][1].ToString();
                    string[] SplitTime = dtData.Rows[i][2].ToString().Split(' ');
                    dt.Rows[dt.Rows.Count - 1]["Bill Date"] = SplitTime[0].ToString();
                    dt.Rows[dt.Rows.Count - 1]["Grand Total"] = dtData.Rows[i][3].ToString();
                    dt.Rows[dt.Rows.Count - 1]["TranType"] = dtData.Rows[i][4].ToString();
                    // Example: grand totals 100 and 250.5 give amt 350.5 and, after the loop,
                    // tBill 2, so the summary row reads "Total Bills: 2" and "Total Sale: 350.50".
                    amt = amt + Convert.ToDouble(dtData.Rows[i][3].ToString());
                    tBill = i + 1;
                }
                // The summary row leaves ID and TranType empty, and the double-click handler
                // relies on that empty ID to ignore this row.
                dt.Rows.Add();
                dt.Rows[dt.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                dt.Rows[dt.Rows.Count - 1]["Grand Total"] = "Total Sale: " + amt.ToString("0.00");
                dgvSaleRegister.DataSource = dt;
                // Colours the last grid row, the summary row, red, then hides the ID and TranType
                // columns, which stay in the bound table for the double-click handler.
                dgvSaleRegister.Rows[dt.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                MessageBox.Show("Record Not Found");
                // With no matching bills the message is shown and the form is replaced by a fresh
                // one.
                this.R_efresh();
            }
        }

        /// <summary>
        /// Runs the same query as ShowReport but formats the month as two digits and types Grand
        /// Total as double, so the report gets numeric totals; no summary row is added, and the
        /// total and count go to the viewer in the data string instead. With no rows nothing is
        /// shown.
        /// </summary>
        private void print()
        {
            string fdate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string tdate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double amt = 0;
            DataTable dtItem = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + fdate + "# and BillDate <= #" + tdate + "#) and Trantype in(" + 2 + "," + 3 + ")");
            if (dtItem.Rows.Count > 0)
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("ID");
                dt.Columns.Add("Bill No");
                dt.Columns.Add("Bill Date");
                dt.Columns.Add("Grand Total", typeof(double));
                dt.Columns.Add("TranType");
                for (int i = 0; i < dtItem.Rows.Count; i++)
                {
                    dt.Rows.Add();
                    dt.Rows[dt.Rows.Count - 1]["ID"] = dtItem.Rows[i][0].ToString();
                    dt.Rows[dt.Rows.Count - 1]["Bill No"] = dtItem.Rows[i][1].ToString();
                    string[] SplitTime = dtItem.Rows[i][2].ToString().Split(' ');
                    dt.Rows[dt.Rows.Count - 1]["Bill Date"] = SplitTime[0].ToString();
                    dt.Rows[dt.Rows.Count - 1]["Grand Total"] = dtItem.Rows[i][3].ToString();
                    dt.Rows[dt.Rows.Count - 1]["TranType"] = dtItem.Rows[i][4].ToString();
                    amt = amt + Convert.ToDouble(dtItem.Rows[i][3].ToString());
                    tBill = i + 1;
                }
                dgvSaleRegister.DataSource = dt;
                dgvSaleRegister.Rows[dt.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
                // Field order must match frmReportviewer's Saleregister builder: from, to, total,
                // bills.
                string data = txtDate.Text +"," + txtDateTo.Text + "," + amt.ToString() + "," + tBill.ToString();
                frmReportviewer r = new frmReportviewer(dt, data, "Sale Register");
                r.ShowDialog();
            }
        }

        #endregion

        #region ------------------ Form Close -------------

        #endregion

        #region --------------------Keyboard Control---------------------
        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }
        private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                txtDateTo.Focus();
            }
        }
        private void txtDateTo_KeyPress(object sender, KeyPressEventArgs e)
        {
        }
       
        #endregion

        /// <summary>
        /// Does nothing when the grid has no rows; type 2 opens frmDirectSale and type 3 opens
        /// frmTableWiseSale, each given the bill ID and type, and any other type opens nothing.
        /// </summary>
        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            if (dgvSaleRegister.Rows.Count > 0)
            {
                // The selected row's hidden columns 0 (ID) and 4 (TranType) identify the bill. The
                // summary row has an empty ID, so it is skipped.
                int rowindex = dgvSaleRegister.SelectedCells[0].RowIndex;
                if (Convert.ToString(dgvSaleRegister.Rows[rowindex].Cells[0].Value) == "")
                    return;
                ID = Convert.ToInt32(dgvSaleRegister.Rows[rowindex].Cells[0].Value.ToString());
                trantype = Convert.ToInt32(dgvSaleRegister.Rows[rowindex].Cells[4].Value.ToString());

                if (trantype == 2)
                {
                    frmDirectSale a = new frmDirectSale(ID, trantype);
                    a.ShowDialog();
                }
                else if (trantype == 3)
                {
                    frmTableWiseSale b = new frmTableWiseSale(ID, trantype);
                    b.ShowDialog();
                }
            }
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            print();
        }

        /// <summary>
        /// Runs only when the grid has rows; CheckExcelExist runs first, then the grid is exported
        /// to Report\Report.xls under the startup folder with the from-date text in the title.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
			if(dgvSaleRegister.Rows.Count>0)
           {
			  Util.CheckExcelExist();
              ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() +"DATE  WISE Sale Register ");
			}
        }
    }
}
