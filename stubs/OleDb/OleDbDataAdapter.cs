// Stand-in for System.Data.OleDb.OleDbDataAdapter (Windows-only OLE DB provider): fills a DataSet or
// DataTable from a command.
using System.Data.Common;

namespace System.Data.OleDb;

public sealed class OleDbDataAdapter : DbDataAdapter
{
    public OleDbDataAdapter() { }

    public OleDbDataAdapter(OleDbCommand selectCommand) => SelectCommand = selectCommand;

    public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
        => SelectCommand = new OleDbCommand(selectCommandText, connection);

    public new OleDbCommand? SelectCommand
    {
        get => (OleDbCommand?)base.SelectCommand;
        set => base.SelectCommand = value;
    }
}
