/*
 * Builds the WPF flow-content pieces that reports are assembled from: callers start with
 * NewDocument and then add headings, rules, key/value tables and data grids as blocks. Grid turns
 * a DataTable into a header row plus one body row per live data row, using a tuple per column for
 * caption, source column, star width, alignment and format. Grid and First both send cell values
 * through Format, which handles null, DBNull, format strings and dates. Sum and Grid both skip
 * deleted rows.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TORRAVIO.Reporting
{
    /// <summary>
    /// Shared building blocks for report documents: page sizes, styles, tables,
    /// key/value lines and dotted separators.
    /// </summary>
    public static class ReportStyles
    {
        /// <summary>80 mm receipt paper width (device-independent pixels).</summary>
        public const double ReceiptWidth = 290d;
        /// <summary>58 mm receipt paper (small variant).</summary>
        public const double Receipt58Width = 181d;
        /// <summary>A4 portrait width (96 DPI).</summary>
        public const double A4Width = 793.7;
        /// <summary>A4 portrait height (96 DPI).</summary>
        public const double A4Height = 1122.5;

        /// <summary>A document sized for a print page.</summary>
        public static FlowDocument NewDocument(double width)
        {
            // Thermal widths use a narrow margin AND a monospace font.
            bool thermal = width < A4Width;
            // Any width below A4 counts as thermal, so ReceiptWidth (290) gets the 8/6 padding and
            // monospace font, while exactly A4Width (793.7) gets 40 padding and Segoe UI. An
            // infinite ColumnWidth keeps the content in one column across the page instead of
            // letting FlowDocument split it into several.
            return new FlowDocument
            {
                PageWidth = width,
                ColumnWidth = double.PositiveInfinity,
                PagePadding = thermal ? new Thickness(8, 6, 8, 6) : new Thickness(40),
                FontFamily = new FontFamily(thermal ? "Consolas, Segoe UI" : "Segoe UI"),
                FontSize = thermal ? 10.5 : 11.5,
                Background = Brushes.White,
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Left,
            };
        }

        /// <summary>A plain text line in a paragraph.</summary>
        public static Paragraph Text(string text, double size = 0, bool bold = false,
            TextAlignment align = TextAlignment.Left, double marginBottom = 0)
        {
            // A null text becomes an empty run, so callers can pass values that may be missing.
            Paragraph result = new Paragraph(new Run(text ?? ""))
            {
                Margin = new Thickness(0, 0, 0, marginBottom),
                TextAlignment = align,
            };
            // A size of zero or less leaves the font size inherited from the document (10.5 or
            // 11.5).
            if (size > 0)
                result.FontSize = size;
            if (bold)
                result.FontWeight = FontWeights.Bold;
            return result;
        }

        /// <summary>Centered text line — the usual report heading.</summary>
        public static Paragraph Center(string text, double size = 0, bool bold = false)
        {
            return Text(text, size, bold, TextAlignment.Center);
        }

        /// <summary>A horizontal rule (solid or dotted) - the report's cut/fold divider.</summary>
        public static BlockUIContainer Rule(bool dashed = true)
        {
            // The dash array is in multiples of the stroke thickness, so a dashed rule draws 3
            // units and then leaves a 2 unit gap.
            var line = new System.Windows.Shapes.Rectangle
            {
                Height = 1,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                StrokeDashArray = dashed ? new DoubleCollection { 3, 2 } : null,
                SnapsToDevicePixels = true,
            };
            return new BlockUIContainer(line) { Margin = new Thickness(0, 3, 0, 3) };
        }

        /// <summary>Two-column label/value block (e.g. "Invoice No:" — right-aligned value).</summary>
        public static Table KeyValue(params (string Key, string Value, bool Bold)[] rows)
        {
            Table table = new Table { CellSpacing = 0 };
            table.Margin = new Thickness(0);
            // The star key column takes whatever width is left after the Auto value column has
            // sized itself to its widest value, so every value ends on the same right edge.
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = GridLength.Auto });
            TableRowGroup group = new TableRowGroup();
            foreach ((string keyText, string valueText, bool bold) in rows)
            {
                TableRow row = new TableRow();
                var keyParagraph = new Paragraph(new Run(keyText)) { Margin = new Thickness(0) };
                TableCell keyCell = new TableCell(keyParagraph);
                var valueParagraph = new Paragraph(new Run(valueText)) { Margin = new Thickness(0), TextAlignment = TextAlignment.Right };
                TableCell valueCell = new TableCell(valueParagraph);
                // Bold is set on both cells so that label and value are emphasised together, for
                // example on a totals line.
                if (bold)
                {
                    keyCell.FontWeight = FontWeights.Bold;
                    valueCell.FontWeight = FontWeights.Bold;
                }
                row.Cells.Add(keyCell);
                row.Cells.Add(valueCell);
                group.Rows.Add(row);
            }
            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// A column grid from a result table. <paramref name="columns"/> is the
        /// per-column layout (header caption, data column name, relative width,
        /// right-align flag, optional format).
        /// </summary>
        public static Table Grid(DataTable data,
            params (string Caption, string Column, double Width, bool Right, string Format)[] columns)
        {
            Table table = new Table { CellSpacing = 0 };
            table.Margin = new Thickness(0, 2, 0, 2);
            foreach (var column in columns)
            {
                // Widths are relative star shares: widths 1 and 2 give the columns one third and
                // two thirds of the table.
                table.Columns.Add(new TableColumn { Width = new GridLength(column.Width, GridUnitType.Star) });
            }
            // header
            TableRowGroup header = new TableRowGroup();
            TableRow headerRow = new TableRow { FontWeight = FontWeights.Bold };
            foreach (var column in columns)
            {
                // Each header cell gets a 0.8 bottom border, which together forms the line under
                // the header row.
                headerRow.Cells.Add(new TableCell(new Paragraph(new Run(column.Caption))
                {
                    Margin = new Thickness(0, 0, 2, 2),
                    TextAlignment = column.Right ? TextAlignment.Right : TextAlignment.Left,
                })
                { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 0.8) });
            }
            header.Rows.Add(headerRow);
            table.RowGroups.Add(header);
            // body
            TableRowGroup body = new TableRowGroup();
            // A null table still yields a header-only grid.
            if (data != null)
            foreach (DataRow dataRow in data.Rows)
            {
                // Reading the values of a deleted DataRow throws, so deleted rows are skipped
                // instead of printed.
                if (dataRow.RowState == DataRowState.Deleted)
                    continue;
                TableRow row = new TableRow();
                foreach (var column in columns)
                {
                    // A null or unknown column name gives an empty cell, so each row keeps one
                    // cell per layout column.
                    string text = column.Column != null && data.Columns.Contains(column.Column)
                        ? Format(dataRow[column.Column], column.Format)
                        : "";
                    row.Cells.Add(new TableCell(new Paragraph(new Run(text))
                    {
                        Margin = new Thickness(0, 1, 2, 1),
                        TextAlignment = column.Right ? TextAlignment.Right : TextAlignment.Left,
                    }));
                }
                body.Rows.Add(row);
            }
            table.RowGroups.Add(body);
            return table;
        }

        /// <summary>
        /// Formats one cell value for a known format string: the "C2"/"C"/"N2" letter
        /// formats, date strings ("dd/MM/yyyy") and plain text. Null renders empty.
        /// </summary>
        public static string Format(object value, string format = null)
        {
            // DBNull is treated like null so that empty database fields print as blank.
            if (value == null || value is DBNull)
                return "";
            if (!string.IsNullOrEmpty(format))
            {
                // When a format is given, any IFormattable value, DateTime included, uses it
                // directly; strings are not IFormattable and go on to the parse below.
                if (value is IFormattable numeric)
                    return numeric.ToString(format, CultureInfo.CurrentCulture);
                // Text that parses as a number is formatted like one: in an en-US culture "12.5"
                // with "N2" gives "12.50". Text that does not parse falls through to the
                // plain-text return.
                if (double.TryParse(Convert.ToString(value, CultureInfo.CurrentCulture),
                    NumberStyles.Any, CultureInfo.CurrentCulture, out double number))
                    return number.ToString(format, CultureInfo.CurrentCulture);
            }
            // Only reached when there is no format or the value could not be formatted above. A
            // date with no time part prints as day/month/year, and one with a time adds a 12-hour
            // clock with AM/PM.
            if (value is DateTime date)
                return date.TimeOfDay == TimeSpan.Zero ? date.ToString("dd/MM/yyyy") : date.ToString("dd/MM/yyyy hh:mm tt");
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        /// <summary>Sum of a numeric column.</summary>
        public static double Sum(DataTable data, string column)
        {
            double total = 0;
            // A missing table or column gives a total of 0, not an exception.
            if (data == null || !data.Columns.Contains(column))
                return 0;
            foreach (DataRow row in data.Rows)
            {
                // Each value is parsed from its text form, so null fields (empty text) and
                // non-numeric text are skipped: rows "3", "" and "4.5" sum to 7.5.
                if (row.RowState != DataRowState.Deleted && double.TryParse(
                    Convert.ToString(row[column], CultureInfo.CurrentCulture),
                    NumberStyles.Any, CultureInfo.CurrentCulture, out double value))
                    total += value;
            }
            return total;
        }

        /// <summary>First value of a column (report header).</summary>
        public static string First(DataTable data, string column)
        {
            // With no rows or no such column the result is empty text, so a header line shows
            // blank rather than failing.
            if (data == null || data.Rows.Count == 0 || !data.Columns.Contains(column))
                return "";
            // The null format means dates come out in the day/month/year form and everything else
            // as its plain text.
            return Format(data.Rows[0][column], null);
        }
    }
}
