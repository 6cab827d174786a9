/*
 * Shows a register of credit-side bills (transaction types 2 and 3) for one calendar month, picked
 * with a month button and a year tile. The load handler and the month buttons set Month and write
 * the first and last day of that month into txtDate and txtDateTo. ShowReport, print and print1
 * read those two boxes back and turn them into #-delimited date literals for a range filter passed
 * to Util.SelectParticular. ShowReport and print1 fill dgvSaleRegister with a table whose last row
 * holds totals, and print hands its query result to a report viewer. A double click on a grid row
 * opens that bill in a sale form chosen by its transaction type.
 */
using TORRAVIO.Controls;
using TORRAVIO.Data;
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO
{
    public partial class CREDITfrmMonthlySaleRegister : FormWindow
    {
        /// <summary>
        /// Year used to build the month range; it starts as the current year and is replaced by the
        /// Tag of a clicked year tile.
        /// </summary>
        string yeartxt = DateTime.Now.Year.ToString();
        private ClsUtility Util;
        private OleDbDataAdapter da, da1, da2, da3;
        /// <summary>
        /// ID and trantype are set from the grid row on double click; tBill holds the bill count of
        /// the last ShowReport or print query.
        /// </summary>
        int ItemId, ID, trantype, tBill;
        /// <summary>
        /// Month is 1 to 12 and drives both GetdatefromMonth and the month name in print; isVoid is
        /// concatenated into print's filter as isvoid=&lt;value&gt;, and as an int field it is 0
        /// unless assigned.
        /// </summary>
        int Month, isVoid;
        DateTime DateTimename;
        /// <summary>
        /// Only two exact title strings make R_efresh open a new instance; any other title,
        /// including the empty default, just closes the form.
        /// </summary>
        string title = "";

        public CREDITfrmMonthlySaleRegister()
        {
            InitializeComponent();
            // Enter in txtDate moves focus to txtDateTo through txtDate_KeyPress.
            Compat.KeyPress(txtDate, txtDate_KeyPress);
            Util = new ClsUtility();
            // Util is created and initialised here, before any handler that queries through it can
            // run.
            Util.Init();
        }
        public CREDITfrmMonthlySaleRegister(string title)
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, txtDate_KeyPress);
            Util = new ClsUtility();
            Util.Init();
            this.title = title;
        }
        /// <summary>
        /// Adds one tile to panel2 per row of tblyears, with the year text as both caption and Tag
        /// so buttonT_Click can read it back.
        /// </summary>
        private void Fetchyear()
        {
            // Distinct covers ID and years together, so two IDs carrying the same year give two
            // tiles with the same caption.
            DataTable dt = Util.SelectParticular("tblyears ", "Distinct ID,years", "1=1");

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button button = new Button();
                button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "TileButton");
                button.MinWidth = 64;
                button.MinHeight = 44;
                button.Text = dt.Rows[i]["years"].ToString();
                button.Tag = (dt.Rows[i]["years"].ToString());
                button.Click += new RoutedEventHandler(buttonT_Click);
                panel2.Children.Add(button);
                // Every tile is reset to transparent after each add, so none is highlighted when
                // the loop ends; an empty tblyears leaves panel2 without tiles.
                foreach (Button childControl in panel2.Children)
                {
                    childControl.BackColor = System.Drawing.Color.Transparent;
                }
            }

        }
        /// <summary>
        /// Highlights the clicked tile and makes its Tag the year for the next month selection;
        /// txtDate and txtDateTo are not recomputed here, so the new year only takes effect when a
        /// month button is pressed.
        /// </summary>
        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // Clearing every tile first keeps at most one tile red.
            foreach (Button childControl in panel2.Children)
            {
                childControl.BackColor = System.Drawing.Color.Transparent;
            }

            if (button != null)
            {
                button.BackColor = Color.Red;
                yeartxt = button.Tag.ToString();
            }
        }
        private void CREDITfrmMonthlySaleRegister_Load(object sender, System.Windows.RoutedEventArgs e)
        {
            // Any exception here, including one from Fetchyear's query, is swallowed and the form
            // stays open with whatever had been set before it.
            try
            {
                Fetchyear();

                lblHeader.Text = "MONTHLY SALE REGISTER - " + "CREDIT";
                this.Month = Convert.ToInt32(DateTime.Now.Month.ToString());
                txtYear.Text = DateTime.Now.Year.ToString();
                // Day 1 of the current month; AddMonths(1).AddDays(-1) below gives its last day,
                // e.g. for month 4 the first of May minus one day is the 30th of April.
                DateTimename = new DateTime(Convert.ToInt32(txtYear.Text.Trim()), this.Month, 1);
                // DateTime.ToString() uses the current culture and includes a midnight time; the
                // report methods parse it back with Convert.ToDateTime under the same culture.
                txtDate.Text = DateTimename.ToString();
                txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the first and last day of Month, in year yeartxt, into txtDate and txtDateTo; the
        /// cases differ only in the month number, and a Month outside 1 to 12 leaves DateTimename
        /// and both boxes unchanged.
        /// </summary>
        private void GetdatefromMonth()
        {
            switch (this.Month)
            {
                case 1:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 1, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
                // The last day comes from AddMonths: the first of March minus one day gives the
                // 28th, or the 29th in a leap year.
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
                // AddMonths(1) rolls into January of the next year, so AddDays(-1) lands on the
                // 31st of December.
                case 12:
                    DateTimename = new DateTime(Convert.ToInt32(yeartxt), 12, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
                    break;
            }
        }
        /// <summary>
        /// Replaces the form with a fresh modal instance carrying the same title; the new instance
        /// reloads the year tiles and the current month, so earlier selections are lost.
        /// </summary>
        private void R_efresh()
        {
            // This window is closed before the new one is shown, and ShowDialog then blocks until
            // the new form closes.
            this.Close();
            this.Dispose();
            if (title == "MONTHLY SALE REGISTER CREDIT")
            {
                CREDITfrmMonthlySaleRegister objReg = new CREDITfrmMonthlySaleRegister(title);
                objReg.ShowDialog();
            }
            else if (title == "MONTHLY VOID SALE REGISTER  CREDIT")
            {
                CREDITfrmMonthlySaleRegister objReg = new CREDITfrmMonthlySaleRegister(title);
                objReg.ShowDialog();
            }
        }
        private void btnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            R_efresh();
        }
        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }
        /// <summary>
        /// Builds the on-screen register for the txtDate to txtDateTo range: one row per non-void
        /// bill of type 2 or 3 with summed rate, discount and tax, then a red final row with the
        /// bill count and the sum of GrandTotal.
        /// </summary>
        private void ShowReport()
        {
            // MM/dd/yyyy with the invariant culture keeps the #...# literals month-first whatever
            // the machine's culture; Convert.ToDateTime throws if the box text does not parse.
            string firstdate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string lastdate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double total = 0;

            // Joining master to detail on t.id=d.tranid and grouping by the master columns turns
            // many detail lines into one row per bill; both date bounds are inclusive.
            DataTable dt = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo,BillDate,sum(d.rate),sum(d.discountamount),sum(d.taxamount),GrandTotal,Trantype", "(BillDate >= #" + firstdate + "# and BillDate <= #" + lastdate + "#) and Trantype in(2,3) and isvoid=0 and t.id=d.tranid group by  t.ID,BillNo,BillDate,GrandTotal,Trantype");
            if (dt.Rows.Count > 0)
            {
                // A table of untyped text columns lets the final row hold labels such as Total
                // Bills in columns that carry numbers for the other rows.
                DataTable dtt = new DataTable();
                dtt.Columns.Add("ID");
                dtt.Columns.Add("Bill No");
                dtt.Columns.Add("Bill Date");
                dtt.Columns.Add("rate");
                dtt.Columns.Add("discountamount");
                dtt.Columns.Add("taxamount");
                dtt.Columns.Add("Grand Total");
                dtt.Columns.Add("TranType");

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dtt.Rows.Add();
                    dtt.Rows[dtt.Rows.Count - 1]["ID"] = dt.Rows[i][0].ToString();
                    dtt.Rows[dtt.Rows.Count - 1]["Bill No"] = dt.Rows[i][1].ToString();
                    // Keeps only the text before the first space, dropping the time that ToString
                    // adds.
                    dtt.Rows[dtt.Rows.Count - 1]["Bill Date"] = dt.Rows[i][2].ToString().Split(' ')[0];
                    dtt.Rows[dtt.Rows.Count - 1]["rate"] = dt.Rows[i][3].ToString();
                    dtt.Rows[dtt.Rows.Count - 1]["discountamount"] = dt.Rows[i][4].ToString();
                    dtt.Rows[dtt.Rows.Count - 1]["taxamount"] = dt.Rows[i][5].ToString();
                    dtt.Rows[dtt.Rows.Count - 1]["Grand Total"] = dt.Rows[i]["GrandTotal"].ToString();
                    dtt.Rows[dtt.Rows.Count - 1]["TranType"] = dt.Rows[i]["Trantype"].ToString();

                    // The running total uses GrandTotal from the master row, not the summed detail
                    // columns.
                    total += Convert.ToDouble(dt.Rows[i]["GrandTotal"].ToString());
                }
                // Blank row appended to carry the totals.
                dtt.Rows.Add();
                // tBill is the number of bills returned by the query.
                tBill = dt.Rows.Count;
                dtt.Rows[dtt.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                dtt.Rows[dtt.Rows.Count - 1]["Grand Total"] = "Total Sale: " + total.ToString("0.00");
                dgvSaleRegister.DataSource = dtt;
                // The total row is the last bound row, so index dtt.Rows.Count - 1 reaches it.
                dgvSaleRegister.Rows[dtt.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                // Hides ID and discountamount (index 4); ID stays in cell 0, where the
                // double-click handler reads it.
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                // With no bills the grid is cleared, a message is shown and the form is reopened
                // through R_efresh.
                dgvSaleRegister.DataSource = null;
                MessageBox.Show("Record Not Found");
                R_efresh();
            }
        }
        /// <summary>
        /// Sends the register for the selected range to frmReportviewer along with a comma-joined
        /// string of from date, to date, total, bill count and month-year.
        /// </summary>
        private void print()
        {
            // Failures, such as unparseable dates or a failed query, are swallowed and nothing is
            // shown.
            try
            {
                string firstdate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string lastdate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                double total = 0;

                // Grand Total is recomputed here as subtotal plus summed CGST, SGST and IGST, plus
                // whatever KotTax.RegisterOtherPlus adds, minus the discount, rounded to 2 places;
                // e.g. subtotal 100, GST 18 and discount 10 give 108 if that extra term adds
                // nothing. KotTax.RegisterOtherSql appends further select columns.
                DataTable dt = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],t.SubTotal as [Tax Amount],t.DisAmt as [Discount Amount],sum(d.CGSTAmt+d.SGSTAmt+d.IGSTAmt) as [GST Amount],Round((t.SubTotal+sum(d.CGSTAmt+d.SGSTAmt+d.IGSTAmt)" + KotTax.RegisterOtherPlus + "-t.disamt),2) as [Grand Total],Trantype,t.PaymentMode" + KotTax.RegisterOtherSql, "(BillDate >= #" + firstdate + "# and BillDate <= #" + lastdate + "#) and Trantype in(2,3) and t.id=d.tranid and isvoid=" + isVoid + " group by  t.ID,BillNo,BillDate,GrandTotal,Trantype,disamt,subtotal,PaymentMode");
                if (dt.Rows.Count > 0)
                {
                    // GetMonthName uses the current culture, so the month name follows the
                    // machine's language.
                    string mnth = DateTimeFormatInfo.CurrentInfo.GetMonthName(this.Month);
                    // total is the sum of Grand Total and tBill is the number of bills returned.
                    total = Convert.ToDouble(dt.Compute("Sum([Grand Total])", string.Empty));
                    tBill = dt.Rows.Count;
                    // The month name comes from this.Month, while the year comes from txtYear,
                    // which a year tile click does not change.
                    string profile = txtDate.Text + "," + txtDateTo.Text + "," + total.ToString() + "," + tBill.ToString() + "," + mnth + "-" + txtYear.Text.Trim();
                    frmReportviewer reportview = new frmReportviewer(dt, profile, "Monthly Sale Register");
                    reportview.ShowDialog();
                }
                else
                {
                    MessageBox.Show("No Record Found");
                }

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Fills the grid with a more detailed register, giving subtotal, service charge, discount,
        /// points, GST and IGST per bill, followed by a row of rounded column sums. Unlike
        /// ShowReport it does not filter on isvoid, and it leaves out bills whose PaymentMode is
        /// '0'.
        /// </summary>
        private void print1()
        {
            try
            {
                // MMM with the invariant culture gives an English month abbreviation such as Jan,
                // so day and month cannot be swapped in the literal.
                string firstdate = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string lastdate = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                // The GST column adds 5 percent of serv to the summed CGST and SGST, e.g. serv 200
                // adds 10; IGST is reported on its own as Vatamount.
                DataTable dt = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],SUM(AMOUNT) as SUBTOTAL,serv as serviceschgs,SUM(D.DisCOUNTAMOUNT) as [Discount Amount],pointamt as [POINT AMOUNT],sum(d.CGSTAmt+d.SGSTAmt)+((serv*5)/100) as [GST Amount],sum(d.IGSTAmt)as Vatamount,(t.GRANDTOTAL) as [Grand Total],Trantype" + KotTax.RegisterOtherSql, "(BillDate >= #" + firstdate + "# and BillDate <= #" + lastdate + "#) and Trantype in(2,3) AND PaymentMode<> '0'  and t.id=d.tranid  group by  t.ID,BillNo,BillDate,GrandTotal,PaymentMode,TRANTYPE,pointamt,serv");
                if (dt.Rows.Count > 0)
                {
                    // Values are positional: null ID, the label in Bill No, null Bill Date, then
                    // the seven sums in select order. The sums are computed before this row is
                    // added, so they cover only bill rows; Trantype and any KotTax columns are
                    // left empty.
                    dt.Rows.Add(null, "Total-->", null,
                                 Math.Round(Convert.ToDouble(dt.Compute("Sum(SUBTOTAL)", string.Empty)), 2),
                                 Math.Round(Convert.ToDouble(dt.Compute("Sum(serviceschgs)", string.Empty)), 2),
                                 Math.Round(Convert.ToDouble(dt.Compute("Sum([Discount Amount])", string.Empty)), 2),
                                 Math.Round(Convert.ToDouble(dt.Compute("Sum([POINT AMOUNT])", string.Empty)), 2),
                                 Math.Round(Convert.ToDouble(dt.Compute("Sum([GST Amount])", string.Empty)), 2),
                                 Math.Round(Convert.ToDouble(dt.Compute("Sum([Vatamount])", string.Empty)), 2),
                                 Math.Round(Convert.ToDouble(dt.Compute("Sum([Grand Total])", string.Empty)), 2)
                                );

                    // KotTax.RegisterOtherTotal receives the same table after the total row
                    // exists.
                    KotTax.RegisterOtherTotal(dt);

                    dgvSaleRegister.DataSource = dt;


                    dgvSaleRegister.Columns[0].Visible = false;
                    dgvSaleRegister.Columns["Bill No"].Width = 70;

                    dgvSaleRegister.Columns["TranType"].Visible = false;



                    // Colours the last grid row, which is the total row added above.
                    dgvSaleRegister.Rows[dgvSaleRegister.Rows.Count - 1].DefaultCellStyle.BackColor = Color.LawnGreen;
                }
                else
                {
                    // With no rows the grid is emptied without a message, unlike ShowReport.
                    dgvSaleRegister.DataSource = null;

                }

            }
            catch (Exception)
            {
            }
        }
        private void btnShow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ShowReport();
        }

        private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)13)
            {
                txtDateTo.Focus();
            }
        }

        /// <summary>
        /// Opens the bill under the first selected cell: cell 0 holds the bill ID, and TranType
        /// picks frmDirectSale for 2 or frmTableWiseSale for 3. On a total row the ID cell is
        /// empty, so the conversion throws and the catch turns the click into a no-op.
        /// </summary>
        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                int selectrowindex = dgvSaleRegister.SelectedCells[0].RowIndex;
                ID = Convert.ToInt32(dgvSaleRegister.Rows[selectrowindex].Cells[0].Value.ToString());
                trantype = Convert.ToInt32(dgvSaleRegister.Rows[selectrowindex].Cells["TranType"].Value.ToString());
                if (trantype == 2)
                {
                    frmDirectSale objTran = new frmDirectSale(ID, trantype);
                    objTran.ShowDialog();
                }
                else if (trantype == 3)
                {
                    frmTableWiseSale objTran = new frmTableWiseSale(ID, trantype);
                    objTran.ShowDialog();
                }
            }
            catch (Exception)
            {
            }
        }

        private void btnPrint_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            print();
        }

        /// <summary>
        /// January and November also run ShowReport right away; the other month buttons only set
        /// the range.
        /// </summary>
        private void btnJan_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 1;
            GetdatefromMonth();
            ShowReport();
        }

        /// <summary>
        /// Sets February's range only; the grid changes when Show or View is pressed.
        /// </summary>
        private void btnfeb_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 2;
            GetdatefromMonth();
        }

        private void btnmar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 3;
            GetdatefromMonth();
        }

        private void btnapr_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 4;
            GetdatefromMonth();
        }

        private void btnmay_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 5;
            GetdatefromMonth();
        }

        private void btnjun_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 6;
            GetdatefromMonth();
        }

        private void btnjul_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 7;
            GetdatefromMonth();
        }

        private void btnaug_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 8;
            GetdatefromMonth();
        }

        private void btnsep_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 9;
            GetdatefromMonth();
        }

        private void btnoct_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 10;
            GetdatefromMonth();
        }

        /// <summary>
        /// Like January, November refreshes the grid straight away through ShowReport.
        /// </summary>
        private void btnnov_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 11;
            GetdatefromMonth();
            ShowReport();
        }

        private void btndec_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Month = 12;
            GetdatefromMonth();
        }

        private void txtYear_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
        }

        private void btnview_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            print1();
        }

        /// <summary>
        /// Exports whatever the grid holds, including any total row, to Report\Report.xls under the
        /// startup path; the heading combines the from-date text with a fixed label.
        /// </summary>
        private void btnExport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util.CheckExcelExist();
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + @"\Report\" + "Report.xls", txtDate.Text.Trim() + "Monthly Sale Register CREDIT ");
            }
        }
    }
}
