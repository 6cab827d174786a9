/*
 * Builds printable FlowDocuments for three report families on top of ReportDocument: sale bills,
 * tax summaries and sale registers. Each layout reads its rows from Data, locating columns through
 * lists of candidate names, and reads its captions from named text objects. BillReport takes its
 * tax block from the Data of a tax subreport, so that subreport has to be opened and given data
 * before Render runs. TaxSummaryReport.Lines turns a tax table into labelled amount lines and a
 * grand total, and both the bill and the summary layouts use it.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace TORRAVIO.Reporting
{
    // Shared bill layout for the sale bills.
    public abstract class BillReport : ReportDocument
    {
        /// <summary>
        /// Set by the caller before rendering; the caption and QR block are printed only when this
        /// is non-null.
        /// </summary>
        public System.Windows.Media.ImageSource? UpiQr { get; set; }
        /// <summary>
        /// Extra label/value rows printed under the grand total, in the order they were added.
        /// </summary>
        public List<(string Label, string Value)> AfterTotal { get; } = new();
        public string UpiQrCaption { get; set; } = "";

        /// <summary>
        /// Per-bill switches that each BillReport subclass passes to RenderBill; the defaults show
        /// table and waiter and points but no customer.
        /// </summary>
        protected sealed class BillOptions
        {
            public string Caption = "TAX INVOICE";
            public string? SubCaption;
            public bool ShowCustomer = false;
            public bool ShowTableAndWaiter = true;
            public bool ShowPoints = true;
        }

        /// <summary>
        /// Goes through TextOf, so an unknown name gives an empty string and adds no text object.
        /// </summary>
        protected string T(string name) => LayoutHelpers.Clean(ReportDefinition.ReportObjects.TextOf(name));

        /// <summary>
        /// Tries the four names in order and returns the Data of the first subreport already opened
        /// under one of them; returns null when none was opened.
        /// </summary>
        protected System.Data.DataTable? TaxData
        {
            get
            {
                foreach (var n in new[] { "CrySubSaleTax.rpt", "CrySubSaleTax", "CrySub.rpt", "CrySub" })
                {
                    var s = Subreport(n);
                    if (s != null) return s.Data;
                }
                return null;
            }
        }

        /// <summary>
        /// Reads the clock on each access, so date and time are taken separately.
        /// </summary>
        protected System.DateTime PrintedAt => System.DateTime.Now;

        protected FlowDocument RenderBill(BillOptions o)
        {
            var doc = ReportStyles.NewDocument(PageWidth);
            string taxIdLabel = T("txtTaxIdLabel"); if (taxIdLabel.Length == 0) taxIdLabel = "GSTIN";
            string caption = T("txtDocTitle");
            if (caption.Length == 0) caption = o.Caption;
            // The address goes in raw through TextOf, without the Clean step that the other header
            // texts get.
            LayoutHelpers.CompanyHeader(doc, T("txtCompanyName"), ReportDefinition.ReportObjects.TextOf("txtAddress"), T("txtNumber"), T("GSTINNO"), 15, taxIdLabel);
            if (T("txtFssai").Length > 0)
                doc.Blocks.Add(LayoutHelpers.Centered($"FSSAI Lic. No : {T("txtFssai")}", 9.5));
            doc.Blocks.Add(LayoutHelpers.Banner(caption, 12));
            if (!string.IsNullOrEmpty(o.SubCaption))
                doc.Blocks.Add(LayoutHelpers.Centered($"** {o.SubCaption} **", 10.5, true, null, 2));

            string date = T("txtDate");
            if (date.Length == 0) date = PrintedAt.ToString("dd/MM/yyyy");
            string time = T("txtTime");
            if (time.Length == 0) time = PrintedAt.ToString("hh:mm tt");
            // When ShowTableAndWaiter is false, the second row keeps Time but blanks both the
            // Table label and its value.
            var meta = new List<(string, string, string, string)>
            {
                ("Bill No", T("txtBillNo"), "Date", date),
                (o.ShowTableAndWaiter ? "Table" : "", o.ShowTableAndWaiter ? T("txttablename") : "", "Time", time)
            };
            // The Waiter row still appears with the flag false if a waiter name is set.
            if (o.ShowTableAndWaiter || T("txtwaiterName").Length > 0)
                meta.Add(("Waiter", T("txtwaiterName"), "", ""));
            doc.Blocks.Add(LayoutHelpers.InfoGrid(meta));

            if (o.ShowCustomer)
            {
                // Empty address lines are skipped, so ("", "MG Road") gives just "MG Road".
                string address = string.Join(", ", new[] { T("txtAddressLine1"), T("txtAddressline2") }.Where(s => s.Length > 0));
                var customer = LayoutHelpers.LabelValue(new[] { ("Customer", T("SNCustomerNameOrMobile")), ("Mobile", T("txtContactNo")), ("Address", address) });
                // The separator and customer table are added only when the first row group of the
                // table has any rows.
                if (customer.RowGroups[0].Rows.Count > 0) { doc.Blocks.Add(LayoutHelpers.Dashed(1, 1)); doc.Blocks.Add(customer); }
            }

            // line items
            var table = Data;
            // Each Col result may be null when no candidate name matches; the column lambdas below
            // handle that.
            var cDesc = LayoutHelpers.Col(table, "Description", "ItemName", "Item");
            var cQty = LayoutHelpers.Col(table, "Qty", "Quantity");
            var cRate = LayoutHelpers.Col(table, "Rate", "Price");
            var cAmt = LayoutHelpers.Col(table, "Amount", "Total");
            // Uses the Amount or Total column when present; otherwise quantity times rate, e.g. 2
            // × 45 = 90.
            System.Func<DataRow, double> amount = r => cAmt != null ? LayoutHelpers.Num(r, cAmt) : LayoutHelpers.Num(r, cQty) * LayoutHelpers.Num(r, cRate);
            doc.Blocks.Add(LayoutHelpers.ItemTable(table, 0,
                new LayoutHelpers.ItemColumn("Item", r => LayoutHelpers.Str(r, cDesc), 4.6),
                new LayoutHelpers.ItemColumn("Qty", r => LayoutHelpers.Str(r, cQty), 1.1, right: true),
                new LayoutHelpers.ItemColumn("Rate", r => cRate == null ? "" : LayoutHelpers.Money(LayoutHelpers.Num(r, cRate)), 2, right: true),
                new LayoutHelpers.ItemColumn("Amount", r => LayoutHelpers.Money(amount(r)), 2.3, right: true)));
            // The subtotal is the same per-row amount summed, so it agrees with the Amount column
            // shown above.
            double subTotal = LayoutHelpers.Rows(table).Sum(amount), totalQty = LayoutHelpers.Sum(table, cQty);
            int itemCount = LayoutHelpers.Rows(table).Count();

            // tax block straight from the tax sub-table, grand total as the closing line
            var taxLines = TaxSummaryReport.Lines(TaxData, out string grand);
            // When the tax table already has a NET… or SUB… line, the bill's own Sub Total is left
            // out so the figure does not print twice.
            bool totalsInTax = taxLines.Any(l => l.Label.StartsWith("NET", System.StringComparison.OrdinalIgnoreCase) || l.Label.StartsWith("SUB", System.StringComparison.OrdinalIgnoreCase));
            var amounts = new List<(string, string, bool, double)> { ("Items: " + itemCount + "   Qty: " + LayoutHelpers.Qty(totalQty), "", false, 9.5) };
            if (!totalsInTax) amounts.Add(("Sub Total", LayoutHelpers.Money(subTotal), true, 0));
            amounts.AddRange(taxLines.Select(l => (l.Label, l.Amount, l.Bold, 0d)));
            doc.Blocks.Add(LayoutHelpers.Amounts(amounts));
            // Without a grand total from the tax table, the computed subtotal is printed as the
            // grand total.
            if (string.IsNullOrEmpty(grand)) grand = LayoutHelpers.Money(subTotal);
            doc.Blocks.Add(LayoutHelpers.DoubleRule());
            doc.Blocks.Add(LayoutHelpers.GrandTotal("GRAND TOTAL", grand));
            doc.Blocks.Add(LayoutHelpers.DoubleRule(1, 3));

            if (AfterTotal.Count > 0)
            {
                doc.Blocks.Add(LayoutHelpers.Amounts(AfterTotal.Select(a => (a.Label, a.Value, false, 0d)).ToList()));
                doc.Blocks.Add(LayoutHelpers.Dashed(3, 3));
            }
            if (UpiQr != null)
            {
                doc.Blocks.Add(LayoutHelpers.Centered(UpiQrCaption, 10));
                doc.Blocks.Add(new BlockUIContainer(new System.Windows.Controls.Image { Source = UpiQr, Width = 130, Height = 130, HorizontalAlignment = System.Windows.HorizontalAlignment.Center }));
                doc.Blocks.Add(LayoutHelpers.Dashed(3, 3));
            }
            if (o.ShowPoints)
            {
                var points = new List<(string, string, bool, double)>();
                // Captions come from Text5 and Text6, with a built-in default when those are
                // empty.
                if (T("txtReedem").Length > 0) points.Add((LayoutHelpers.Caption(T("Text5"), "Redeemed Points"), T("txtReedem"), false, 0));
                if (T("txtAmountPoints").Length > 0) points.Add((LayoutHelpers.Caption(T("Text6"), "Points Amount"), LayoutHelpers.MoneyText(T("txtAmountPoints")), false, 0));
                if (points.Count > 0) { doc.Blocks.Add(LayoutHelpers.Amounts(points)); doc.Blocks.Add(LayoutHelpers.Dashed(3, 3)); }
            }

            // footer
            string g1 = T("txtGuidLine1"), g2 = T("txtGuidLine2");
            if (g1.Length > 0) doc.Blocks.Add(LayoutHelpers.Centered(g1, 9.5));
            if (g2.Length > 0) doc.Blocks.Add(LayoutHelpers.Centered(g2, 9.5));
            // The default thank-you line is skipped when either guideline already contains "thank"
            // in any case, e.g. "Thanks for dining".
            if ((g1 + g2).IndexOf("thank", System.StringComparison.OrdinalIgnoreCase) < 0)
                doc.Blocks.Add(LayoutHelpers.Line("Thank You! Visit Again", 11, true, TextAlignment.Center, null, 4));
            return doc;
        }
    }

    // Shared layout for the tax summary reports: heading, tax rows, then the grand-total line.
    public abstract class TaxSummaryReport : ReportDocument
    {
        /// <summary>
        /// The grand total comes from the GrandTotal column, and the last non-empty value wins.
        /// Markup tags in TaxName set bold when a b tag is present and are replaced by spaces
        /// before Clean. Rows with neither a label nor an amount are dropped, and a row labelled
        /// GRAND TOTAL is held apart from the other lines.
        /// </summary>
        public static List<(string Label, string Amount, bool Bold)> Lines(DataTable? tax, out string grandTotal)
        {
            grandTotal = "";
            var lines = new List<(string, string, bool)>();
            var cLabel = LayoutHelpers.Col(tax, "TaxName");
            var cAmt = LayoutHelpers.Col(tax, "TaxAmount");
            var cGrand = LayoutHelpers.Col(tax, "GrandTotal");
            var grandMoney = "";
            foreach (var row in LayoutHelpers.Rows(tax))
            {
                string g = LayoutHelpers.Str(row, cGrand);
                if (g.Length > 0) grandTotal = g;
                string raw = LayoutHelpers.Str(row, cLabel);
                // For example, "<b>CGST 2.5%</b>" is bold, and its label is built from " CGST 2.5%
                // " through Clean.
                bool bold = System.Text.RegularExpressions.Regex.IsMatch(raw, @"</?b>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                string label = LayoutHelpers.Clean(System.Text.RegularExpressions.Regex.Replace(raw, @"</?\w+\s*/?>", " "));
                string amount = LayoutHelpers.Str(row, cAmt);
                if (label.Length == 0 && amount.Length == 0) continue;
                // The GRAND TOTAL row's amount is held back here; the end of the loop decides
                // whether it becomes the total or a closing line.
                if (label.Equals("GRAND TOTAL", System.StringComparison.OrdinalIgnoreCase) && amount.Length > 0)
                { grandMoney = LayoutHelpers.MoneyText(amount); continue; }
                double numeric;
                // A row is dropped when its amount is non-empty but either not a number or zero,
                // and its label is a service charge or ends in a case-sensitive "on 0" or "on
                // 0.00", e.g. "CGST on 0.00" with amount "0.00".
                if ((!double.TryParse(amount, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out numeric) || numeric == 0)
                    && amount.Length > 0
                    && (label.StartsWith("SERVICES CHGS", System.StringComparison.OrdinalIgnoreCase)
                        || System.Text.RegularExpressions.Regex.IsMatch(label, @"\bon\s+0(\.0+)?$")))
                    continue;
                // Any label containing TOTAL is bold as well, in addition to rows marked bold by
                // tags.
                bold |= !bold && label.IndexOf("TOTAL", System.StringComparison.OrdinalIgnoreCase) >= 0;
                lines.Add((label, LayoutHelpers.MoneyText(amount), bold));
            }
            // With no GrandTotal column value, the GRAND TOTAL row's amount becomes the total and
            // no line is added; when both exist, that row is appended as the last bold line.
            if (grandTotal.Length == 0) grandTotal = grandMoney;
            else if (grandMoney.Length > 0) lines.Add(("GRAND TOTAL", grandMoney, true));
            return lines;
        }

        protected FlowDocument RenderSummary()
        {
            var doc = ReportStyles.NewDocument(PageWidth);
            doc.Blocks.Add(LayoutHelpers.Banner(ReportTitle.ToUpperInvariant(), 11));
            string grand;
            // The summary treats its own Data as the tax table.
            var lines = Lines(Data, out grand);

            doc.Blocks.Add(LayoutHelpers.Amounts(lines.Select(l => (l.Label, l.Amount, l.Bold, 0d))));
            // The closing grand-total block is printed only when Lines found a grand total.
            if (grand.Length > 0)
            {
                doc.Blocks.Add(LayoutHelpers.DoubleRule());
                doc.Blocks.Add(LayoutHelpers.GrandTotal("GRAND TOTAL", grand, 13));
                doc.Blocks.Add(LayoutHelpers.DoubleRule(1, 2));
            }
            return doc;
        }
    }

    // Shared layout for the sale registers: heading, data grid, then the count and total lines.
    public abstract class RegisterReport : ReportDocument
    {
        // Header strings configured on the form (company name, period, subtitle).
        protected string T(string name) => LayoutHelpers.Clean(ReportDefinition.ReportObjects.TextOf(name));

        /// <summary>
        /// The five string parameters are the heading and the column and summary captions; Data
        /// gives the rows.
        /// </summary>
        protected FlowDocument RenderRegister(string heading, string noHeader, string dateHeader, string amountHeader, string countLabel, string totalLabel)
        {
            var doc = ReportStyles.NewDocument(PageWidth);
            var table = Data;
            var cNo = LayoutHelpers.Col(table, "Bill No", "BillNo", "KOT", "KOT No");
            var cDate = LayoutHelpers.Col(table, "Bill Date", "BillDate", "Date");
            var cAmt = LayoutHelpers.Col(table, "Grand Total", "GrandTotal", "Amount");
            // data rows only; total and empty rows are skipped
            System.Func<DataRow, bool> isData = r => !LayoutHelpers.Str(r, cNo).StartsWith("Total", System.StringComparison.OrdinalIgnoreCase)
                && (LayoutHelpers.Str(r, cNo).Length > 0 || LayoutHelpers.Str(r, cAmt).Length > 0);
            // Only the filtered rows count, so a "Total" row already in the data does not add to
            // the total.
            var data = LayoutHelpers.Rows(table).Where(isData).ToList();
            double total = data.Sum(r => LayoutHelpers.Num(r, cAmt));

            string company = T("txtCompanyName");
            if (company.Length > 0)
                doc.Blocks.Add(LayoutHelpers.Centered(company.ToUpperInvariant(), 17, bold: true));
            // The heading is printed smaller under a company name (13) than when it stands alone
            // (18).
            doc.Blocks.Add(LayoutHelpers.Centered(heading.ToUpperInvariant(), company.Length > 0 ? 13 : 18, bold: true, top: 2));
            string subTitle = T("Text6");
            if (subTitle.Length > 0)
                doc.Blocks.Add(LayoutHelpers.Centered(subTitle, 12, color: LayoutHelpers.Muted, top: 0));
            if (T("txtmonth").Length > 0)
                doc.Blocks.Add(LayoutHelpers.Centered(T("txtmonth"), 12, bold: true, top: 0));
            doc.Blocks.Add(LayoutHelpers.Line($"Printed on {System.DateTime.Now:dd/MM/yyyy hh:mm tt}", 9.5, false, TextAlignment.Right, LayoutHelpers.Muted, 6));
            doc.Blocks.Add(LayoutHelpers.Solid(1.5, 2, 0));

            // A captured counter that grows by one on each call of the Sr. lambda, so numbering
            // follows the order in which RegisterGrid evaluates that column.
            int i = 0;
            var columns = new List<LayoutHelpers.ItemColumn>
            {
                new LayoutHelpers.ItemColumn("Sr.", r => (++i).ToString(), 0.6, right: true),
                new LayoutHelpers.ItemColumn(noHeader, r => LayoutHelpers.Str(r, cNo), 2),
                new LayoutHelpers.ItemColumn(dateHeader, r => LayoutHelpers.Str(r, cDate), 2),
                new LayoutHelpers.ItemColumn(amountHeader, r => LayoutHelpers.Money(LayoutHelpers.Num(r, cAmt)), 2, right: true)
            };
            // A positive count in txtnoBill overrides the number of data rows; an empty or
            // non-numeric value falls back to the row count.
            string count = LayoutHelpers.TryNum(T("txtnoBill"), out double declared) && declared > 0 ? LayoutHelpers.Qty(declared) : data.Count.ToString();
            // A non-zero total in txtTotalGrand overrides the sum of the data rows.
            string totalMoney = LayoutHelpers.TryNum(T("txtTotalGrand"), out double declaredTotal) && declaredTotal != 0 ? LayoutHelpers.Money(declaredTotal) : LayoutHelpers.Money(total);
            // The footer drops "Total " from the count label, e.g. "Total Bills" with 12 rows
            // gives "Bills: 12".
            doc.Blocks.Add(LayoutHelpers.RegisterGrid(table, columns, isData, new[] { "", "Total", countLabel.Replace("Total ", "") + ": " + count, totalMoney }));

            // Three star columns in a ratio of 1 : 0.45 : 0.35, with an empty first cell, push the
            // label and value to the right side.
            var summary = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 0), FontSize = 12.5 };
            summary.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            summary.Columns.Add(new TableColumn { Width = new GridLength(0.45, GridUnitType.Star) });
            summary.Columns.Add(new TableColumn { Width = new GridLength(0.35, GridUnitType.Star) });
            var rowGroup = new TableRowGroup();
            // Two bold rows: the count, then the total, with the same values as the grid footer.
            foreach (var (label, value) in new[] { (countLabel, count), (totalLabel, totalMoney) })
            {
                var row = new TableRow { FontWeight = FontWeights.Bold };
                row.Cells.Add(new TableCell(new Paragraph()));
                row.Cells.Add(new TableCell(new Paragraph(new Run(label + " :")) { Margin = new Thickness(0, 1, 0, 1) }));
                row.Cells.Add(new TableCell(new Paragraph(new Run(value)) { Margin = new Thickness(0, 1, 0, 1), TextAlignment = TextAlignment.Right }));
                rowGroup.Rows.Add(row);
            }
            summary.RowGroups.Add(rowGroup);
            doc.Blocks.Add(summary);
            return doc;
        }
    }
}
