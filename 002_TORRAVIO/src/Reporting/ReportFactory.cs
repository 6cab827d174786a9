using System.IO;

namespace TORRAVIO.Reporting
{
    // Maps a subreport name to the report that renders it; unknown names get a generic table.
    public static class ReportFactory
    {
        public static ReportDocument CreateSubreport(string name)
        {
            var leaf = Path.GetFileNameWithoutExtension(name ?? "");
            switch (leaf.ToLowerInvariant())
            {
                case "crysubsaletax": return new CrySubSaleTax();
                case "crysub": return new CrySub();
                default: return new GenericTableReport(leaf);
            }
        }
    }
}
