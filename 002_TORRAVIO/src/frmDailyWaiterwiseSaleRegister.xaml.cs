/*
 * Shows one waiter's sales between two dates. On load the form fills both date boxes with the
 * current time and adds one tile button per row of tblWaiter, tagged with that waiter's ID.
 * Clicking a tile stores the ID in TblID and runs ShowReport, which queries bills of Trantype 2 or
 * 3 in the range and fills the grid, ending with a totals row. The grid's hidden ID and TranType
 * columns let a double-click open the matching bill form, and print reruns the same query to feed
 * the report viewer.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TORRAVIO;
using TORRAVIO.Data;
using Color = System.Drawing.Color;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmDailyWaiterwiseSaleRegister.xaml
    /// </summary>
    public partial class frmDailyWaiterwiseSaleRegister : TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// Shared helper whose SelectParticular runs every query on this form; Init is called once
        /// in the constructor, before any query.
        /// </summary>
        ClsUtility Util;
        OleDbDataAdapter da;
        OleDbDataAdapter da1;
        OleDbDataAdapter da2;
        OleDbDataAdapter da3;

        int ItemId;
        int ID;
        int trantype;
        /// <summary>
        /// Waiter ID from the last tile click; it stays 0 until a tile is clicked, so Show or Print
        /// before that filter on Waiterid=0.
        /// </summary>
        int TblID;
        /// <summary>
        /// Bill count from the last report or print run; it is set inside the row loop and left
        /// unchanged when no rows match.
        /// </summary>
        int tBill;
        public frmDailyWaiterwiseSaleRegister()
        {
            InitializeComponent();
            // Enter in the from-date box moves focus to the to-date box; the to-date handler does
            // nothing.
            Compat.KeyPress(txtDate, new KeyPressEventHandler(txtDate_KeyPress));
            Compat.KeyPress(txtDateTo, new KeyPressEventHandler(txtDateTo_KeyPress));
            Util = new ClsUtility();
            Util.Init();

        }

        private void frmDailyWaiterwiseSaleRegister_Load(object sender, RoutedEventArgs e)
        {

            this.txtDate.Focus();
            this.txtDate.Text = System.DateTime.Now.ToString();
            this.txtDateTo.Text = System.DateTime.Now.ToString();
            FetchTable();
        }

        /// <summary>
        /// Fetches the table.
        /// </summary>
        private void FetchTable()
        {
            // The condition 1=1 selects every waiter; column 0 is ID, which becomes the button Tag
            // that buttonT_Click reads back.
            DataTable dt = Util.SelectParticular("tblWaiter", "ID,WaiterName", "1=1");
            for (int i = 0; i < dt.Rows.Count; i++)
            {

                Button myButton = new Button();


                myButton.SetResourceReference(Control.StyleProperty, "TileButton");

                myButton.Content = dt.Rows[i]["WaiterName"].ToString();
                myButton.Tag = dt.Rows[i][0].ToString();
                myButton.Click += new RoutedEventHandler(buttonT_Click);
                pnlTable.Children.Add(myButton);

            }
        }

        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            var b = sender as System.Windows.Controls.Button;
            if (b != null)
            {
                // Tag holds the waiter ID as text, so it is parsed back to int.
                TblID = Convert.ToInt32(b.Tag.ToString());
            }
            Random r = new Random();

            // r.Next(2) picks index 0 or 1 of the KnownColor values, so the clicked tile gets one
            // of two colours at random.
            Color c = Color.FromKnownColor((KnownColor)Enum.GetValues(typeof(KnownColor)).GetValue(r.Next(2)));
            b.BackColor = c;
            lblTable.Text = "Waiter Name : " + b.Text;
            ShowReport();
        }
        /// <summary>
        /// Resets the form by closing this window and opening a fresh modal instance, which reloads
        /// the current dates and the waiter tiles; ShowDialog blocks until the new window closes.
        /// </summary>
        private void R_efresh()
        {
            this.Close();
            this.Dispose();

            frmDailyWaiterwiseSaleRegister obj = new frmDailyWaiterwiseSaleRegister();
            obj.ShowDialog();

        }
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        private void ShowReport()
        {
            // Each date is reduced to day, month and year in invariant culture to build the #...#
            // date literals in the filter, so any time of day typed in the box is dropped.
            string date1 = Convert.ToDateTime(this.txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string date2 = Convert.ToDateTime(this.txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double totalsale = 0.0;
            // Selects bills for the chosen waiter with BillDate in the inclusive range and
            // Trantype 2 or 3; the columns come back as ID, BillNo, BillDate, GrandTotal,
            // Trantype, and the indexes below rely on that order.
            DataTable dtb2 = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + date1 + "# and BillDate <= #" + date2 + "#) and Waiterid=" + TblID.ToString() + " and Trantype in(2,3)");
            if (dtb2.Rows.Count > 0)
            {
                DataTable dtb = new DataTable();
                dtb.Columns.Add("ID");
                dtb.Columns.Add("Bill No");
                dtb.Columns.Add("Bill Date");
                dtb.Columns.Add("Grand Total");
                dtb.Columns.Add("TranType");
                for (int i = 0; i < dtb2.Rows.Count; i++)
                {
                    // A blank row is added and then filled through Rows.Count - 1, which is the
                    // row just added.
                    dtb.Rows.Add();
                    dtb.Rows[dtb.Rows.Count - 1]["ID"] = dtb2.Rows[i][0].ToString();
                    dtb.Rows[dtb.Rows.Count - 1]["Bill No"] = dtb2.Rows[i][1].ToString();
                    // Keeps only the text before the first space, so a date followed by a time
                    // shows just its date part.
                    string[] ary = dtb2.Rows[i][2].ToString().Split(' ');
                    dtb.Rows[dtb.Rows.Count - 1]["Bill Date"] = ary[0].ToString();
                    dtb.Rows[dtb.Rows.Count - 1]["Grand Total"] = dtb2.Rows[i][3].ToString();
                    dtb.Rows[dtb.Rows.Count - 1]["TranType"] = dtb2.Rows[i][4].ToString();
                    // Each GrandTotal must parse as a number and adds to totalsale; tBill ends
                    // equal to the number of bills.
                    totalsale += Convert.ToDouble(dtb2.Rows[i][3].ToString());
                    tBill = i + 1;
                }
                // The totals row leaves ID empty, which dgvSaleRegister_DoubleClick checks so that
                // clicks on it are ignored; for example, three bills of 100, 250.5 and 49.5 give
                // "Total Bills: 3" and "Total Sale: 400.00".
                dtb.Rows.Add();
                dtb.Rows[dtb.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                dtb.Rows[dtb.Rows.Count - 1]["Grand Total"] = "Total Sale: " + totalsale.ToString("0.00");
                dgvSaleRegister.DataSource = dtb;
                this.lblBills.Text = tBill.ToString();
                this.lblTotalSale.Text = totalsale.ToString("0.00");
                // Index dtb.Rows.Count - 1 is the totals row, coloured red; columns 0 and 4 (ID
                // and TranType) are hidden but stay readable by the double-click handler.
                dgvSaleRegister.Rows[dtb.Rows.Count - 1].DefaultCellStyle.BackColor = Color.Red;
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                this.dgvSaleRegister.DataSource = null;
                MessageBox.Show("Record Not Found");
                // With no bills the grid is cleared, a message is shown and the form resets itself
                // through R_efresh.
                R_efresh();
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
            // Uses the row of the first selected cell; the hidden ID column is empty only on the
            // totals row.
            int b = dgvSaleRegister.SelectedCells[0].RowIndex;
            if (string.IsNullOrEmpty(Convert.ToString(dgvSaleRegister.Rows[b].Cells[0].Value)))
            {
                return;
            }
            ID = Convert.ToInt32(dgvSaleRegister.Rows[b].Cells[0].Value.ToString());
            trantype = Convert.ToInt32(dgvSaleRegister.Rows[b].Cells[4].Value.ToString());
            // Trantype 2 opens the bill in frmDirectSale and 3 opens it in frmTableWiseSale, both
            // modally with the bill ID; any other value does nothing.
            if (trantype == 2)
            {
                frmDirectSale obj = new frmDirectSale(ID, trantype);
                obj.ShowDialog();
            }
            else if (trantype == 3)
            {
                //TableWiseSale
                frmTableWiseSale obj = new frmTableWiseSale(ID, trantype);
                obj.ShowDialog();
            }
        }

        /// <summary>
        /// Repeats ShowReport's query and table building with a numeric month pattern, adds no
        /// totals row and leaves the grid as it is, then passes the table to frmReportviewer.
        /// </summary>
        private void print()
        {
            string date1 = Convert.ToDateTime(this.txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string date2 = Convert.ToDateTime(this.txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double totalsale = 0.0;
            DataTable dtb2 = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + date1 + "# and BillDate <= #" + date2 + "#) and Waiterid=" + TblID.ToString() + " and Trantype in(2,3)");
            if (dtb2.Rows.Count > 0)
            {
                DataTable dtb = new DataTable();
                dtb.Columns.Add("ID");
                dtb.Columns.Add("Bill No");
                dtb.Columns.Add("Bill Date");
                dtb.Columns.Add("Grand Total");
                dtb.Columns.Add("TranType");
                for (int i = 0; i < dtb2.Rows.Count; i++)
                {
                    dtb.Rows.Add();
                    dtb.Rows[dtb.Rows.Count - 1]["ID"] = dtb2.Rows[i][0].ToString();
                    dtb.Rows[dtb.Rows.Count - 1]["Bill No"] = dtb2.Rows[i][1].ToString();
                    string[] ary = dtb2.Rows[i][2].ToString().Split(' ');
                    dtb.Rows[dtb.Rows.Count - 1]["Bill Date"] = ary[0].ToString();
                    dtb.Rows[dtb.Rows.Count - 1]["Grand Total"] = dtb2.Rows[i][3].ToString();
                    dtb.Rows[dtb.Rows.Count - 1]["TranType"] = dtb2.Rows[i][4].ToString();
                    totalsale += Convert.ToDouble(dtb2.Rows[i][3].ToString());
                    tBill = i + 1;
                }
                // Loads the waiter row for its name; Rows[0] expects a waiter with this ID to
                // exist.
                DataTable dtb3 = Util.SelectParticular("tblWaiter","*","ID="+TblID.ToString());
                // Packs the from-date text, the unrounded total, the bill count and the waiter
                // name into one comma-separated string for the viewer; when no bills match, no
                // viewer opens.
                string Filterby = txtDate.Text + "," + totalsale.ToString() + "," + tBill.ToString() + "," + dtb3.Rows[0]["WaiterName"].ToString();
                frmReportviewer obj3 = new frmReportviewer(dtb, Filterby, "Daily Waiter Sale Register");
                obj3.ShowDialog();
            }
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            print();
        }

    }
}
