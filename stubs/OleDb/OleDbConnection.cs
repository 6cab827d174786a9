// Stand-in for System.Data.OleDb.OleDbConnection (Windows-only OLE DB provider) opening a Jet database:
// here the "Data Source" file is an SQLite database, reached through Microsoft.Data.Sqlite. The Jet
// database password lives in the stand-in's own table MSysStandIn.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbConnection : DbConnection
{
    internal const string MetaTable = "MSysStandIn";

    private string _connectionString = "";
    private SqliteConnection? _inner;
    private OleDbTransaction? _transaction;

    public OleDbConnection(string connectionString) => _connectionString = connectionString ?? "";

    [Diagnostics.CodeAnalysis.AllowNull]
    public override string ConnectionString
    {
        get => _connectionString;
        set
        {
            if (_inner != null) throw new InvalidOperationException("Not allowed to change the 'ConnectionString' property. The connection's current state is open.");
            _connectionString = value ?? "";
        }
    }

    public override string Database => "";
    public override string DataSource => Option("Data Source") ?? "";
    /// <summary>
    /// A fixed version string, readable even while closed, whereas the public class asks the open
    /// provider and throws when the connection is closed.
    /// </summary>
    public override string ServerVersion => "04.00.0000";
    public override ConnectionState State => _inner == null ? ConnectionState.Closed : ConnectionState.Open;

    internal bool Exclusive => (Option("Mode") ?? "").Contains("Exclusive", StringComparison.OrdinalIgnoreCase);
    internal OleDbTransaction? CurrentTransaction => _transaction;

    internal SqliteConnection Inner => _inner ?? throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");

    /// <summary>Reads one option of the OLE DB connection string (names compared without regard to case).</summary>
    internal string? Option(string name)
    {
        foreach (var part in _connectionString.Split(';'))
        {
            int eq = part.IndexOf('=');
            if (eq < 0) continue;
            if (string.Equals(part[..eq].Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                var value = part[(eq + 1)..].Trim();
                if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0]) value = value[1..^1];
                return value;
            }
        }
        return null;
    }

    public override void Open()
    {
        if (_inner != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
        var path = DataSource;
        if (path.Length == 0) throw new OleDbException("Could not find installable ISAM.", -1811);
        if (!File.Exists(path)) throw new OleDbException($"Could not find file '{path}'.", -1811);

        var inner = new SqliteConnection(Jet.SqliteConnectionString(path));
        try
        {
            Jet.Run(inner.Open);
            JetFunctions.Register(inner);
            string? stored = Jet.Run(() => Jet.ReadMeta(inner, "Password"));
            if (!string.IsNullOrEmpty(stored) && stored != (Option("Jet OLEDB:Database Password") ?? ""))
                throw new OleDbException("Not a valid password.", -1905);
        }
        catch (OleDbException ex) when (ex.Errors[0].NativeError == -1206)
        {
            inner.Dispose();
            throw new OleDbException($"Unrecognized database format '{path}'.", -1206, ex.InnerException);
        }
        catch
        {
            inner.Dispose();
            throw;
        }
        _inner = inner;
    }

    public override void Close()
    {
        if (_transaction != null)
        {
            try { _transaction.Rollback(); } catch (OleDbException) { }
            _transaction = null;
        }
        _inner?.Dispose();
        _inner = null;
    }

    /// <summary>ALTER DATABASE PASSWORD new old: needs an exclusive open and the current password.</summary>
    internal int ChangePassword(string? newPassword, string? oldPassword)
    {
        if (!Exclusive) throw new OleDbException("Cannot change password on a shared open database.", -1905);
        Jet.Run(() =>
        {
            string current = Jet.ReadMeta(Inner, "Password") ?? "";
            if (current != (oldPassword ?? "")) throw new OleDbException("Not a valid password.", -1905);
            Jet.WriteMeta(Inner, "Password", string.IsNullOrEmpty(newPassword) ? null : newPassword);
        });
        return 0;
    }

    /// <summary>
    /// Always throws NotSupportedException, unlike the public class, which asks the provider to
    /// switch catalog.
    /// </summary>
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

    public new OleDbTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);

    public new OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
    {
        if (_transaction != null) throw new InvalidOperationException("OleDbConnection does not support parallel transactions.");
        // The write lock is taken at the start, so two transactions never wait on each other half way;
        // a second one waits here for the first to end.
        var conn = Inner;
        conn.DefaultTimeout = Jet.TransactionWaitSeconds;
        SqliteTransaction inner;
        try { inner = Jet.Run(() => conn.BeginTransaction(deferred: false)); }
        finally { conn.DefaultTimeout = Jet.BusyWaitSeconds; }
        _transaction = new OleDbTransaction(this, inner, isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel);
        return _transaction;
    }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

    internal void EndTransaction(OleDbTransaction transaction)
    {
        if (ReferenceEquals(_transaction, transaction)) _transaction = null;
    }

    protected override DbCommand CreateDbCommand() => new OleDbCommand(null, this);

    /// <summary>
    /// Only the Tables collection exists here, with just TABLE_NAME and TABLE_TYPE, while the
    /// public class offers many collections and more columns, such as TABLE_CATALOG and
    /// TABLE_SCHEMA.
    /// </summary>
    public override DataTable GetSchema(string collectionName)
    {
        if (!string.Equals(collectionName, "Tables", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"The requested collection ({collectionName}) is not defined.");
        var table = new DataTable("Tables");
        table.Columns.Add("TABLE_NAME", typeof(string));
        table.Columns.Add("TABLE_TYPE", typeof(string));
        Jet.Run(() =>
        {
            using var cmd = Inner.CreateCommand();
            cmd.Transaction = _transaction?.Inner;
            cmd.CommandText = "SELECT name, type FROM sqlite_master WHERE type IN ('table','view') ORDER BY name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string name = r.GetString(0);
                bool system = name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase);
                table.Rows.Add(name, system ? "SYSTEM TABLE" : r.GetString(1) == "view" ? "VIEW" : "TABLE");
            }
        });
        return table;
    }

    /// <summary>Lets go of every database file: the stand-in's SQLite connections are not kept open after Close.</summary>
    public static void ReleaseObjectPool() => SqliteConnection.ClearAllPools();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }
}
