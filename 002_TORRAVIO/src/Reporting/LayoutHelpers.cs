/*
 * Turns DataTable contents into WPF FlowDocument blocks for narrow receipt-style printouts. The
 * data helpers read only rows that are not deleted or detached. They pick the first existing
 * column from a list of candidate names and turn cell text into numbers, giving empty text or zero
 * instead of throwing. Money, MoneyText and Qty write numbers in invariant form so a value stays
 * inside one table cell. The block builders return paragraphs, rules, banners and tables that
 * share the static brushes and the private Cell, GridCell and Bar helpers; callers add them to
 * their own FlowDocument in order, while CompanyHeader appends straight to the document it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TORRAVIO.Reporting
{
    /// <summary>Shared building blocks for the thermal layouts — kept self-contained so the layout classes stay focused.</summary>
    public static class LayoutHelpers
    {
        /// <summary>
        /// One column of ItemTable or RegisterGrid: its heading, a delegate that makes the cell
        /// text from a row, a star width and an alignment flag. Both tables catch any exception
        /// thrown by the delegate and print an empty cell for that row.
        /// </summary>
        public sealed class ItemColumn
        {
            public ItemColumn(string header, Func<DataRow, string> value, double width, bool right = false)
            { Header = header; Value = value; Width = width; Right = right; }
            public string Header { get; }
            public Func<DataRow, string> Value { get; }
            public double Width { get; }   // star weight across the 48mm print width
            /// <summary>
            /// Right-aligns the header, body and RegisterGrid totals cells of this column; in
            /// ItemTable it also drops the 3-unit right margin that left-aligned body cells get.
            /// </summary>
            public bool Right { get; }
        }

        // ------------------------------------------------------------------ data

        public static IEnumerable<DataRow> Rows(DataTable? table)
        {
            // A null table yields no rows, so Sum gives 0 and the tables print only their
            // headings, rules or "No records" row.
            if (table == null) yield break;
            // Deleted rows are skipped because reading their current values throws in ADO.NET.
            foreach (DataRow r in table.Rows)
                if (r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached) yield return r;
        }

        /// <summary>First column of <paramref name="table"/> matching any of the candidate names.</summary>
        public static string? Col(DataTable? table, params string[] names)
        {
            // With a null table no candidate can match, so callers get null, which Str, Num and
            // Sum all treat as a missing column.
            if (table == null) return null;
            // Candidates are tried in the order given and the first present wins; the table's own
            // ColumnName is returned, so its spelling is what later lookups use.
            foreach (string n in names)
                if (table.Columns.Contains(n)) return table.Columns[n]!.ColumnName;
            return null;
        }

        /// <summary>
        /// Gives "" for a null row, a null column name or a column the row's table lacks, so
        /// layouts can ask for optional fields without checking first.
        /// </summary>
        public static string Str(DataRow? row, string? column)
        {
            if (row == null || column == null || !row.Table.Columns.Contains(column)) return "";
            // A null result or any exception from formatting also becomes "", and the text is
            // trimmed.
            try { return (ReportStyles.Format(row[column], null) ?? "").Trim(); }
            catch { return ""; }
        }

        /// <summary>The value as a number — currency prefix, thousands separators and trailing text are ignored.</summary>
        public static bool TryNum(string? text, out double value)
        {
            // Reset first so a false result always leaves 0 in value.
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // "Rs." is removed before "Rs" so no stray dot is left behind, e.g. "Rs. 1,250.50"
            // becomes "1,250.50".
            string clean = text!.Trim().Replace("Rs.", "").Replace("Rs", "").Replace("₹", "").Trim();
            // The current culture is tried first, then the invariant culture; NumberStyles.Any
            // accepts thousands separators, signs and the culture's currency symbol.
            return double.TryParse(clean, NumberStyles.Any, CultureInfo.CurrentCulture, out value)
                || double.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Missing or unparseable cells count as 0, so Sum adds them as nothing instead of failing.
        /// </summary>
        public static double Num(DataRow? row, string? column) => TryNum(Str(row, column), out double v) ? v : 0;

        /// <summary>
        /// A null column gives 0 without touching the rows; otherwise every row Rows yields adds
        /// its Num value.
        /// </summary>
        public static double Sum(DataTable? table, string? column) => column == null ? 0 : Rows(table).Sum(r => Num(r, column));

        /// <summary>A number in plain invariant form — no currency symbol, no thousands separators. Safe inside a table cell, where a thousands comma would split the value across columns.</summary>
        public static string Money(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        // Money with the thousands comma removed — safe inside a table cell.
        public static string MoneyText(string? text) => TryNum(text, out double v) ? Money(v) : (text ?? "").Trim();

        /// <summary>
        /// Whole quantities print with no decimals and fractions with at most two: 3 gives "3", 2.5
        /// gives "2.5", 1.234 gives "1.23".
        /// </summary>
        public static string Qty(double q) => q.ToString(q % 1 == 0 ? "0" : "0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Collapses every run of whitespace, including line breaks, to one space, so "  A\n  B "
        /// becomes "A B".
        /// </summary>
        public static string Clean(string? text) => Regex.Replace(text ?? "", @"\s+", " ").Trim();

        /// <summary>
        /// Gives a label with no trailing separator so the layout can add its own.
        /// </summary>
        public static string Caption(string? text, string fallback)
        {
            // Trailing colons, spaces and hyphens are stripped, so "Bill No :-" becomes "Bill No";
            // an empty result falls back.
            string c = Clean(text).TrimEnd(':', ' ', '-');
            return c.Length > 0 ? c : fallback;
        }

        // ------------------------------------------------------------- blocks

        public static readonly Brush Ink = Brushes.Black;
        /// <summary>
        /// Used for the "No records" text in RegisterGrid.
        /// </summary>
        public static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

        // The repeated-header grids share these so every report reads the same way when tallied by hand.
        public static readonly Brush HeaderFill = new SolidColorBrush(Color.FromRgb(0xE8, 0xEA, 0xED));
        /// <summary>
        /// Background of every second body row in RegisterGrid.
        /// </summary>
        public static readonly Brush StripeFill = new SolidColorBrush(Color.FromRgb(0xF6, 0xF7, 0xF8));
        /// <summary>
        /// Border colour of the RegisterGrid table and each of its cells.
        /// </summary>
        public static readonly Brush GridLine = new SolidColorBrush(Color.FromRgb(0xB0, 0xB4, 0xBA));

        /// <summary>
        /// Size 0 and a null foreground keep the inherited font size and colour; null text prints
        /// as an empty line.
        /// </summary>
        public static Paragraph Line(string text, double size = 0, bool bold = false,
            TextAlignment align = TextAlignment.Left, Brush? foreground = null, double top = 0, double bottom = 0)
        {
            var p = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0, top, 0, bottom), TextAlignment = align };
            if (size > 0) p.FontSize = size;
            if (bold) p.FontWeight = FontWeights.Bold;
            if (foreground != null) p.Foreground = foreground;
            return p;
        }

        /// <summary>
        /// The spacing parameters come as bottom then top, the reverse of Line, so positional
        /// callers must pass them in this order.
        /// </summary>
        public static Paragraph Centered(string text, double size = 0, bool bold = false, Brush? color = null, double bottom = 0, double top = 0)
            => Line(text, size, bold, TextAlignment.Center, color, top, bottom);

        /// <summary>A full-width dashed rule — the thermal "separator line".</summary>
        public static BlockUIContainer Dashed(double top = 3, double bottom = 3) => RuleBlock(dashed: true, thickness: 1, top, bottom);

        /// <summary>
        /// Same slot and clipping as Dashed, with a chosen stroke thickness.
        /// </summary>
        public static BlockUIContainer Solid(double thickness = 1, double top = 3, double bottom = 3) => RuleBlock(dashed: false, thickness, top, bottom);

        /// <summary>A double solid rule — two thin lines with a small gap between them.</summary>
        public static BlockUIContainer DoubleRule(double top = 3, double bottom = 3)
        {
            // Two 1-unit bars stacked with a 2-unit empty Border between them give the double
            // line.
            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(Bar(dashed: false, thickness: 1));
            stack.Children.Add(new System.Windows.Controls.Border { Height = 2 });
            stack.Children.Add(Bar(dashed: false, thickness: 1));
            return new BlockUIContainer(stack) { Margin = new Thickness(0, top, 0, bottom) };
        }

        /// <summary>
        /// The margin sits on the block, so top and bottom spacing do not change the bar's own
        /// height.
        /// </summary>
        private static BlockUIContainer RuleBlock(bool dashed, double thickness, double top, double bottom)
            => new BlockUIContainer(Bar(dashed, thickness)) { Margin = new Thickness(0, top, 0, bottom) };

        private static UIElement Bar(bool dashed, double thickness)
        {
            // The line is drawn 4000 units long so it reaches across any page width; Stretch None
            // stops it scaling, and its centre sits at half the thickness so the stroke fits its
            // Height. Dashes use a 3-on, 2-off pattern in multiples of the stroke thickness.
            var line = new Line { X1 = 0, Y1 = thickness / 2, X2 = 4000, Y2 = thickness / 2, Stroke = Ink, StrokeThickness = thickness,
                StrokeDashArray = dashed ? new DoubleCollection { 3, 2 } : null, SnapsToDevicePixels = true, Stretch = System.Windows.Media.Stretch.None,
                ClipToBounds = true, Height = thickness, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Clip the line to its own slot so a wide sheet can NEVER push the ruler past the page margin — a
            // rule that bleeds off the paper is half a character wide and looks like two short lines.
            return new System.Windows.Controls.Border { Child = line, ClipToBounds = true, Height = thickness };
        }

        /// <summary>The section banner ("SALES SUMMARY"). Inverted = black ink bar with white text.</summary>
        public static Paragraph Banner(string text, double size, bool inverted = true)
        {
            // Padding and margin are fixed so every banner takes the same vertical space whichever
            // style is chosen.
            var p = new Paragraph(new Run(text ?? "")) { TextAlignment = TextAlignment.Center, FontSize = size, FontWeight = FontWeights.Bold,
                Padding = new Thickness(2, 1, 2, 1), Margin = new Thickness(0, 3, 0, 3) };
            // The non-inverted style draws only a top and bottom border instead of filling the
            // bar.
            if (inverted) { p.Background = Ink; p.Foreground = Brushes.White; }
            else { p.BorderBrush = Ink; p.BorderThickness = new Thickness(0, 1, 0, 1); }
            return p;
        }

        /// <summary>The outlet identity block. <paramref name="taxIdLabel"/> is the caption printed before the tax id.</summary>
        public static void CompanyHeader(FlowDocument doc, string? name, string? address, string? phone, string? gstin,
            double nameSize = 15, string taxIdLabel = "GSTIN")
        {
            // Each part is printed only when it is not blank, so missing details leave no empty
            // line; the name is cleaned and upper-cased.
            if (!string.IsNullOrWhiteSpace(name)) doc.Blocks.Add(Centered(Clean(name).ToUpperInvariant(), nameSize, bold: true, bottom: 1));
            // Carriage returns are removed so CRLF and LF addresses split the same way; each
            // non-blank line becomes its own centered paragraph.
            if (!string.IsNullOrWhiteSpace(address))
                foreach (string line in (address ?? "").Replace("\r", "").Split('\n').Select(Clean).Where(s => s.Length > 0))
                    doc.Blocks.Add(Centered(line, 9.5));
            if (!string.IsNullOrWhiteSpace(phone)) doc.Blocks.Add(Centered("Ph : " + Clean(phone), 9.5));
            // The tax id line is bold, with the caller's label before it.
            if (!string.IsNullOrWhiteSpace(gstin)) doc.Blocks.Add(Centered(taxIdLabel + " : " + Clean(gstin), 9.5, bold: true));
        }

        /// <summary>
        /// Shared by InfoGrid, LabelValue, ItemTable and Amounts; size 0 keeps the inherited font
        /// size.
        /// </summary>
        private static TableCell Cell(string text, TextAlignment align = TextAlignment.Left, bool bold = false, double size = 0, int span = 1)
        {
            var p = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0, .5, 0, .5), TextAlignment = align };
            var cell = new TableCell(p) { ColumnSpan = span };
            if (bold) cell.FontWeight = FontWeights.Bold;
            if (size > 0) cell.FontSize = size;
            return cell;
        }

        /// <summary>Two label/value pairs across a row; a row with neither value is skipped.</summary>
        public static Table InfoGrid(IEnumerable<(string label, string value, string label2, string value2)> rows, double size = 0)
        {
            // Two columns at 1.25 to 1, giving the left pair more room.
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 1, 0, 1) };
            if (size > 0) table.FontSize = size;
            table.Columns.Add(new TableColumn { Width = new GridLength(1.25, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
            var group = new TableRowGroup();
            foreach (var (l, v, l2, v2) in rows)
            {
                // A label is printed only when its value is non-blank, so a row with one value
                // leaves the other side empty.
                bool left = !string.IsNullOrWhiteSpace(v), right = !string.IsNullOrWhiteSpace(v2);
                if (!left && !right) continue;
                var row = new TableRow();
                row.Cells.Add(Pair(left ? l : "", left ? v : "", TextAlignment.Left));
                row.Cells.Add(Pair(right ? l2 : "", right ? v2 : "", TextAlignment.Right));
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// Writes "label: " in plain text and then the value in bold; an empty label or value is
        /// left out.
        /// </summary>
        private static TableCell Pair(string label, string value, TextAlignment align)
        {
            var p = new Paragraph { Margin = new Thickness(0, .5, 0, .5), TextAlignment = align };
            if (!string.IsNullOrEmpty(label)) p.Inlines.Add(new Run(label + ": "));
            if (!string.IsNullOrEmpty(value)) p.Inlines.Add(new Bold(new Run(value)));
            return new TableCell(p);
        }

        /// <summary>A two-column label/value grid.</summary>
        public static Table LabelValue(IEnumerable<(string label, string value)> rows, double size = 0)
        {
            // The value column is 3.2 times as wide as the label column.
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 1, 0, 1) };
            if (size > 0) table.FontSize = size;
            table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(3.2, GridUnitType.Star) });
            var group = new TableRowGroup();
            foreach (var (l, v) in rows)
            {
                // Rows with a blank value are dropped, so optional fields need no checks by the
                // caller.
                if (string.IsNullOrWhiteSpace(v)) continue;
                var row = new TableRow();
                // The label is used as given with " :" appended, so a label already ending in a
                // colon prints both.
                row.Cells.Add(Cell(l + " :", TextAlignment.Left));
                row.Cells.Add(Cell(Clean(v), TextAlignment.Left, bold: true));
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>The outlet item grid: dashed rules around the column headings and below the last line, one row per line and right-aligned columns flagged <see cref="ItemColumn.Right"/>.</summary>
        public static Table ItemTable(DataTable data, double bodySize, params ItemColumn[] columns)
        {
            // All rows share one row group: dashed rule, bold headings, dashed rule, one row per
            // data row, then a closing dashed rule.
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
            foreach (var c in columns) table.Columns.Add(new TableColumn { Width = new GridLength(c.Width, GridUnitType.Star) });
            var group = new TableRowGroup();
            group.Rows.Add(RuleRow(columns.Length, dashed: true));
            var head = new TableRow { FontWeight = FontWeights.Bold };
            foreach (var c in columns) head.Cells.Add(Cell(c.Header, c.Right ? TextAlignment.Right : TextAlignment.Left));
            group.Rows.Add(head);
            group.Rows.Add(RuleRow(columns.Length, dashed: true));
            foreach (DataRow r in Rows(data))
            {
                var row = new TableRow();
                // The body size applies only to data rows; headings keep the table's inherited
                // size.
                if (bodySize > 0) row.FontSize = bodySize;
                foreach (var c in columns)
                {
                    // A throwing value delegate blanks just this cell, so one bad row does not
                    // stop the whole print.
                    string v; try { v = c.Value(r) ?? ""; } catch { v = ""; }
                    // Left-aligned cells get a 3-unit right margin so neighbouring text columns do
                    // not run together; right-aligned cells stay flush to the edge.
                    var cell = Cell(v, c.Right ? TextAlignment.Right : TextAlignment.Left);
                    ((Paragraph)cell.Blocks.FirstBlock).Margin = new Thickness(0, 1, c.Right ? 0 : 3, 1);
                    row.Cells.Add(cell);
                }
                group.Rows.Add(row);
            }
            group.Rows.Add(RuleRow(columns.Length, dashed: true));
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// One cell spans every column so the rule runs across the full table width.
        /// </summary>
        private static TableRow RuleRow(int span, bool dashed)
        {
            var row = new TableRow();
            row.Cells.Add(new TableCell(dashed ? Dashed(2, 2) : Solid(1, 2, 2)) { ColumnSpan = span });
            return row;
        }

        /// <summary>Label and amount on the same line — the suppliers and summary sections.</summary>
        public static Table Amounts(IEnumerable<(string label, string amount, bool bold, double size)> rows)
            => Amounts(rows, 3.4, 1.3);

        /// <summary>A statement-closing line — the bill total. <paramref name="label"/> carries any qualifier ("GRAND TOTAL (incl. Service Charge)").</summary>
        public static Table GrandTotal(string label, string amount, double size = 0)
            => Amounts(new[] { (label, "Rs. " + MoneyText(amount), true, size) }, 1.0, 1.15);

        /// <summary>
        /// Labels are left-aligned and amounts right-aligned at the given star widths. The other
        /// overload uses 3.4 to 1.3, and GrandTotal uses 1.0 to 1.15 after adding "Rs. " and
        /// normalising the amount, so "1,250.5" prints as "Rs. 1250.50" when the current culture
        /// uses a comma for thousands.
        /// </summary>
        public static Table Amounts(IEnumerable<(string label, string amount, bool bold, double size)> rows,
            double labelWidth, double amountWidth)
        {
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 1, 0, 1) };
            table.Columns.Add(new TableColumn { Width = new GridLength(labelWidth, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(amountWidth, GridUnitType.Star) });
            var group = new TableRowGroup();
            foreach (var (label, amount, bold, size) in rows)
            {
                var row = new TableRow();
                // Unlike InfoGrid and LabelValue, no row is skipped here; an empty amount still
                // prints its label.
                row.Cells.Add(Cell(label, TextAlignment.Left, bold, size));
                row.Cells.Add(Cell(amount, TextAlignment.Right, bold, size));
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>A grid with a shaded header row — the per-outlet tally shape. <paramref name="include"/>
        /// decides which source rows to print; <paramref name="totals"/> adds a closing row.</summary>
        public static Table RegisterGrid(DataTable data, IList<ItemColumn> columns, Func<DataRow, bool>? include, string[] totals)
        {
            // The outer border frames the grid, while each cell draws only its own right and
            // bottom lines.
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 6, 0, 6),
                BorderBrush = GridLine, BorderThickness = new Thickness(0.75) };
            foreach (var c in columns) table.Columns.Add(new TableColumn { Width = new GridLength(c.Width, GridUnitType.Star) });

            // The heading row has its own row group, ahead of the body and the optional footer.
            var head = new TableRowGroup();
            var hr = new TableRow { Background = HeaderFill, FontWeight = FontWeights.Bold };
            foreach (var c in columns) hr.Cells.Add(GridCell(c.Header, c.Right));
            head.Rows.Add(hr);
            table.RowGroups.Add(head);

            var body = new TableRowGroup();
            // n counts only printed rows, so striping and the empty check ignore rows that include
            // rejects.
            int n = 0;
            foreach (DataRow r in Rows(data))
            {
                // A null filter prints every row.
                if (include != null && !include(r)) continue;
                var row = new TableRow();
                // Because of the post-increment the first printed row is plain and the second,
                // fourth and so on are shaded.
                if (n++ % 2 == 1) row.Background = StripeFill;
                foreach (var c in columns)
                {
                    string v; try { v = c.Value(r) ?? ""; } catch { v = ""; }
                    row.Cells.Add(GridCell(v, c.Right));
                }
                body.Rows.Add(row);
            }
            // When nothing was printed, a single muted, centered "No records" row spans all
            // columns so the grid never appears empty.
            if (n == 0)
            {
                var empty = new TableRow();
                var cell = GridCell("No records", false);
                cell.ColumnSpan = columns.Count;
                cell.TextAlignment = TextAlignment.Center;
                cell.Foreground = Muted;
                empty.Cells.Add(cell);
                body.Rows.Add(empty);
            }
            table.RowGroups.Add(body);

            // A null totals array adds no footer.
            if (totals != null)
            {
                var foot = new TableRowGroup();
                var fr = new TableRow { Background = HeaderFill, FontWeight = FontWeights.Bold };
                // Missing totals entries print as empty cells and extra ones are ignored: with
                // four columns and { "Total", "", "12" } the fourth cell is blank.
                for (int i = 0; i < columns.Count; i++) fr.Cells.Add(GridCell(i < totals.Length ? totals[i] : "", columns[i].Right));
                foot.Rows.Add(fr);
                table.RowGroups.Add(foot);
            }
            return table;
        }

        /// <summary>
        /// Zero paragraph margin leaves spacing to the cell padding.
        /// </summary>
        private static TableCell GridCell(string text, bool right)
            => new TableCell(new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0) })
            {
                // Only the right and bottom borders are drawn, so neighbouring cells do not double
                // their shared lines.
                Padding = new Thickness(6, 3, 6, 3),
                TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                BorderBrush = GridLine,
                BorderThickness = new Thickness(0, 0, 0.5, 0.5)
            };
    }
}
