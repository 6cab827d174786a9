/*
 * Shows a date-bounded sales register for a chosen month and year, backed by an OleDb database
 * through ClsUtility, with a grid view, a report-viewer printout and an Excel export. The load
 * handler admits only the login with LoginAutoID 4, builds year tiles from tblyears and fills
 * txtDate/txtDateTo with the current month's first and last day. Year tiles set yeartxt and month
 * buttons set Month; GetdatefromMonth then combines them into the two date boxes. ShowReport,
 * print and print1 each re-read those two boxes as their date range, so the boxes are the shared
 * state that ties the handlers together.
 */
using TORRAVIO.Data;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmMonthlySaleGST.xaml
    /// </summary>
    public partial class frmMonthlySaleGST : TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// Created and initialised in the constructor, before any handler can call
        /// SelectParticular, NumericOnly or the Excel helpers.
        /// </summary>
        ClsUtility Util;
        /// <summary>
        /// Only da is assigned, in print1.
        /// </summary>
        OleDbDataAdapter da, da1, da2, da3;
        /// <summary>
        /// Month drives GetdatefromMonth and the month name in print's header; tBill holds the last
        /// bill count; ID and trantype carry the double-clicked row to the sale forms.
        /// </summary>
        int ItemId, ID, trantype, tBill, Month;
        /// <summary>
        /// Starts as the current year and changes only when a year tile is clicked.
        /// GetdatefromMonth converts it to the year of the range.
        /// </summary>
        string yeartxt = System.DateTime.Now.Year.ToString();
        /// <summary>
        /// First day of the selected month; the last day is derived from it with
        /// AddMonths(1).AddDays(-1).
        /// </summary>
        DateTime DateTimename;

        public frmMonthlySaleGST()
        {
            InitializeComponent();
            // Wires the KeyPress-style handler through Compat, so Enter in the from-date box moves
            // focus to the to-date box.
            Compat.KeyPress(this.txtDate, new KeyPressEventHandler(this.txtDate_KeyPress));
            Util = new ClsUtility();
            Util.Init();
        }

        /// <summary>
        /// Adds one tile button to panel3 for each row of tblyears. The year text goes in both
        /// Content and Tag, and buttonT_Click reads the Tag. Because the query is distinct on ID
        /// and years together, two IDs with the same year give two tiles.
        /// </summary>
        private void Fetchyear()
        {
            DataTable dtt = Util.SelectParticular("tblyears ", "Distinct ID,years", "1=1");
            for (int i = 0; i < dtt.Rows.Count; i++)
            {
                Button btnTab = new Button();
                btnTab.SetResourceReference(Control.StyleProperty, "TileButton");
                btnTab.MinWidth = 64;
                btnTab.MinHeight = 44;
                btnTab.Content = dtt.Rows[i]["years"].ToString();
                btnTab.Tag = dtt.Rows[i]["years"].ToString();
                btnTab.Click += new RoutedEventHandler(buttonT_Click);
                panel3.Children.Add(btnTab);
                // Runs after every add, so by the end no tile is highlighted. The reset holds
                // because panel3 contains only Buttons; any other child type would make the cast
                // in this foreach throw.
                foreach (Button b1 in panel3.Children)
                {
                    b1.Background = Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// Clears the highlight from every tile, then marks the clicked one red. Its Tag becomes
        /// yeartxt, which later month clicks use.
        /// </summary>
        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            foreach (Button b1 in panel3.Children)
            {
                b1.Background = Brushes.Transparent;
            }

            if (btn != null)
            {
                btn.Background = Brushes.Red;
                yeartxt = btn.Tag.ToString();
            }
        }

        private void frmMonthlySaleGST_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only LoginAutoID 4 gets the year tiles, date range and view button; every other
                // login sees the group box and view button hidden, plus a message.
                if (ClsUtility.LoginAutoID == 4)
                {
                    Fetchyear();
                    // Round-trips the current month through a string to an int, so Month is 1 to
                    // 12 and matches the month-button numbering.
                    this.Month = System.Convert.ToInt32(System.DateTime.Now.Month.ToString());
                    txtYear.Format = TORRAVIO.Controls.DateTimePickerFormat.Custom;
                    txtYear.CustomFormat = "yyyy";
                    txtYear.ShowUpDown = true;
                    // The year comes from the txtYear picker text, shown as "yyyy", not from
                    // yeartxt; together with Month and day 1 it builds the first day of the
                    // current month.
                    DateTimename = new System.DateTime(System.Convert.ToInt32(txtYear.Text.Trim()), Month, 1);
                    this.txtDate.Text = DateTimename.ToString();
                    // Going to the next month's first day and stepping back one day gives the last
                    // day, whatever the month's length.
                    this.txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    groupBox1.Visible = true;
                    btnview.Visible = true;
                }
                else
                {
                    this.groupBox1.Visible = false;
                    btnview.Visible = false;
                    MessageBox.Show("You do not have permission to view this report.");
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Each case builds the first of the chosen month in yeartxt's year and writes it and the
        /// month's last day into the date boxes. Example: Month 2 gives the 1st through the 29th in
        /// a leap year and the 28th otherwise. A Month outside 1 to 12 matches no case and leaves
        /// the boxes unchanged. A non-numeric yeartxt makes Convert.ToInt32 throw.
        /// </summary>
        private void GetdatefromMonth()
        {
            switch (Month)
            {
                case 1:

                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 1, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 2:

                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 2, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 3:
                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 3, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 4:
                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 4, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 5:

                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 5, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 6:

                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 6, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 7:
                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 7, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 8:
                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 8, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 9:

                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 9, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 10:

                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 10, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 11:
                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 11, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;

                case 12:
                    DateTimename = new System.DateTime(System.Convert.ToInt32(yeartxt), 12, 1);
                    txtDate.Text = DateTimename.ToString();
                    txtDateTo.Text = DateTimename.AddMonths(+1).AddDays(-1).ToString();
                    break;
            }
        }

        /// <summary>
        /// Closes this window and opens a fresh instance modally, which reruns the constructor and
        /// load handler. The call does not return until the new window is closed.
        /// </summary>
        private void R_efresh()
        {
            this.Close();
            this.Dispose();
            frmMonthlySaleGST objfrmsecondfun = new frmMonthlySaleGST();
            objfrmsecondfun.ShowDialog();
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

        /// <summary>
        /// Lists non-void bills of transaction types 2 and 3 in the date range. The master table is
        /// joined to its detail rows and grouped per bill, so the rate, discount and tax columns
        /// are per-bill sums of detail lines. GrandTotal and Trantype are taken from the master.
        /// </summary>
        private void ShowReport()
        {
            // The # delimiters form Jet/Access date literals; the invariant "MMM" month
            // abbreviation leaves no day/month order for the database to guess. Whatever text the
            // date boxes hold must parse under the current culture, or Convert.ToDateTime throws.
            string Fdate = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string Ldate = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            double F = 0;
            DataTable dtExpense = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo,BillDate,sum(d.rate),sum(d.discountamount),sum(d.taxamount),GrandTotal,Trantype", "(BillDate >= #" + Fdate + "# and BillDate <= #" + Ldate + "#) and Trantype in(2,3) and isvoid=0 and t.id=d.tranid group by  t.ID,BillNo,BillDate,GrandTotal,Trantype");
            if (dtExpense.Rows.Count > 0)
            {

                // Every column here is untyped, so the values are stored as strings and the grid
                // will sort them as text.
                DataTable dt = new System.Data.DataTable();

                dt.Columns.Add("ID");
                dt.Columns.Add("Bill No");
                dt.Columns.Add("Bill Date");
                dt.Columns.Add("rate");
                dt.Columns.Add("discountamount");
                dt.Columns.Add("taxamount");
                dt.Columns.Add("Grand Total");
                dt.Columns.Add("TranType");

                for (int i = 0; i < dtExpense.Rows.Count; i++)
                {
                    dt.Rows.Add();
                    dt.Rows[dt.Rows.Count - 1]["ID"] = dtExpense.Rows[i][0].ToString();
                    dt.Rows[dt.Rows.Count - 1]["Bill No"] = dtExpense.Rows[i][1].ToString();
                    // Keeps only the text before the first space, dropping the time part that
                    // ToString adds to a date value.
                    dt.Rows[dt.Rows.Count - 1]["Bill Date"] = dtExpense.Rows[i][2].ToString().Split(' ')[0];
                    dt.Rows[dt.Rows.Count - 1]["rate"] = dtExpense.Rows[i][3].ToString();
                    dt.Rows[dt.Rows.Count - 1]["discountamount"] = dtExpense.Rows[i][4].ToString();
                    dt.Rows[dt.Rows.Count - 1]["taxamount"] = dtExpense.Rows[i][5].ToString();
                    dt.Rows[dt.Rows.Count - 1]["Grand Total"] = dtExpense.Rows[i]["GrandTotal"].ToString();
                    dt.Rows[dt.Rows.Count - 1]["TranType"] = dtExpense.Rows[i]["Trantype"].ToString();
                    F += Convert.ToDouble(dtExpense.Rows[i]["GrandTotal"].ToString());
                }

                // Appends a summary row. Example: bills of 100.5 and 200 give "Total Bills: 2"
                // under Bill No and "Total Sale: 300.50" under Grand Total.
                dt.Rows.Add();
                tBill = dtExpense.Rows.Count;
                dt.Rows[dt.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                dt.Rows[dt.Rows.Count - 1]["Grand Total"] = "Total Sale: " + F.ToString("0.00");

                dgvSaleRegister.DataSource = dt;
                // The last row index is the summary row just appended, so only the totals line is
                // painted red.
                dgvSaleRegister.Rows[dt.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                // Column 0 (ID) is hidden but stays in the grid for the double-click handler to
                // read. Column 4 is discountamount.
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;

            }
            else
            {
                this.dgvSaleRegister.DataSource = null;
                MessageBox.Show("Record Not Found");
                // With no matching bills the form reopens itself through R_efresh.
                R_efresh();
            }

        }

        /// <summary>
        /// Builds the printable register for transaction type 1 only. Per bill it gives the sums of
        /// rate, tax and service charges and their total as SubTotal. GrandTotal is the master's
        /// SubTotal minus its discount, rounded to one decimal. The result goes to frmReportviewer
        /// and not to the grid.
        /// </summary>
        private void print()
        {
            try
            {

                // Here the range uses numeric "MM/dd/yyyy", the month-first order that Jet #
                // literals read.
                string Fdate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string Ldate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                double F = 0;
                DataTable dtExpense = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo,BillDate,sum(d.rate) as Rate,sum(d.TaxAmount)as TaxAmount,sum(d.ServiceCharges) as STaxAmt,sum(d.rate)+sum(d.TaxAmount)+sum(d.ServiceCharges) as SubTotal,t.disamt as DiscountAmount,Round((t.SubTotal-t.disamt),1) as GrandTotal,Trantype,t.PaymentMode", "(BillDate >= #" + Fdate + "# and BillDate <= #" + Ldate + "#) and Trantype in(1) and t.id=d.tranid and isvoid=0 group by  t.ID,BillNo,BillDate,GrandTotal,Trantype,disamt,subtotal,PaymentMode");
                if (dtExpense.Rows.Count > 0)
                {
                    DataTable dt = new System.Data.DataTable();
                    dt.Columns.Add("ID");
                    dt.Columns.Add("Bill No");
                    dt.Columns.Add("Bill Date");
                    // These amount columns are typed as double, so the string values assigned
                    // below are converted by the DataTable, and a non-numeric string throws.
                    dt.Columns.Add("Rate", typeof(double));
                    dt.Columns.Add("discountamount", typeof(double));
                    dt.Columns.Add("taxamount", typeof(double));
                    dt.Columns.Add("STaxAmt", typeof(double));
                    dt.Columns.Add("SubTotal", typeof(double));
                    dt.Columns.Add("Grand Total", typeof(double));
                    dt.Columns.Add("TranType");
                    dt.Columns.Add("PaymentMode");

                    for (int i = 0; i < dtExpense.Rows.Count; i++)
                    {
                        dt.Rows.Add();
                        dt.Rows[dt.Rows.Count - 1]["ID"] = dtExpense.Rows[i][0].ToString();
                        dt.Rows[dt.Rows.Count - 1]["Bill No"] = dtExpense.Rows[i][1].ToString();
                        string[] str = dtExpense.Rows[i][2].ToString().Split(' ');
                        dt.Rows[dt.Rows.Count - 1]["Bill Date"] = str[0];
                        dt.Rows[dt.Rows.Count - 1]["Rate"] = dtExpense.Rows[i][3].ToString();
                        dt.Rows[dt.Rows.Count - 1]["discountamount"] = dtExpense.Rows[i]["DiscountAmount"].ToString();
                        dt.Rows[dt.Rows.Count - 1]["taxamount"] = dtExpense.Rows[i]["TaxAmount"].ToString();
                        dt.Rows[dt.Rows.Count - 1]["STaxAmt"] = dtExpense.Rows[i]["STaxAmt"].ToString();
                        dt.Rows[dt.Rows.Count - 1]["SubTotal"] = dtExpense.Rows[i]["SubTotal"];
                        dt.Rows[dt.Rows.Count - 1]["Grand Total"] = dtExpense.Rows[i]["GrandTotal"].ToString();
                        dt.Rows[dt.Rows.Count - 1]["TranType"] = dtExpense.Rows[i]["Trantype"].ToString();
                        dt.Rows[dt.Rows.Count - 1]["PaymentMode"] = dtExpense.Rows[i]["PaymentMode"].ToString();

                        F += Convert.ToDouble(dtExpense.Rows[i]["GrandTotal"].ToString());
                    }

                    // The month name follows the current culture and uses Month, not the month of
                    // the date boxes.
                    string m = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(Month);
                    tBill = dtExpense.Rows.Count;
                    // Packs the header data into one comma-separated string in a fixed order:
                    // from, to, sale total, bill count and "MonthName-Year". The report viewer
                    // receives it as one argument with the table and the title.
                    string dateandrecords = txtDate.Text + "," + txtDateTo.Text + "," + F.ToString() + "," + tBill.ToString() + "," + m + "-" + txtYear.Text.Trim();
                    frmReportviewer noofrecords = new frmReportviewer(dt, dateandrecords, "Monthly Sale Register");
                    noofrecords.ShowDialog();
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
        /// Fills the grid with a per-bill GST breakdown for types 2 and 3 in the date range. The
        /// derived table d sums each bill's detail lines into buckets by cgstper: 2.5, 6, 9 and 14
        /// go to the 5%, 12%, 18% and 28% columns as CGST plus SGST, and IGST goes to Vatamount.
        /// </summary>
        private void print1()
        {
            try
            {
                DataTable dt = new DataTable();
                string Fdate = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string Ldate = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

                // The outer select adds the discount back to SubTotal to get the pre-discount
                // amount and reports the stored SubTotal as TaxAbleAmount. The 5% column also
                // includes 5% of the service charge; for example, serv 200 adds 10.
                string query = "select  t.ID,t.BillNo,t.BillDate,(t.disamt+t.SubTotal) as SubTotal,serv as serviceschgs,t.disamt as DiscountAmount,t.SubTotal  AS TaxAbleAmount, fiveper+((serv*5)/100) as  [GST 5%],     twper as  [GST 12%],etper as  [GST 18%],twtper as  [GST 28%],Vatamount, Round((t.GrandTotal),1) as GrandTotal from  (select tranid, sum((iif ( cgstper  = 2.5,   (cgstamt +sgstamt) , 0))) as fiveper , sum((iif ( cgstper = 6,   (cgstamt +sgstamt), 0))) as twper, sum((iif ( cgstper = 9,   (cgstamt +sgstamt), 0))) as etper,sum((iif ( cgstper = 14,  (cgstamt +sgstamt) , 0))) as twtper , sum( igstamt) as Vatamount  , sum(rate*qty) as tbillamt from tbltrandetail  group by tranid) as d, tbltranmaster as t where   t.Trantype in(2,3)  and t.id = d.tranid and (t.BillDate >= #" + Fdate + "# and t.BillDate <= #" + Ldate + "#)";
                query += " and t.isvoid=0";
                da = new OleDbDataAdapter(query, Util.CON);
                // Bills with no detail rows are absent from d, so the inner join leaves them out
                // of the grid.
                da.Fill(dt);

                if (dt.Rows.Count > 0)
                {
                    dgvSaleRegister.DataSource = dt;
                    dgvSaleRegister.Columns[0].Visible = false;

                }
                else
                {
                    dgvSaleRegister.DataSource = null;
                }
            }
            catch (Exception ex)
            {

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
                txtDateTo.Focus();
            }
        }

        /// <summary>
        /// Reads the hidden ID in cell 0 and the TranType cell of the clicked row. Type 2 opens
        /// frmDirectSale and type 3 opens frmTableWiseSale, both modally.
        /// </summary>
        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                int a = dgvSaleRegister.SelectedCells[0].RowIndex;
                ID = System.Convert.ToInt32(dgvSaleRegister.Rows[a].Cells[0].Value.ToString());
                // On ShowReport's summary row the ID is empty, and grids filled by print1 have no
                // TranType column. Either way an exception is thrown and caught, so no sale form
                // opens.
                trantype = System.Convert.ToInt32(dgvSaleRegister.Rows[a].Cells["TranType"].Value.ToString());
                if (trantype == 2)
                {
                    frmDirectSale objfrm = new frmDirectSale(ID, trantype);
                    objfrm.ShowDialog();
                }
                else if (trantype == 3)
                {
                    frmTableWiseSale objfrm = new frmTableWiseSale(ID, trantype);
                    objfrm.ShowDialog();
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            print();
        }

        /// <summary>
        /// January and November also run ShowReport at once. The other month handlers only set the
        /// date range, and the grid refreshes on Show or View.
        /// </summary>
        private void btnJan_Click(object sender, RoutedEventArgs e)
        {
            Month = 1;
            GetdatefromMonth();
            ShowReport();
        }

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
            // ClsUtility.NumericOnly receives the key event and decides which keys may reach the
            // year box.
            Util.NumericOnly(e);
        }

        private void btnview_Click(object sender, RoutedEventArgs e)
        {
            print1();
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            // Only exports when the grid has rows. Util.CheckExcelExist runs first, then the grid
            // is written to Report\Report.xls under the startup path. The title is the from-date
            // text with "Monthly Sale Register " appended directly.
            if (dgvSaleRegister.Rows.Count > 0)
            {
                Util.CheckExcelExist();
                ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", txtDate.Text.Trim() + "Monthly Sale Register ");
            }
        }
    }
}
