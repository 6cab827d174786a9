/*
 * Lists cash sales of transaction types 2 and 3 for a chosen month and year, read from the joined
 * transaction master and detail tables. On load it adds one tile button per row of the years table
 * and sets the from and to date boxes to the current month. Year tiles set yeartxt and month
 * buttons set Month, and GetdatefromMonth then rewrites both date boxes to the first and last day
 * of that month. ShowReport, print and print1 each read the two date boxes back, reformat them in
 * invariant culture and splice them into a #date# filter, so those boxes carry the selection into
 * every query. ShowReport and print1 fill the grid and add a totals row, print opens a report
 * viewer, and double-clicking a row opens that bill in a form chosen by its transaction type.
 */
#nullable disable
using System;
using System.Data;

using TORRAVIO.Controls;
using TORRAVIO.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;

namespace TORRAVIO
{
    public partial class CASHfrmMonthlySaleRegister : TORRAVIO.Controls.FormWindow
    {
        // Data State
        private ClsUtility Util;
        /// <summary>
        /// Starts as the current year and is replaced by the Tag of a clicked year tile;
        /// GetdatefromMonth converts it with Convert.ToInt32.
        /// </summary>
        string yeartxt = DateTime.Now.Year.ToString();
        private OleDbDataAdapter da;
        private OleDbDataAdapter da1;
        private OleDbDataAdapter da2;
        private OleDbDataAdapter da3;
        int ItemId;
        int ID;
        int trantype;
        int tBill;
        /// <summary>
        /// Selected month, 1 to 12; GetdatefromMonth builds the range from it and print turns it
        /// into a month name.
        /// </summary>
        int Month;
        /// <summary>
        /// Concatenated as a number into print's isvoid filter; its default value is 0.
        /// </summary>
        int isVoid;
        /// <summary>
        /// First day of the selected month; the end of the range is this plus one month minus one
        /// day, e.g. 2024-02-01 gives 2024-03-01 and then 2024-02-29.
        /// </summary>
        DateTime DateTimename;
        String title = "";

        public CASHfrmMonthlySaleRegister()
        {
            InitializeComponent();
            // Routes txtDate key presses through the Compat helper to txtDate_KeyPress, so Enter
            // moves focus to txtDateTo.
            Compat.KeyPress(txtDate, new KeyPressEventHandler(txtDate_KeyPress));
            Util = new ClsUtility();
            // Util is created and initialised here, before any handler can query through it.
            Util.Init();
        }
        public CASHfrmMonthlySaleRegister(string title)
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, new KeyPressEventHandler(txtDate_KeyPress));
            Util = new ClsUtility();
            Util.Init();
            // Kept so R_efresh can reopen the window with the same title; only the two exact
            // strings tested there cause a new window to open.
            this.title = title;
        }

        void Fetchyear()
        {
            // Selects distinct ID and year pairs, so a year stored under two IDs produces two
            // tiles.
            DataTable dtable = Util.SelectParticular("tblyears ", "Distinct ID,years", "1=1");
            for (int i = 0; i < dtable.Rows.Count; i++)
            {
                System.Windows.Controls.Button btn = new System.Windows.Controls.Button();
                btn.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "TileButton");
                btn.MinWidth = 64;
                btn.MinHeight = 44;
                btn.Text = dtable.Rows[i]["years"].ToString();
                // Tag holds the same year string as Text; buttonT_Click reads it back into
                // yeartxt.
                btn.Tag = dtable.Rows[i]["years"].ToString();
                btn.Click += new System.Windows.RoutedEventHandler(buttonT_Click);
                panel3.Children.Add(btn);
                // Runs on every outer pass and resets every tile added so far, so all tiles start
                // transparent; the cast requires panel3 to hold only Buttons.
                foreach (System.Windows.UIElement ctrl in panel3.Children)
                {
                    ((Button)ctrl).BackColor = System.Drawing.Color.Transparent;
                }
            }
        }

        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            // Clearing every tile first leaves exactly the clicked tile red.
            foreach (System.Windows.UIElement ctrl in panel3.Children)
            {
                ((Button)ctrl).BackColor = System.Drawing.Color.Transparent;
            }
            if (btn != null)
            {
                btn.BackColor = System.Drawing.Color.Red;
                // Only the year changes here; the date boxes keep the old year until a month
                // button calls GetdatefromMonth.
                yeartxt = btn.Tag.ToString();
            }
        }

        private void CASHfrmMonthlySaleRegister_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                Fetchyear();
                lblHeader.Text = "MONTHLY SALE REGISTER - CASH";
                Month = Convert.ToInt32(DateTime.Now.Month.ToString());
                txtYear.Text = DateTime.Now.Year.ToString();
                // txtYear was just set to the current year, so this is the first day of the
                // current month; if any step throws, the empty catch leaves the controls as far as
                // they got.
                DateTimename = new DateTime(Convert.ToInt32(txtYear.Text.Trim()), Month, 1);
                // DateTime.ToString uses the current culture, and the query methods parse this
                // text back with Convert.ToDateTime in that same culture.
                txtDate.Text = DateTimename.ToString();
                txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1).ToString();
            }
            catch { }
        }

        private void GetdatefromMonth()
        {
            // Each case differs only in the month number; a Month outside 1 to 12 leaves both
            // boxes unchanged, and a non-numeric yeartxt throws with no catch here.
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
        void R_efresh()
        {
            // The window is closed and disposed before a replacement is built; ShowDialog is
            // modal, so R_efresh does not return until the new window closes.
            Close();
            Dispose();
            if (title == "MONTHLY SALE REGISTER FOR CASH")
            {
                CASHfrmMonthlySaleRegister monthlysale = new CASHfrmMonthlySaleRegister(title);
                monthlysale.ShowDialog();
            }
            else if (title == "MONTHLY VOID SALE REGISTER FOR CASH")
            {
                CASHfrmMonthlySaleRegister monthlysale = new CASHfrmMonthlySaleRegister(title);
                monthlysale.ShowDialog();
            }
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

        /// <summary>
        /// Builds a per-bill grid for non-void bills of types 2 and 3 in the date range, then adds
        /// a totals row.
        /// </summary>
        void ShowReport()
        {
            // The output is forced to MM/dd/yyyy in invariant culture so the #date# literal reads
            // month first, e.g. 1 March 2024 becomes 03/01/2024; unparseable text throws to the
            // caller because there is no catch here.
            string fDate = Convert.ToDateTime(txtDate.Text.ToString()).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string lDate = Convert.ToDateTime(txtDateTo.Text.ToString()).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double totalsale = 0;
            // The join condition t.id=d.tranid sits in the where clause; grouping by bill sums
            // rate, discount and tax over its detail lines while GrandTotal comes from the master
            // row, and both date bounds are inclusive.
            DataTable dt = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo,BillDate,sum(d.rate),sum(d.discountamount),sum(d.taxamount),GrandTotal,Trantype", "(BillDate >= #" + fDate + "# and BillDate <= #" + lDate + "#) and Trantype in(2,3) and isvoid=0 and t.id=d.tranid group by  t.ID,BillNo,BillDate,GrandTotal,Trantype");
            if (dt.Rows.Count > 0)
            {
                // Columns are untyped, so the totals row can hold text such as "Total Bills: 12"
                // in columns that otherwise hold numbers.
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
                    // Keeps only the text before the first space, dropping the time, e.g.
                    // "03/15/2024 00:00:00" becomes "03/15/2024".
                    dt1.Rows[dt1.Rows.Count - 1]["Bill Date"] = dt.Rows[i][2].ToString().Split(' ')[0];
                    dt1.Rows[dt1.Rows.Count - 1]["rate"] = dt.Rows[i][3].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["discountamount"] = dt.Rows[i][4].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["taxamount"] = dt.Rows[i][5].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["Grand Total"] = dt.Rows[i]["GrandTotal"].ToString();
                    dt1.Rows[dt1.Rows.Count - 1]["TranType"] = dt.Rows[i]["Trantype"].ToString();
                    // Sums GrandTotal as text converted to double; an empty GrandTotal throws
                    // FormatException out of this method.
                    totalsale = totalsale + Convert.ToDouble(dt.Rows[i]["GrandTotal"].ToString());
                }
                tBill = dt.Rows.Count;
                dt1.Rows.Add();
                dt1.Rows[dt1.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill;
                dt1.Rows[dt1.Rows.Count - 1]["Grand Total"] = "Total Sale: " + totalsale.ToString("0.00");
                dgvSaleRegister.DataSource = dt1;
                dgvSaleRegister.Rows[dt1.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                // Hides the ID and discountamount columns; the ID value stays in cell 0, where the
                // double-click handler reads it.
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                dgvSaleRegister.DataSource = null;
                MessageBox.Show("Record Not Found");
                // An empty result shows the message and then R_efresh, which closes this window
                // and may reopen it depending on title.
                R_efresh();
            }

        }

        void print()
        {
            try
            {
                string fDate = Convert.ToDateTime(txtDate.Text.ToString()).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string lDate = Convert.ToDateTime(txtDateTo.Text.ToString()).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                double totalsale = 0;
                // Grand Total is computed per bill as SubTotal plus the summed CGST, SGST and
                // IGST, plus whatever SQL KotTax.RegisterOtherPlus inserts, minus disamt, rounded
                // to 2 places; the isvoid value comes from the isVoid field.
                DataTable dt = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],t.SubTotal as [Tax Amount],t.DisAmt as [Discount Amount],sum(d.CGSTAmt+d.SGSTAmt+d.IGSTAmt) as [GST Amount],Round((t.SubTotal+sum(d.CGSTAmt+d.SGSTAmt+d.IGSTAmt)" + KotTax.RegisterOtherPlus + "-t.disamt),2) as [Grand Total],Trantype,t.PaymentMode" + KotTax.RegisterOtherSql, "(BillDate >= #" + fDate + "# and BillDate <= #" + lDate + "#) and Trantype in(2,3) and t.id=d.tranid and isvoid=" + isVoid + " group by  t.ID,BillNo,BillDate,GrandTotal,Trantype,disamt,subtotal,PaymentMode");
                if (dt.Rows.Count > 0)
                {
                    String monthName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Month);
                    totalsale = Convert.ToDouble(dt.Compute("Sum([Grand Total])", string.Empty));
                    tBill = dt.Rows.Count;
                    // Comma-joined header text: from date, to date, total, bill count and
                    // "MonthName-Year", with the month taken from Month and the year taken from
                    // txtYear rather than yeartxt.
                    string diffdate = txtDate.Text + "," + txtDateTo.Text + "," + totalsale.ToString() + "," + tBill.ToString() + "," + monthName + "-" + txtYear.Text.Trim();
                    frmReportviewer frmReport = new frmReportviewer(dt, diffdate, "Monthly Sale Register");
                    frmReport.ShowDialog();
                }
                else
                {
                    MessageBox.Show("No Record Found");
                }
            }
            catch { }
        }


        void print1()
        {
            try
            {
                // MMM in invariant culture gives English month abbreviations, e.g. 1 March 2024
                // becomes Mar/01/2024.
                string fDate = Convert.ToDateTime(txtDate.Text.ToString()).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string lDate = Convert.ToDateTime(txtDateTo.Text.ToString()).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                // Selects PaymentMode '0' bills of types 2 and 3 with no isvoid filter; GST Amount
                // adds 5 percent of serv to the bill's CGST and SGST sum, e.g. serv 200 adds 10.
                DataTable dt = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],SUM(AMOUNT) as SUBTOTAL,serv as serviceschgs,SUM(D.DisCOUNTAMOUNT) as [Discount Amount],pointamt as [POINT AMOUNT],sum(d.CGSTAmt+d.SGSTAmt)+((serv*5)/100) as [GST Amount], SUM(d.IGSTAmt) AS Vatamount ,(t.GRANDTOTAL) as [Grand Total]" +
                    ",Trantype" + KotTax.RegisterOtherSql, "(BillDate >= #" + fDate + "# and BillDate <= #" + lDate + "#) and Trantype in(2,3) AND PaymentMode='0' and t.id=d.tranid  group by  t.ID,BillNo,BillDate,GrandTotal,PaymentMode,TRANTYPE,pointamt,serv");
                if (dt.Rows.Count > 0)
                {
                    // Values are matched to columns by position: null ID, label, null date, then
                    // the nine totals from SUBTOTAL to Grand Total, each rounded to 2 places;
                    // Trantype and any columns added by KotTax.RegisterOtherSql are left empty.
                    dt.Rows.Add(null, "Total-->", null, Math.Round(Convert.ToDouble(dt.Compute("Sum(SUBTOTAL)", string.Empty)),2),
                       Math.Round(Convert.ToDouble(dt.Compute("Sum(serviceschgs)", string.Empty)),2),
                        Math.Round(Convert.ToDouble(dt.Compute("Sum([Discount Amount])", string.Empty)),2),
                         Math.Round(Convert.ToDouble(dt.Compute("Sum([POINT AMOUNT])", string.Empty)),2),
                          Math.Round(Convert.ToDouble(dt.Compute("Sum([GST Amount])", string.Empty)),2),
                            Math.Round(Convert.ToDouble(dt.Compute("Sum([Vatamount])", string.Empty)),2),
                           Math.Round(Convert.ToDouble(dt.Compute("Sum([Grand Total])", string.Empty)),2));
                    // Runs after the totals row exists, so it receives the table with that row at
                    // the end.
                    KotTax.RegisterOtherTotal(dt);
                    dgvSaleRegister.DataSource = dt;
                    dgvSaleRegister.Columns[0].Visible = false;
                    dgvSaleRegister.Columns["Bill No"].Width = 70;
                    dgvSaleRegister.Columns["TranType"].Visible = false;
                    // Colours the last grid row green, which is meant to be the totals row added
                    // above.
                    dgvSaleRegister.Rows[dgvSaleRegister.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.LawnGreen;
                }
                else
                {
                    // Clears the grid without any message when nothing matches, unlike ShowReport.
                    dgvSaleRegister.DataSource = null;
                }
            }
            catch { }
        }

        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }

        private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {
            // '\r' is the character the Enter key produces.
            if (e.KeyChar == '\r')
            {
                txtDateTo.Focus();
            }
        }

        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // Uses the row of the first selected cell; a totals row has no ID, so the
                // conversion throws and the empty catch ignores the double-click.
                int i = dgvSaleRegister.SelectedCells[0].RowIndex;
                ID = Convert.ToInt32(dgvSaleRegister.Rows[i].Cells[0].Value.ToString());
                trantype = Convert.ToInt32(dgvSaleRegister.Rows[i].Cells["TranType"].Value.ToString());
                // Type 2 opens frmDirectSale and type 3 opens frmTableWiseSale, both modally with
                // the bill's ID; any other type does nothing.
                if (trantype == 2)
                {
                    frmDirectSale billing = new frmDirectSale(ID, trantype);
                    billing.ShowDialog();
                }
                else if (trantype == 3)
                {
                    frmTableWiseSale billing = new frmTableWiseSale(ID, trantype);
                    billing.ShowDialog();
                }

            }
            catch { }
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            print();
        }
        /// <summary>
        /// January and November also run ShowReport at once; the other month buttons only set the
        /// range, and the grid refreshes when Show is clicked.
        /// </summary>
        private void btnJan_Click(object sender, RoutedEventArgs e)
        {
            Month = 1;
            GetdatefromMonth();
            ShowReport();
        }

        /// <summary>
        /// Uses the year currently held in yeartxt, not the text in txtYear.
        /// </summary>
        private void btnfeb_Click(object sender, RoutedEventArgs e)
        {
            Month = 2;
            GetdatefromMonth();
        }

        private void btnmar_Click(object sender, RoutedEventArgs e)
        {
            Month = 3;
            GetdatefromMonth();
        }

        private void btnapr_Click(object sender, RoutedEventArgs e)
        {
            Month = 4;
            GetdatefromMonth();
        }

        private void btnmay_Click(object sender, RoutedEventArgs e)
        {
            Month = 5;
            GetdatefromMonth();
        }

        private void btnjun_Click(object sender, RoutedEventArgs e)
        {
            Month = 6;
            GetdatefromMonth();
        }

        private void btnjul_Click(object sender, RoutedEventArgs e)
        {
            Month = 7;
            GetdatefromMonth();
        }

        private void btnaug_Click(object sender, RoutedEventArgs e)
        {
            Month = 8;
            GetdatefromMonth();
        }

        private void btnsep_Click(object sender, RoutedEventArgs e)
        {
            Month = 9;
            GetdatefromMonth();
        }

        private void btnoct_Click(object sender, RoutedEventArgs e)
        {
            Month = 10;
            GetdatefromMonth();
        }

        private void btnnov_Click(object sender, RoutedEventArgs e)
        {
            Month = 11;
            GetdatefromMonth();
            ShowReport();
        }

        private void btndec_Click(object sender, RoutedEventArgs e)
        {
            Month = 12;
            GetdatefromMonth();
        }

        private void txtYear_KeyPress(object sender, KeyPressEventArgs e)
        {
            Util.NumericOnly(e);
        }

        private void btnview_Click(object sender, RoutedEventArgs e)
        {
            print1();
        }


        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Export happens only when the grid has rows; the sheet title starts with the raw text
            // of txtDate followed by the fixed register name.
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util.CheckExcelExist();
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + @"\Report\Report.xls", txtDate.Text.Trim() + ("Monthly Sale Register FOR CASH "));
            }
        }
    }
}
