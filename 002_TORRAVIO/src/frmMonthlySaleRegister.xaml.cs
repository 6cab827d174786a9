/*
 * Shows a month's sale or void-sale bills in a grid and hands them to a report viewer or an Excel
 * export. The title passed in picks the void flag used by every query, and the load handler builds
 * the year tiles and fills the date boxes with the current month's first and last day. Year tiles
 * set the shared yeartxt and month buttons set Month, then rebuild both date boxes, so a new year
 * takes effect only after a month is clicked. ShowReport, print and print1 all read their date
 * range back from txtDate and txtDateTo, query the transaction master joined to its detail rows,
 * and differ in the columns and totals they build.
 */
using TORRAVIO.Controls;
using TORRAVIO.Data;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO
{
    public partial class frmMonthlySaleRegister : FormWindow
    {
        /// <summary>
        /// Created and initialised in each constructor before any handler runs, so every query and
        /// helper below can rely on it.
        /// </summary>
        ClsUtility Util;
        private OleDbDataAdapter da;
        private OleDbDataAdapter da1;
        private OleDbDataAdapter da2;
        private OleDbDataAdapter da3;
        /// <summary>
        /// Month is shared between the month buttons, GetdatefromMonth and the month name in print;
        /// isVoid is set once on load and filters every query.
        /// </summary>
        int ItemId, ID, trantype, tBill, Month, isVoid;
        DateTime DateTimename;
        /// <summary>
        /// Starts as the current year and is replaced only by a year tile click; GetdatefromMonth
        /// builds its dates from it.
        /// </summary>
        string yeartxt = DateTime.Now.Year.ToString();
        /// <summary>
        /// Stays empty with the parameterless constructor, so neither title check on load matches
        /// and isVoid keeps its default of 0.
        /// </summary>
        string title = "";

        public frmMonthlySaleRegister()
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, new KeyPressEventHandler(this.txtDate_KeyPress));
            Util = new ClsUtility();
            Util.Init();
        }
        /// <summary>
        /// The title picks the register mode on load and is passed on when R_efresh reopens the
        /// form.
        /// </summary>
        public frmMonthlySaleRegister(string title)
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, new KeyPressEventHandler(this.txtDate_KeyPress));
            Util = new ClsUtility();
            Util.Init();
            this.title = title;
        }
        /// <summary>
        /// Adds one tile per row of tblyears, with the year text both shown and kept in Tag for
        /// buttonT_Click to read back.
        /// </summary>
        void Fetchyear()
        {
            DataTable dt;
            dt = Util.SelectParticular("tblyears ", "Distinct ID,years", "1=1");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button btn = new Button();
                btn.SetResourceReference(StyleProperty, "TileButton");
                btn.MinWidth = 64; btn.MinHeight = 44;
                btn.Text = dt.Rows[i]["years"].ToString();
                btn.Tag = dt.Rows[i]["years"].ToString();
                btn.Click += new RoutedEventHandler(buttonT_Click);
                panel3.Children.Add(btn);
                // Runs after each added tile, so every tile present, the new one included, ends up
                // with a transparent background.
                foreach (Button button in panel3.Children)
                {
                    button.BackColor = System.Drawing.Color.Transparent;
                }
            }
        }
        /// <summary>
        /// Clears every tile's highlight, then marks the clicked tile red so only one year shows as
        /// chosen.
        /// </summary>
        void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            foreach (Button button1 in panel3.Children)
            {
                button1.BackColor = System.Drawing.Color.Transparent;
            }
            if (b != null)
            {
                b.BackColor = System.Drawing.Color.Red;
                // Only the year string changes here; the date boxes keep their old range until a
                // month button calls GetdatefromMonth.
                yeartxt = b.Tag.ToString();
            }
        }
        void frmMonthlySaleRegister_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any other title leaves isVoid at 0, the same as the sale register.
                if (title == "MONTHLY SALE REGISTER")
                {
                    isVoid = 0;
                }
                else if (title == "MONTHLY VOID SALE REGISTER")
                {
                    isVoid = 1;
                }
                Fetchyear();
                lblHeader.Text = title;
                // The starting range is the current month of the current year, built from txtYear
                // rather than yeartxt.
                Month = Convert.ToInt32(DateTime.Now.Month.ToString());
                txtYear.Text = DateTime.Now.Year.ToString();
                DateTimename = new DateTime(Convert.ToInt32(txtYear.Text.Trim()), Month, 1);
                txtDate.Text = DateTimename.ToString();
                // One month forward and one day back gives the month's last day, for example 31
                // for January and 30 for April.
                txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// Each case makes the first day of the month in yeartxt and the day before the next
        /// month's first; for Month 2 that is the 1st to the 28th, or to the 29th in a leap year. A
        /// Month outside 1 to 12 matches no case and leaves both boxes unchanged.
        /// </summary>
        void GetdatefromMonth()
        {
            switch (Month)
            {
                case 1:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 1, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 2:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 2, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 3:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 3, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 4:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 4, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 5:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 5, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 6:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 6, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 7:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 7, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 8:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 8, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 9:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 9, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 10:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 10, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 11:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 11, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                case 12:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 12, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
            }
        }
        /// <summary>
        /// Closes and disposes this window, then opens a fresh one with the same title as a modal
        /// dialog, which resets year, month and grid to their starting state.
        /// </summary>
        void R_efresh()
        {
            this.Close(); this.Dispose();
            // Both branches do the same thing; any other title only closes the window.
            if (title == "MONTHLY SALE REGISTER")
            {
                frmMonthlySaleRegister sr = new frmMonthlySaleRegister(title);
                sr.ShowDialog();
            }
            else if (title == "MONTHLY VOID SALE REGISTER")
            {
                frmMonthlySaleRegister sr = new frmMonthlySaleRegister(title);
                sr.ShowDialog();
            }
        }
        void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }
        void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close(); this.Dispose();
        }
        /// <summary>
        /// Builds a per-bill grid with string columns and appends one summary row holding the bill
        /// count and sales total.
        /// </summary>
        void ShowReport()
        {
            // The box text was written by DateTime.ToString under the current culture, so it
            // parses back the same way before being rewritten in invariant month/day/year order
            // for the query.
            string fromdate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string todate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double grandamount = 0;
            DataTable dt;
            // The date literals use MM/dd/yyyy inside # delimiters, and only bills of trantype 2
            // or 3 whose isvoid matches isVoid are read here.
            dt = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo,BillDate,sum(d.rate),sum(d.discountamount),sum(d.taxamount),GrandTotal,Trantype", "(BillDate >= #" + fromdate + "# and BillDate <= #" + todate + "#) and Trantype in(2,3) and isvoid=" + isVoid.ToString() + " and t.id=d.tranid group by  t.ID,BillNo,BillDate,GrandTotal,Trantype");
            // No matching bills clears the grid, shows a message and then reopens the form through
            // R_efresh.
            if (dt.Rows.Count > 0)
            {
                DataTable dt1 = new DataTable();
                dt1.Columns.Add("ID");
                dt1.Columns.Add("Bill No");
                dt1.Columns.Add("Bill Date");
                dt1.Columns.Add("rate");
                dt1.Columns.Add("discountamount");
                dt1.Columns.Add("taxamount");
                dt1.Columns.Add("Grand Total");
                dt1.Columns.Add("TranType");
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dt1.Rows.Add();
                    dt1.Rows[dt1.Rows.Count - 1]["ID"] = dt.Rows[i][0].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["Bill No"] = dt.Rows[i][1].ToString();
                    // Keeps only the part before the first space of the stored date text, which
                    // drops the time part.
                    string[] d = dt.Rows[i][2].ToString().Split(' ');
                    dt1.Rows[dt1.Rows.Count - 1]["Bill Date"] = d[0];
                    dt1.Rows[dt1.Rows.Count - 1]["rate"] = dt.Rows[i][3].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["discountamount"] = dt.Rows[i][4].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["taxamount"] = dt.Rows[i][5].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["Grand Total"] = dt.Rows[i]["GrandTotal"].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["TranType"] = dt.Rows[i]["Trantype"].ToString();
                    // The total is summed from the raw GrandTotal values; for bills of 100, 250.5
                    // and 49.5 the summary row reads "Total Sale: 400.00".
                    grandamount = grandamount + Convert.ToDouble(dt.Rows[i]["GrandTotal"].ToString());
                }
                // The summary row is added with no values, so its ID and other unset cells stay
                // empty.
                dt1.Rows.Add();
                tBill = dt.Rows.Count;
                dt1.Rows[dt1.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                dt1.Rows[dt1.Rows.Count - 1]["Grand Total"] = "Total Sale: " + grandamount.ToString("0.00");

                dgvSaleRegister.DataSource = dt1;
                // The last table row is the summary row, so its grid row is coloured red.
                dgvSaleRegister.Rows[dt1.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                dgvSaleRegister.Columns[0].Visible = false;
                // Hides the ID column and the discountamount column.
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                dgvSaleRegister.DataSource = null;
                MessageBox.Show("Record Not Found"); R_efresh();
            }
        }
        /// <summary>
        /// Sends the month's bills to the report viewer with tax, discount and GST columns and a
        /// Grand Total computed per bill in the query.
        /// </summary>
        void print()
        {
            try
            {
                string fromdate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string todate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                double grandamount = 0;
                DataTable dt1;
                // KotTax.RegisterOtherPlus is spliced into the Grand Total expression and
                // KotTax.RegisterOtherSql into the select list, so their text decides which extra
                // columns and amounts appear.
                dt1 = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],t.SubTotal as [Tax Amount],t.DisAmt as [Discount Amount],sum(d.CGSTAmt+d.SGSTAmt+d.IGSTAmt) as [GST Amount],Round((t.SubTotal+sum(d.CGSTAmt+d.SGSTAmt+d.IGSTAmt)" + KotTax.RegisterOtherPlus + "-t.disamt),2) as [Grand Total],Trantype,t.PaymentMode" + KotTax.RegisterOtherSql + "", "(BillDate >= #" + fromdate + "# and BillDate <= #" + todate + "#) and Trantype in(2,3) and t.id=d.tranid and isvoid=" + isVoid.ToString() + " group by  t.ID,BillNo,BillDate,GrandTotal,Trantype,disamt,subtotal,PaymentMode");
                if (dt1.Rows.Count > 0)
                {
                    // The month name comes from Month under the current culture, not from the date
                    // boxes.
                    string mname = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Month);
                    grandamount = Convert.ToDouble(dt1.Compute("Sum([Grand Total])", string.Empty));
                    tBill = dt1.Rows.Count;
                    // The viewer gets one comma-separated string in this order: from date, to
                    // date, sales total, bill count and "monthname-year".
                    string parameter = txtDate.Text + "," + txtDateTo.Text + "," + grandamount + "," + tBill.ToString()+ "," + mname + "-" + txtYear.Text.Trim();
                    frmReportviewer r1 = new frmReportviewer(dt1, parameter, "Monthly Sale Register");
                    r1.ShowDialog();
                }
                else
                {
                    MessageBox.Show("No Record Found");
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Shows the month's bills in the grid with subtotal, service charge, discount, point
        /// amount, GST and VAT columns plus a totals row.
        /// </summary>
        void print1()
        {
            try
            {
                // Uses an abbreviated month name in the date literals, unlike the numeric month
                // used by ShowReport and print.
                string fromdate = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string todate = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                DataTable dt;
                // The GST Amount adds five percent of the service charge to the summed CGST and
                // SGST, for example serv 200 adds 10.
                dt = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],SUM(AMOUNT) as SUBTOTAL,serv as serviceschgs,SUM(D.DisCOUNTAMOUNT) as [Discount Amount],pointamt as [POINT AMOUNT],sum(d.CGSTAmt+d.SGSTAmt)+((serv*5)/100) as [GST Amount],SUM(d.IGSTAmt) AS VATAMOUNT,(t.GRANDTOTAL) as [Grand Total],Trantype" + KotTax.RegisterOtherSql + "", "(BillDate >= #" + fromdate + "# and BillDate <= #" + todate + "#) and Trantype in(2,3) and t.id=d.tranid and isvoid=" + isVoid.ToString() + " group by  t.ID,BillNo,BillDate,GrandTotal,PaymentMode,TRANTYPE,pointamt,serv");
                if (dt.Rows.Count > 0)
                {
                    // The totals row fills the first ten columns by position, each sum rounded to
                    // two places, so it must follow the select list's column order; TranType and
                    // any extra columns stay empty.
                    dt.Rows.Add(null, "Total-->", null, Math.Round(Convert.ToDouble(dt.Compute("Sum(SUBTOTAL)", string.Empty)), 2), Math.Round(Convert.ToDouble(dt.Compute("Sum(serviceschgs)", string.Empty)), 2), Math.Round(Convert.ToDouble(dt.Compute("Sum([Discount Amount])", string.Empty)), 2), Math.Round(Convert.ToDouble(dt.Compute("Sum([POINT AMOUNT])", string.Empty)), 2), Math.Round(Convert.ToDouble(dt.Compute("Sum([GST Amount])", string.Empty)), 2), Math.Round(Convert.ToDouble(dt.Compute("Sum([VATAMOUNT])", string.Empty)), 2), Math.Round(Convert.ToDouble(dt.Compute("Sum([Grand Total])", string.Empty)), 2));
                    // Runs after the totals row exists, so KotTax.RegisterOtherTotal sees it as
                    // the table's last row.
                    KotTax.RegisterOtherTotal(dt);
                    dgvSaleRegister.DataSource = dt;
                    dgvSaleRegister.Columns[0].Visible = false;
                    dgvSaleRegister.Columns["Bill No"].Width = 70;
                    dgvSaleRegister.Columns["TranType"].Visible = false;
                    // Colours the last grid row, which is meant to be the totals row.
                    dgvSaleRegister.Rows[dgvSaleRegister.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.LawnGreen;
                }
                else
                {
                    dgvSaleRegister.DataSource = null;
                }
            }
            catch (Exception e) { }
        }
        void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }

        void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                txtDateTo.Focus();
            }
        }

        /// <summary>
        /// Opens the double-clicked bill in the screen for its transaction type: 2 opens
        /// frmDirectSale and 3 opens frmTableWiseSale.
        /// </summary>
        void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // Only the first selected cell's row is used, even when several cells are
                // selected.
                int i = dgvSaleRegister.SelectedCells[0].RowIndex;
                // Column 0 holds the bill ID; on a summary row it is empty, the conversion throws
                // and the catch below leaves nothing opened.
                ID = Convert.ToInt32(dgvSaleRegister.Rows[i].Cells[0].Value.ToString());
                trantype = Convert.ToInt32(dgvSaleRegister.Rows[i].Cells["TranType"].Value.ToString());
                // Any transaction type other than 2 or 3 opens nothing.
                if (trantype == 2)
                {
                    frmDirectSale DS = new frmDirectSale(ID, trantype);
                    DS.ShowDialog();
                }
                else if (trantype == 3)
                {
                    frmTableWiseSale TS = new frmTableWiseSale(ID, trantype);
                    TS.ShowDialog();
                }
            }
            catch (Exception ex)
            {

            }
        }

        void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            print();
        }
        /// <summary>
        /// Each month button only sets Month and rebuilds the date range; the grid is not reloaded
        /// until Show or View is pressed.
        /// </summary>
        void btnJan_Click(object sender, RoutedEventArgs e)
        {
            Month = 1;
            GetdatefromMonth();
        }
        void btnfeb_Click(object sender, RoutedEventArgs e)
        {
            Month = 2;
            GetdatefromMonth();
        }
        void btnmar_Click(object sender, RoutedEventArgs e)
        {
            Month = 3;
            GetdatefromMonth();
        }
        void btnapr_Click(object sender, RoutedEventArgs e)
        {
            Month = 4;
            GetdatefromMonth();
        }
        void btnmay_Click(object sender, RoutedEventArgs e)
        {
            Month = 5;
            GetdatefromMonth();
        }
        void btnjun_Click(object sender, RoutedEventArgs e)
        {
            Month = 6;
            GetdatefromMonth();
        }
        void btnjul_Click(object sender, RoutedEventArgs e)
        {
            Month = 7;
            GetdatefromMonth();
        }
        void btnaug_Click(object sender, RoutedEventArgs e)
        {
            Month = 8;
            GetdatefromMonth();
        }
        void btnsep_Click(object sender, RoutedEventArgs e)
        {
            Month = 9;
            GetdatefromMonth();
        }
        void btnoct_Click(object sender, RoutedEventArgs e)
        {
            Month = 10;
            GetdatefromMonth();
        }
        void btnnov_Click(object sender, RoutedEventArgs e)
        {
            Month = 11;
            GetdatefromMonth();
        }
        void btndec_Click(object sender, RoutedEventArgs e)
        {
            Month = 12;
            GetdatefromMonth();
        }

        /// <summary>
        /// Character filtering is left entirely to Util.NumericOnly.
        /// </summary>
        void txtYear_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
        }

        private void btnview_Click(object sender, RoutedEventArgs e)
        {
              print1();
        }

        /// <summary>
        /// Exports whatever the grid currently shows, summary or totals row included, and does
        /// nothing when the grid has no rows.
        /// </summary>
        private void btnExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util.CheckExcelExist();
                // Writes to Report\Report.xls under the start-up folder, with a heading that
                // begins with the current from-date text.
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() + "Monthly Sale Register ");
            }
        }
    }
}
