/*
 * Shows one row per item for a date range, with its quantity summed over trantype 2 and 3 bills,
 * plus the row count and the grand total. Double-clicking an item runs a per-bill query for that
 * item and range and passes the result to frmitemSaleDetails. The Excel button exports the current
 * grid. Both queries parse the date boxes, so their text must convert to dates.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    public partial class frmItemwiseSaleRegister : TORRAVIO.Controls.FormWindow
    {
        #region Global Variables

        ClsUtility Util;
          private OleDbDataAdapter da, da1, da2, da3;
       
        /// <summary>
        /// ItemId holds the item last drilled into and is only read inside the double-click
        /// handler.
        /// </summary>
        Int32 ItemId;
        #endregion

        #region Constructor and Load and Form level event
        public frmItemwiseSaleRegister()
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, txtDate_KeyPress);
            Util = new ClsUtility();
            Util.Init();
        }
        private void frmItemwiseSaleRegister_Load(object sender, RoutedEventArgs e)
        {
            txtDate.Focus();
            txtDate.Text = System.DateTime.Now.ToString();
            txtDateTo.Text = System.DateTime.Now.ToString();
        }
        #endregion

        #region Methods

        #region Refresh
         private void R_efresh()
         {
             this.Close();
             Dispose();
             frmItemwiseSaleRegister ofrm = new frmItemwiseSaleRegister();
             ofrm.ShowDialog();
         }
            #endregion
            #region ShowReport
        private void ShowReport()
         {
             // The range becomes a three-letter month name, day and four-digit year in invariant
             // culture for the # date literals, dropping any time part.
             string s = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", CultureInfo.InvariantCulture);
             string s1 = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", CultureInfo.InvariantCulture);

             // The group by rides in the condition argument, so each item with matching detail
             // rows yields one row holding its summed Qty.
             DataTable dt = Util.SelectParticular("tblTranmaster as T,tblTranDetail as TD,tblItem as I", "TD.Itemid,I.ItemName as [Item Name],sum(TD.Qty) as Qty", "T.ID=TD.Tranid and TD.ItemID=I.ID and (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#) and T.Trantype in(2,3) group by TD.Itemid,I.Itemname"); 
             dgvSaleRegister.DataSource = dt;

             // This counts grouped rows, one per item, not bills.
             lblBills.Text = dt.Rows.Count.ToString();
             // Qty values that do not parse as doubles count as 0. The format "0.##" keeps up to
             // two decimals, so totals of 5.5 and 4 show as "5.5" and "4".
             lblTotalSale.Text = dt.AsEnumerable().Sum(r =>
             {
                 double v;
                 return double.TryParse(r["Qty"].ToString(), out v) ? v : 0;
             }).ToString("0.##");
         }
            #endregion
        #endregion

        #region Buttons and Others
        
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
         {
             R_efresh();
         }
        private void btnClose_Click(object sender, RoutedEventArgs e)
         {
             this.Close();
             Dispose();
         }
        private void btnShow_Click(object sender, RoutedEventArgs e)
         {
             ShowReport();
         }
             private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
         {
             if (e.KeyChar == 13)
             {
                 txtDateTo.Focus();
             }
         }

        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            if (dgvSaleRegister.Rows.Count > 0)
            {
                int nrow = dgvSaleRegister.SelectedCells[0].RowIndex;

                // Cell 0 is TD.Itemid and cell 1 the item name, in the order the summary query
                // selects them.
                ItemId = Convert.ToInt32(dgvSaleRegister.Rows[nrow].Cells[0].Value.ToString());
                String itemname = dgvSaleRegister.Rows[nrow].Cells[1].Value.ToString();
                // Here the month is numeric, unlike in ShowReport, but the same days are covered.
                string d = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                string d1 = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);


                // Plain UNION drops rows identical in every column. Both parts inner join
                // tblWaiter, so a bill whose WaiterID matches no waiter is left out. Trantype 3
                // bills also need a matching table, while trantype 2 bills get a blank table name.
                // This column order sets the indices the detail form hides and reads.
                da = new OleDbDataAdapter("select T.ID,T.BillNo as [Bill No],T.BillDate as [Bill Date],T.WaiterID,W.WaiterName as [Waiter Name],TB.TableName as [Table Name],T.Trantype,TD.Qty from tblTranmaster as T,tblTranDetail as TD,tblWaiter as W ,tblTableName as TB  where T.ID=TD.Tranid and TD.ItemID=" + ItemId.ToString() + " and T.WaiterID=W.ID and T.tableIDNo=TB.ID  and (T.BillDate >= #" + d + "# and T.BillDate <= #" + d1 + "#) and T.Trantype in(3) union select T.ID,T.BillNo as [Bill No],T.BillDate as [Bill Date],T.WaiterID,W.WaiterName as [Waiter Name], ' '  as [Table Name],T.Trantype,TD.Qty from tblTranmaster as T,tblTranDetail as TD,tblWaiter as W   where T.ID=TD.Tranid and TD.ItemID=" + ItemId.ToString() + " and T.WaiterID=W.ID and (T.BillDate >= #" + d + "# and T.BillDate <= #" + d1 + "#) and T.Trantype in(2)", Util.CON);

                DataTable dt = new DataTable();
                da.Fill(dt);
                frmitemSaleDetails ofrm = new frmitemSaleDetails(dt, itemname);

                ofrm.ShowDialog();
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (dgvSaleRegister.Rows.Count > 0)
            {
                // The Excel check runs before the export. The grid is written to Report\Report.xls
                // under the startup folder, titled with the from-date text.
                Util.CheckExcelExist();
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() + "DATE  WISE ITEM Sale  ");

            }
        }




        #endregion
    }
}
