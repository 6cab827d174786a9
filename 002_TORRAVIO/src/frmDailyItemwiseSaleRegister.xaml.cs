/*
 * Sums how much of each item was sold on the from-date, one grid row per item, and lets the user
 * drill into one item's individual sales. ShowReport binds the grouped query result straight to
 * the grid. The double-click handler reads the hidden item ID and the item name from the selected
 * row. It then runs a second query over the from/to range and hands the rows to
 * frmitemSaleDetails.
 */
using TORRAVIO.Controls;
using TORRAVIO.Data;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using OleDbConnection          = TORRAVIO.Data.OleDbConnection;
using OleDbDataAdapter         = TORRAVIO.Data.OleDbDataAdapter;

namespace TORRAVIO
{
    public partial class frmDailyItemwiseSaleRegister : FormWindow
    {
        /// <summary>
        /// Created in the constructor; the ! uses below rely on that.
        /// </summary>
        ClsUtility? Util;
        OleDbDataAdapter? da;
        OleDbDataAdapter? da1;
        OleDbDataAdapter? da2;
        OleDbDataAdapter? da3;

        int ItemId;
        public frmDailyItemwiseSaleRegister()
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, txtDate_KeyPress);
            Util = new ClsUtility();
            Util.Init();
        }

        void frmDailyItemwiseSaleRegister_Load(object sender, RoutedEventArgs e)
        {
            _ = txtDate.Focus();
            txtDate.Text = System.DateTime.Now.ToString();
            txtDateTo.Text = System.DateTime.Now.ToString();
        }

        void R_efresh()
        {
            Close();
            Dispose();
            frmDailyItemwiseSaleRegister frmDailyItemwiseSaleRegister = new frmDailyItemwiseSaleRegister();
            frmDailyItemwiseSaleRegister.ShowDialog();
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
            string fromddate = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy");
            // Only the from-date is used, matched exactly, so the summary covers a single day.
            // Trantypes 2 and 3 are both counted, and quantities are summed per item ID and name.
            DataTable table1 = Util!.SelectParticular("tblTranmaster as T,tblTranDetail as TD,tblItem as I", "TD.Itemid,I.ItemName,sum(TD.Qty) as Qty", "T.ID=TD.Tranid and TD.ItemID=I.ID and T.BillDate = #" + fromddate.ToString() + "#  and T.Trantype in(2,3) group by TD.Itemid,I.Itemname");
            dgvSaleRegister.DataSource = table1;
            // Counts item rows, not bills: three different items sold gives 3.
            lblBills.Text = table1.Rows.Count.ToString();
            // Sums the Qty column and counts any value that does not parse as 0; quantities of 12
            // and 3.5 show "15.5", and a whole total shows no decimals.
            lblTotalSale.Text = table1.AsEnumerable()
                .Sum(r => double.TryParse(r["Qty"]?.ToString(), out var v) ? v : 0)
                .ToString("0.##");
            // Column 0 holds the item ID, kept hidden for the double-click handler.
            dgvSaleRegister.Columns[0].Visible = false;
        }

        void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }

        void txtDate_KeyPress(object? sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                _ = txtDateTo.Focus();
            }
        }

        void dgvSaleRegister_DoubleClick(object? sender, EventArgs e)
        {
            if (dgvSaleRegister.Rows.Count > 0)
            {
                // Uses the first selected cell's row; cells 0 and 1 hold the item ID and name from
                // the grouped query.
                int r1 = dgvSaleRegister.SelectedCells[0].RowIndex;
                ItemId = Convert.ToInt32(dgvSaleRegister.Rows[r1].Cells[0].Value!.ToString());
                string itemName = dgvSaleRegister.Rows[r1].Cells[1].Value!.ToString()!;
                // Unlike ShowReport, the detail covers the whole range from txtDate to txtDateTo,
                // formatted as MM/dd/yyyy.
                string fromddate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string Todate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                // The first half takes Trantype 3 sales with their table names. The second takes
                // Trantype 2 sales, which have no table, and fills TableName with a blank so both
                // halves have the same columns. Each row must also match a waiter in tblWaiter.
                da = new OleDbDataAdapter("select T.ID,T.BillNo,T.BillDate,T.WaiterID,W.WaiterName,TB.TableName,T.Trantype,TD.Qty from tblTranmaster as T,tblTranDetail as TD,tblWaiter as W ,tblTableName as TB  where T.ID=TD.Tranid and TD.ItemID=" + ItemId.ToString() + " and T.WaiterID=W.ID and T.tableIDNo=TB.ID  and (T.BillDate >= #" + fromddate.ToString() + "# and T.BillDate <= #" + Todate.ToString() + "#) and T.Trantype in(3) union select T.ID,T.BillNo,T.BillDate,T.WaiterID,W.WaiterName, ' ' as TableName,T.Trantype,TD.Qty from tblTranmaster as T,tblTranDetail as TD,tblWaiter as W   where T.ID=TD.Tranid and TD.ItemID=" + ItemId.ToString() + " and T.WaiterID=W.ID and (T.BillDate >= #" + fromddate.ToString() + "# and T.BillDate <= #" + Todate.ToString() + "#) and T.Trantype in(2)", Util!.CON);
                DataTable table = new DataTable();
                da.Fill(table);
                frmitemSaleDetails frmitemSale = new frmitemSaleDetails(table, itemName);
                frmitemSale.ShowDialog();
            }
        }

        void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util!.CheckExcelExist();
                // Heading is the trimmed from-date text followed by the report name.
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() + " Item Sale Register ");
            }
        }
    }
}
