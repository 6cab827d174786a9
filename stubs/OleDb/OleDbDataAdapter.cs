// Stand-in for System.Data.OleDb.OleDbDataAdapter (Windows-only OLE DB provider): fills a DataSet or
// DataTable from a command.
using System.Data.Common;

namespace System.Data.OleDb;

public sealed class OleDbDataAdapter : DbDataAdapter
{
    public OleDbDataAdapter(OleDbCommand selectCommand) => SelectCommand = selectCommand;
}
