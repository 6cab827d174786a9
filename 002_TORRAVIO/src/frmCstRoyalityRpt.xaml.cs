/*
 * Shows each customer's name, mobile number and RedemPoint value from tblClient in a grid, filled
 * once when the window loads. Two text boxes filter the grid through the DataTable's DefaultView,
 * by name or by mobile number. Each box filters only while its own check box is ticked, and
 * ticking one check box unticks the other. Because both filters write the same RowFilter, a new
 * filter replaces the previous one instead of combining with it.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmCstRoyalityRpt.xaml
    /// </summary>
    public partial class frmCstRoyalityRpt : FormWindow
    {
        public frmCstRoyalityRpt()
        {
            // Util is created before InitializeComponent, so it is ready when the Load handler
            // calls fillGrid.
            Util = new ClsUtility();
            InitializeComponent();
        }

        private OleDbCommand Cmd;
        private OleDbDataAdapter da;
        private ClsUtility Util;

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        public void fillGrid()
        {
            try
            {
                DataTable dt = new DataTable();

                da = new OleDbDataAdapter("select MainName,ContactMobile,RedemPoint from tblClient", Util.CON);
                da.Fill(dt);
                // When tblClient has no rows, the grid gets no DataSource and the filter handlers
                // below do nothing.
                if (dt.Rows.Count > 0)
                {
                    dgvCstRoyalityPnt.DataSource = dt;
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        private void frmCstRoyalityRpt_Load(object sender, RoutedEventArgs e)
        {
            fillGrid();
        }

        private void txtFilterCustomer_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (dgvCstRoyalityPnt.Rows.Count > 0)
                {
                    if (chkByCustomername.IsChecked == true)
                    {
                        (dgvCstRoyalityPnt.DataSource as DataTable).DefaultView.RowFilter = string.Format("MainName  like '%{0}%'", txtFilterCustomer.Text.Replace("'", "''"));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void chkByCustomername_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Unticking does nothing here; only ticking clears the other box, so at most one
            // filter mode is active.
            if (chkByCustomername.IsChecked == true)
            {
                chkbyContactNo.IsChecked = false;
            }
        }

        private void chkbyContactNo_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkbyContactNo.IsChecked == true)
            {
                chkByCustomername.IsChecked = false;
            }
        }

        private void txtMobile_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (dgvCstRoyalityPnt.Rows.Count > 0)
                {
                    if (chkbyContactNo.IsChecked == true)
                    {
                        (dgvCstRoyalityPnt.DataSource as DataTable).DefaultView.RowFilter = string.Format("ContactMobile  like '%{0}%'", txtMobile.Text.Replace("'", "''"));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }    
    }
}
