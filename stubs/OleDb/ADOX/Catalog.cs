// Stand-in for the COM class ADOX.Catalog (ADO Extensions for DDL, Windows only): Create makes an empty
// database file of the OLE DB stand-in, an SQLite database.
using System.Data.OleDb;
using Microsoft.Data.Sqlite;

namespace ADOX;

public sealed class Catalog
{
    /// <summary>Makes the empty database named by the connection string's Data Source; the file must not exist yet.</summary>
    public object Create(string connectionString)
    {
        var conn = new OleDbConnection(connectionString);
        var path = conn.DataSource;
        if (File.Exists(path)) throw new OleDbException("Database already exists.", -1301);
        using (var file = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString()))
            file.Open();
        conn.Open();
        return new Connection(conn);
    }

    /// <summary>The open connection Create hands back.</summary>
    public sealed class Connection
    {
        private readonly OleDbConnection _conn;
        internal Connection(OleDbConnection conn) => _conn = conn;
        public void Close() => _conn.Dispose();
    }
}
