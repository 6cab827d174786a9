/*
 * Shows the per-bill rows of one item handed in by the caller, along with the row count and
 * quantity total. Double-clicking a row opens that bill. The form runs no query of its own and
 * displays the table as given. R_efresh reopens the form with an empty table and no item name, so
 * the new form shows no rows.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    public partial class frmitemSaleDetails : TORRAVIO.Controls.FormWindow
    {
        #region Global Variables
        
        ClsUtility Util;
        private OleDbDataAdapter da, da1, da2, da3;
        /// <summary>
        /// dtnew is never filled, so the form opened by R_efresh has nothing to show.
        /// </summary>
        DataTable dtnew = new DataTable();


        Int32 ItemId, ID, trantype,tBill;
        String itemname = "";
        #endregion

        #region Constructor and Load
        public frmitemSaleDetails(DataTable dt , string Item)
        {
            InitializeComponent();
            Util = new ClsUtility();
            Util.Init();
            dt1 = new DataTable();
            // dt1 refers to the caller's table itself, not a copy.
            dt1 = dt;
            this.itemname = Item;
            
        }
        DataTable dt1;
        
         private void frmitemSaleDetails_Load(object sender, RoutedEventArgs e)
        {
             this.LebelItem.Text = this.itemname.ToString();
             // A null or empty table leaves the grid and both labels untouched.
             if (dt1 != null && dt1.Rows.Count> 0)
             {
                 dgvSaleRegister.DataSource = dt1;
                 // Columns 0, 3 and 6 are the bill ID, WaiterID and Trantype from the caller's
                 // query. Columns 0 and 6 stay readable by the double-click handler.
                 dgvSaleRegister.Columns[0].Visible = false;
                 dgvSaleRegister.Columns[3].Visible = false;
                 dgvSaleRegister.Columns[6].Visible = false;
                 lblBills.Text = dt1.Rows.Count.ToString();
                 // Non-numeric Qty counts as 0, and the total keeps up to two decimals.
                 lblTotalSale.Text = dt1.AsEnumerable().Sum(r =>
                 {
                     double v;
                     return double.TryParse(r["Qty"].ToString(), out v) ? v : 0;
                 }).ToString("0.##");
             }
        }
        #endregion

        #region Methods

        #region Refresh
         private void R_efresh()
         {
             this.Close();
             Dispose();
             frmitemSaleDetails ofrm = new frmitemSaleDetails(dtnew,"");
             ofrm.ShowDialog();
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
        #endregion

        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            if (dgvSaleRegister.SelectedCells.Count == 0)
                return;
            int nrow = dgvSaleRegister.SelectedCells[0].RowIndex;
            ID = Convert.ToInt32(dgvSaleRegister.Rows[nrow].Cells[0].Value.ToString());
            trantype = Convert.ToInt32(dgvSaleRegister.Rows[nrow].Cells[6].Value.ToString());
            // Trantype 2 opens frmDirectSale and 3 opens frmTableWiseSale; other values open
            // nothing.
            if (trantype == 2)
            {
                frmDirectSale ofrm = new frmDirectSale(ID, trantype);
                ofrm.ShowDialog();
            }
            else if (trantype == 3)
            {
                frmTableWiseSale ofrm = new frmTableWiseSale(ID, trantype);
                ofrm.ShowDialog();
            }
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {

        }




    }
}
