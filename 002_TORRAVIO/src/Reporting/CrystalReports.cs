/*
 * Holds what a report needs before rendering: text objects looked up by name, a data table,
 * parameters, print options and subreports created once per name through ReportFactory. Subclasses
 * supply the title and a Render method that builds a FlowDocument. PrintToPrinter first copies any
 * pending static texts into the text objects, then hands the report to ReportPrinter.
 */
namespace TORRAVIO.Reporting
{
    public class TextObject
    {
        public TextObject(string name) => Name = name;
        public string Name { get; }
        public string Text { get; set; } = "";
    }

    // Text objects addressed by name, created on first use.
    public class ReportObjectCollection
    {
        /// <summary>
        /// Names match case-insensitively, so "txtDate" and "TXTDATE" reach the same object.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, TextObject> _items = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reading a missing name adds an empty object, so assignments through this indexer always
        /// have a target; TextOf looks up without adding.
        /// </summary>
        public TextObject this[string name]
        {
            get
            {
                if (!_items.TryGetValue(name, out var o)) _items[name] = o = new TextObject(name);
                return o;
            }
        }

        public string TextOf(string name) => _items.TryGetValue(name, out var o) ? o.Text ?? "" : "";
        public bool Has(string name) => _items.ContainsKey(name) && !string.IsNullOrEmpty(_items[name].Text);
    }

    public class ReportDefinition
    {
        public ReportObjectCollection ReportObjects { get; } = new ReportObjectCollection();
    }

    public class PrintOptions
    {
        public string PrinterName { get; set; } = "";
        public int PaperSize { get; set; }
    }

    public abstract class ReportDocument
    {
        public System.Data.DataTable Data { get; private set; } = new System.Data.DataTable();
        public System.Data.DataSet? DataSet { get; private set; }
        public ReportDefinition ReportDefinition { get; } = new ReportDefinition();
        public PrintOptions PrintOptions { get; } = new PrintOptions();
        public System.Collections.Generic.Dictionary<string, object> Parameters { get; } = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.Dictionary<string, ReportDocument> _subreports = new System.Collections.Generic.Dictionary<string, ReportDocument>(System.StringComparer.OrdinalIgnoreCase);

        public abstract string ReportTitle { get; }
        public abstract System.Windows.Documents.FlowDocument Render();
        public virtual double PageWidth => 290;

        /// <summary>
        /// A null table becomes an empty one, so Data is never null; any DataSet set earlier is
        /// dropped.
        /// </summary>
        public void SetDataSource(System.Data.DataTable table) { Data = table ?? new System.Data.DataTable(); DataSet = null; }
        /// <summary>
        /// Data is the first table, or an empty table when the set is null or has no tables.
        /// </summary>
        public void SetDataSource(System.Data.DataSet dataSet) { DataSet = dataSet; Data = dataSet != null && dataSet.Tables.Count > 0 ? dataSet.Tables[0] : new System.Data.DataTable(); }
        /// <summary>
        /// A null view yields a null table, which the DataTable overload replaces with an empty
        /// one.
        /// </summary>
        public void SetDataSource(System.Data.DataView view) => SetDataSource(view?.ToTable());
        public void SetParameterValue(string name, object value) => Parameters[name] = value;

        public ReportDocument OpenSubreport(string name)
        {
            // Cached under the exact name passed, case-insensitively, so "CrySub" and "CrySub.rpt"
            // become two separate instances even though the factory maps both to the same type.
            if (!_subreports.TryGetValue(name, out var sub)) _subreports[name] = sub = ReportFactory.CreateSubreport(name);
            return sub;
        }

        public ReportDocument? Subreport(string name) => _subreports.TryGetValue(name, out var s) ? s : null;

        // Texts applied to the next printed report; cleared as soon as PrintToPrinter consumes them.
        internal static System.Collections.Generic.Dictionary<string, string>? NextBillTexts { get; set; }

        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            var next = NextBillTexts;
            // Cleared before the texts are applied, so they reach only this one print, whichever
            // report instance calls it first.
            NextBillTexts = null;
            if (next != null)
                foreach (var kv in next) ReportDefinition.ReportObjects[kv.Key].Text = kv.Value;
            // Copy counts of zero or below are raised to one.
            ReportPrinter.Print(this, System.Math.Max(1, nCopies));
        }
        public void Close() { }
        public void Dispose() { }
        public void Refresh() { }
    }
}
