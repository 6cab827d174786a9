/*
 * Builds a sale register for the bills of one table at a time, chosen with tile buttons. On load,
 * one button is made for each tblTableName row with Visibility=1, and its Tag holds the table ID.
 * Clicking a button stores that ID in TblID, recolors the button, names the table in lblTable and
 * runs ShowReport. ShowReport adds TableIDNo=TblID to the date-range query and fills the grid with
 * the bills plus a red totals row. Double-clicking a bill opens it by its TranType, and Refresh or
 * an empty result rebuilds the window.
 */
using TORRAVIO.Controls;
using TORRAVIO.Data;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO
{
    public partial class frmDailyTablewiseSaleRegister : FormWindow
    {
        /// <summary>
        /// Wires Enter handling for the date boxes and prepares Util before the Load handler
        /// queries tables through it.
        /// </summary>
        public frmDailyTablewiseSaleRegister()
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
        /// TblID stays 0 until a table button is clicked, so pressing Show first filters on
        /// TableIDNo=0.
        /// </summary>
        int ItemId, ID, trantype,TblID, tBill;

        private void frmDailyTablewiseSaleRegister_Load(object sender, RoutedEventArgs e)
        {
            txtDate.Focus();
            txtDate.Text = DateTime.Now.ToString();
            txtDateTo.Text = DateTime.Now.ToString();
            // Table buttons are built only here, once per window instance; a refresh gets a fresh
            // set from the new instance.
            FetchTable();
        }

        private void FetchTable()
        {
            DataTable dt = Util.SelectParticular("tblTableName", "ID,TableName", "Visibility=1");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button button = new Button();
                // TileButton is set as a resource reference, so the button's style comes from
                // whatever resource of that key the window resolves.
                button.SetResourceReference(FrameworkElement.StyleProperty, "TileButton");
                button.Content = dt.Rows[i]["TableName"].ToString();
                // Tag holds column 0, the table ID, as text; buttonT_Click parses it back with
                // Convert.ToInt32.
                button.Tag = dt.Rows[i][0].ToString();
                button.Click += new RoutedEventHandler(buttonT_Click);
                this.pnlTable.Children.Add(button);
            }
        }

        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                TblID = Convert.ToInt32(button.Tag.ToString());
            }
            // ran.Next(2) returns 0 or 1, so the button gets one of the first two KnownColor
            // values, copied channel by channel into a WPF brush.
            Random ran = new Random();
            System.Drawing.Color color = System.Drawing.Color.FromKnownColor(((System.Drawing.KnownColor[])Enum.GetValues(typeof(System.Drawing.KnownColor)))[ran.Next(2)]);
            button.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            lblTable.Text = "Table Name : " + button.Content;
            // Each click reruns the report with whatever date range is in the boxes at that
            // moment.
            ShowReport();
        }

        private void R_efresh()
        {
            // Closes this window and shows a new instance modally, which clears the selected
            // table, grid and labels and rebuilds the table buttons.
            Close();
            Dispose();
            frmDailyTablewiseSaleRegister frmRpt = new frmDailyTablewiseSaleRegister();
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

        private void ShowReport()
        {
            string FromDate = Convert.ToDateTime(this.txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string Todate = Convert.ToDateTime(this.txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double totalSale = 0.0;
            // This is the daily register's date-range and Trantype filter, plus the selected
            // table's ID compared against TableIDNo.
            DataTable dt = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + FromDate + "# and BillDate <= #" + Todate + "#) and TableIDNo=" + TblID.ToString() + " and Trantype in(2,3)");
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
                // The summary row leaves ID and TranType empty; for example, totals 150 and 50
                // give Total Bills: 2 and Total Sale: 200.00.
                dbRpt.Rows.Add();
                dbRpt.Rows[dbRpt.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                dbRpt.Rows[dbRpt.Rows.Count - 1]["Grand Total"] = "Total Sale: " + totalSale.ToString("0.00");
                this.dgvSaleRegister.DataSource = dbRpt;
                lblBills.Text = tBill.ToString();
                lblTotalSale.Text = totalSale.ToString("0.00");
                // The summary row is painted red and sits last, at index dbRpt.Rows.Count - 1.
                this.dgvSaleRegister.Rows[dbRpt.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                MessageBox.Show("Record Not Found"); R_efresh();
            }
        }

        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }

        private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {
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
            int selRow = dgvSaleRegister.SelectedCells[0].RowIndex;
            // Both the ID and TranType cells must be filled, so the summary row and any blank row
            // open nothing.
            if (string.IsNullOrEmpty(Convert.ToString(dgvSaleRegister.Rows[selRow].Cells[0].Value)) || string.IsNullOrEmpty(Convert.ToString(dgvSaleRegister.Rows[selRow].Cells[4].Value)))
                return;
            ID = Convert.ToInt32(dgvSaleRegister.Rows[selRow].Cells[0].Value.ToString());
            trantype = Convert.ToInt32(dgvSaleRegister.Rows[selRow].Cells[4].Value.ToString());
            if (trantype == 2)
            {
                frmDirectSale frmDirect = new frmDirectSale(ID, trantype);
                frmDirect.ShowDialog();
            }
            else if (trantype == 3)
            {
                frmTableWiseSale frmTable = new frmTableWiseSale(ID, trantype);
                frmTable.ShowDialog();
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util.CheckExcelExist();
                // Export runs only when the grid has rows, and the report title starts with the
                // From box text.
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() + " Table Wise sale Details ");
            }
        }
    }
}
