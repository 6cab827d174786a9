using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace TORRAVIO.Reporting
{
    /// <summary>
    /// Ad-hoc report for operator views that are plain result grids and
    /// have no designed report of their own: title + every column (headers
    /// derived from the result set).
    /// </summary>
    public class GenericTableReport : ReportDocument
    {
        private readonly string _title;

        public GenericTableReport(string title)
        {
            _title = title;
        }

        public override string ReportTitle => _title;
        public override double PageWidth => ReportStyles.A4Width;

        public override FlowDocument Render()
        {
            var doc = ReportStyles.NewDocument(PageWidth);
            doc.Blocks.Add(ReportStyles.Center(ReportTitle, 16, true));
            // Every column is shown at equal width, with the column name as its header; only
            // double and decimal columns are right-aligned.
            var columns = this.Data.Columns.Cast<DataColumn>()
                .Select(c => (Caption: c.ColumnName, Column: c.ColumnName, Width: 1.0,
                              Right: c.DataType == typeof(double) || c.DataType == typeof(decimal), Format: (string)null))
                .ToArray();
            // A result with no columns prints the title alone.
            if (columns.Length > 0)
                doc.Blocks.Add(ReportStyles.Grid(this.Data, columns));
            return doc;
        }
    }
}
