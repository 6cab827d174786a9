// Stand-in for System.Data.OleDb.OleDbTransaction (Windows-only OLE DB provider): a transaction on the
// SQLite connection behind an OleDbConnection.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbTransaction : DbTransaction
{
    private readonly OleDbConnection _connection;
    private SqliteTransaction? _inner;

    internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner, IsolationLevel level)
    {
        _connection = connection;
        _inner = inner;
        IsolationLevel = level;
    }

    internal SqliteTransaction Inner => _inner ?? throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");

    protected override DbConnection DbConnection => _connection;
    /// <summary>
    /// Only records the level, because the SQLite transaction beneath is the same for every level,
    /// whereas the public class has the provider apply it.
    /// </summary>
    public override IsolationLevel IsolationLevel { get; }

    public override void Commit()
    {
        var inner = Inner;
        try { Jet.Run(() => inner.Commit()); }
        finally { Finish(); }
    }

    public override void Rollback()
    {
        var inner = Inner;
        try { Jet.Run(() => inner.Rollback()); }
        finally { Finish(); }
    }

    private void Finish()
    {
        _inner?.Dispose();
        _inner = null;
        _connection.EndTransaction(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _inner != null)
        {
            try { _inner.Rollback(); } catch (SqliteException) { }
            Finish();
        }
        base.Dispose(disposing);
    }
}
