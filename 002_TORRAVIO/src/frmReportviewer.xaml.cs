/*
 * Shows a report chosen by a type string, after filling the report's heading and total text fields
 * from a comma-separated string. The constructor only stores the rows, the string and the type.
 * The load handler compares the type against six fixed names and calls the matching builder. Each
 * builder creates its report object, finds text objects by name, splits the string on commas and
 * writes the pieces into those fields by position, then binds the rows and hands the report to the
 * viewer. The caller must order the string's fields as the chosen builder expects.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;
using TORRAVIO.Reporting;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmReportviewer.xaml
    /// </summary>
    public partial class frmReportviewer :TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// Rows bound to the report as its data source; the constructor replaces this with its
        /// argument.
        /// </summary>
        private System.Data.DataTable dt1 = new System.Data.DataTable();

        /// <summary>
        /// Comma-separated heading values; which position means what depends on the report type, as
        /// read by each builder.
        /// </summary>
        private string data1 = "";

        /// <summary>
        /// Report type name; it must equal one of the exact strings tested in the load handler,
        /// case and spacing included.
        /// </summary>
        private string stype = "";

        private ClsUtility Util = new ClsUtility();

        /// <summary>
        /// Stores the inputs only; nothing is split or bound until the load handler runs, so the
        /// string's format is not checked here.
        /// </summary>
        public frmReportviewer(System.Data.DataTable dt, string data, string Type)
        {
            InitializeComponent();
            // The field initializer already made a ClsUtility; this replaces it and calls Init
            // before any use.
            Util = new ClsUtility();
            Util.Init();
            dt1 = dt;
            this.data1 = data;
            this.stype = Type;
        }

        /// <summary>
        /// The tests are separate ifs, but the six names differ, so at most one builder runs; an
        /// unknown type leaves the viewer with no report source.
        /// </summary>
        private void frmReportviewer_Load(object sender, RoutedEventArgs e)
        {
            if (this.stype == "Sale Register")
            {
                this.Saleregister();
            }
            if (this.stype == "Daily Sale Register")
            {
                this.DailySaleregister();
            }
            if (this.stype == "Monthly Sale Register")
            {
                this.monthlySaleregister();
            }
            if (this.stype == "Daily Waiter Sale Register")
            {
                this.WaiterSaleregister();
            }
            if (this.stype == "Daily KOT Report")
            {
                this.DailyKotreport();
            }
            if (this.stype == "Daily DirectSale Report")
            {
                this.DailyDirectsalereport();
            }
        }

        /// <summary>
        /// Expects from,to,total,bills. Example: "A,B,1250.50,7" gives the heading "Sale Register
        /// From A To B", grand total "1250.50" and bill count "7". Fewer than four fields makes the
        /// splt indexing throw IndexOutOfRangeException.
        /// </summary>
        private void Saleregister()
        {
            CrySaleRegister r = new CrySaleRegister();
            // Each 'as' cast yields null if the named object is missing or is not a TextObject,
            // and the Text assignment below would then throw.
            TextObject i = r.ReportDefinition.ReportObjects["Text6"] as TextObject;
            TextObject j = r.ReportDefinition.ReportObjects["txtnoBill"] as TextObject;
            TextObject k = r.ReportDefinition.ReportObjects["txtTotalGrand"] as TextObject;
            string[] splt = this.data1.Split(','); i.Text = "Sale Register From " + splt[0] + " To " + splt[1];
             k.Text = splt[2].ToString(); j.Text = splt[3].ToString();
            r.SetDataSource(dt1);
            this.crystalReportViewer1.ReportSource = r;
        }

        /// <summary>
        /// Same layout as Saleregister, but the heading uses only the first field; the second is
        /// split off and not used, yet the string still needs four fields for indices 2 and 3.
        /// </summary>
        private void DailySaleregister()
        {
            CrySaleRegister r = new CrySaleRegister();
            TextObject i = r.ReportDefinition.ReportObjects["Text6"] as TextObject;
            TextObject j = r.ReportDefinition.ReportObjects["txtnoBill"] as TextObject;
            TextObject k = r.ReportDefinition.ReportObjects["txtTotalGrand"] as TextObject;
            string[] splt = this.data1.Split(',');
            i.Text = "Sale Register - Date: " + splt[0]; k.Text = splt[2].ToString(); j.Text = splt[3].ToString();
            r.SetDataSource(dt1);
            this.crystalReportViewer1.ReportSource = r;
        }

        /// <summary>
        /// Needs five fields: from, to, total, bills, month; the fifth goes into the extra txtmonth
        /// object as "MONTH : value".
        /// </summary>
        private void monthlySaleregister()
        {
            CrySaleRegister r = new CrySaleRegister();
            TextObject i = r.ReportDefinition.ReportObjects["Text6"] as TextObject;
            TextObject j = r.ReportDefinition.ReportObjects["txtnoBill"] as TextObject;
            TextObject k = r.ReportDefinition.ReportObjects["txtTotalGrand"] as TextObject;
            TextObject m = r.ReportDefinition.ReportObjects["txtmonth"] as TextObject;
            string[] splt = this.data1.Split(','); i.Text = "Sale Register - From " + splt[0] + " To " + splt[1];
             k.Text = splt[2].ToString(); j.Text = splt[3].ToString();
            m.Text = "MONTH : " + splt[4].ToString();
            r.SetDataSource(dt1);
            this.crystalReportViewer1.ReportSource = r;
        }

        /// <summary>
        /// Reads a different order: date, total, bills, waiter. Example: "A,900,4,W" gives the
        /// heading "Sale Register - Date: A, Waiter: W", total "900" and bill count "4".
        /// </summary>
        private void WaiterSaleregister()
        {
            CrySaleRegister r = new CrySaleRegister();
            TextObject i = r.ReportDefinition.ReportObjects["Text6"] as TextObject;
            TextObject j = r.ReportDefinition.ReportObjects["txtnoBill"] as TextObject;
            TextObject k = r.ReportDefinition.ReportObjects["txtTotalGrand"] as TextObject;
            string[] splt = this.data1.Split(',');
            i.Text = "Sale Register - Date: " + splt[0] + ", Waiter: " + splt[3];
            k.Text = splt[1].ToString(); j.Text = splt[2].ToString();
            r.SetDataSource(dt1);
            this.crystalReportViewer1.ReportSource = r;
        }

        /// <summary>
        /// Uses the KOT report class, which has the same three text object names; the fields are
        /// date, total, count.
        /// </summary>
        private void DailyKotreport()
        {
            CryKOTRegister r = new CryKOTRegister();
            TextObject i = r.ReportDefinition.ReportObjects["Text6"] as TextObject;
            TextObject j = r.ReportDefinition.ReportObjects["txtnoBill"] as TextObject;
            TextObject k = r.ReportDefinition.ReportObjects["txtTotalGrand"] as TextObject;
            string[] splt = this.data1.Split(',');
            i.Text = "KOT Details - Date: " + splt[0]; k.Text = splt[1].ToString(); j.Text = splt[2].ToString();
            r.SetDataSource(dt1);
            this.crystalReportViewer1.ReportSource = r;
        }

        /// <summary>
        /// Fields are date, total, bills, the same order as the waiter and KOT builders, shown with
        /// the sale register layout.
        /// </summary>
        private void DailyDirectsalereport()
        {
            CrySaleRegister r = new CrySaleRegister();
            TextObject i = r.ReportDefinition.ReportObjects["Text6"] as TORRAVIO.Reporting.TextObject;
            TextObject j = r.ReportDefinition.ReportObjects["txtnoBill"] as TextObject;
            TextObject k = r.ReportDefinition.ReportObjects["txtTotalGrand"] as TextObject;
            string[] splt = this.data1.Split(',');
            i.Text = "Direct Sale Register - Date: " + splt[0];
            k.Text = splt[1].ToString(); j.Text = splt[2].ToString();
            r.SetDataSource(dt1);
            this.crystalReportViewer1.ReportSource = r;
        }

    }
}
