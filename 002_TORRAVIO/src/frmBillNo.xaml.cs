/*
 * Shows and edits the two counters stored in tblBillNo. On load, and again after each successful
 * update, the rows are read in Type order: the first row fills lblKOTNo and the second fills
 * lblBillNo. Each update button parses its text box as a long and writes it to one row, Type 2 for
 * the bill number and Type 1 for the KOT number. The key handlers pass each key to
 * Util.NumericOnly and, on Enter, move focus to the matching update button.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmBillNo.xaml
    /// </summary>

    public partial class frmBillNo : FormWindow
    {
        /// <summary>
        /// Shared helper for every query, update and key filter in this window; it is created in
        /// the constructor before any handler can run.
        /// </summary>
        ClsUtility Util;
        public frmBillNo()
        {
            InitializeComponent();
            Util = new ClsUtility();
            // The handlers are attached through Compat rather than XAML; each one filters keys and
            // moves focus on Enter.
            Compat.KeyPress(txtBillNo, new KeyPressEventHandler(txtBillNo_KeyPress));
            Compat.KeyPress(txtKotNo, new KeyPressEventHandler(txtKotNo_KeyPress));
        }

        private void frmBillNo_Load(object sender, RoutedEventArgs e)
        {
            // Sorting by Type fixes the row positions: row 0 goes to the KOT label and row 1 to
            // the bill label. If fewer rows come back, the label with no row keeps its current
            // text.
            DataTable dt = Util.SelectParticular("tblBillNo", "BillNo", "1=1 order by Type");
            if (dt.Rows.Count > 0)
            {
                lblKOTNo.Text = dt.Rows[0][0].ToString();
            }
            if (dt.Rows.Count > 1)
            {
                lblBillNo.Text = dt.Rows[1][0].ToString();
            }
        }
    
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Empty text does nothing. Text such as "12a" fails TryParse, so no update is sent and
            // the box keeps its text. Only the parsed long, never the raw text, is placed in the
            // SQL.
            if (txtBillNo.Text != "")
            {
                // The list is refreshed only when MultipleTransactions returns exactly
                // "Successfull"; any other result leaves the box and the labels as they were.
                if (long.TryParse(txtBillNo.Text.Trim(), out long billNo) && Util.MultipleTransactions("Update tblBillNo set BillNo=" + billNo + " where Type=2") == "Successfull")
                {
                    txtBillNo.Text = "";
                    // Both rows are read again so the labels show the stored values rather than
                    // the typed ones.
                    DataTable dt = Util.SelectParticular("tblBillNo", "BillNo", "1=1 order by Type");
                    if (dt.Rows.Count > 0)
                    {
                        lblKOTNo.Text = dt.Rows[0][0].ToString();
                    }
                    if (dt.Rows.Count > 1)
                    {
                        lblBillNo.Text = dt.Rows[1][0].ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Clear throws away typed values by closing this window and opening a new one modally,
        /// which runs the load again.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
            frmBillNo Frm = new frmBillNo();
            Frm.ShowDialog();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        private void txtBillNo_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
            // Enter only moves focus to the update button; the user still has to press it.
            if (e.KeyChar == '\r')
            {
                this.btnUpdate.Focus();
            }
        }

        private void btnUpdateKot_Click(object sender, RoutedEventArgs e)
        {
            if (txtKotNo.Text != "")
            {
                // Same flow as the bill update, but it writes the Type 1 row, which is the one
                // shown in lblKOTNo.
                if (long.TryParse(txtKotNo.Text.Trim(), out long kotNo) && Util.MultipleTransactions("Update tblBillNo set BillNo=" + kotNo + " where Type=1") == "Successfull")
                {
                    txtKotNo.Text = "";
                    DataTable dt = Util.SelectParticular("tblBillNo", "BillNo", "1=1 order by Type");
                    if (dt.Rows.Count > 0)
                    {
                        lblKOTNo.Text = dt.Rows[0][0].ToString();
                    }
                    if (dt.Rows.Count > 1)
                    {
                        lblBillNo.Text = dt.Rows[1][0].ToString();
                    }
                }
            }
        }

        private void txtKotNo_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
            if (e.KeyChar == '\r')
            {
                this.btnUpdateKot.Focus();
            }
        }
    }
}
