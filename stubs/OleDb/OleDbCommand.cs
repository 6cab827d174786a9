// Stand-in for System.Data.OleDb.OleDbCommand (Windows-only OLE DB provider): runs a Jet SQL statement,
// translated to SQLite by JetSql, on the connection's SQLite database.
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbCommand : DbCommand
{
    private string _text = "";
    private OleDbConnection? _connection;
    private OleDbTransaction? _transaction;

    public OleDbCommand(string? commandText, OleDbConnection? connection)
    {
        CommandText = commandText;
        _connection = connection;
    }

    public OleDbCommand(string? commandText, OleDbConnection? connection, OleDbTransaction? transaction)
        : this(commandText, connection) => _transaction = transaction;

    [AllowNull]
    public override string CommandText { get => _text; set => _text = value ?? ""; }

    public override int CommandTimeout { get; set; } = 30;
    /// <summary>
    /// CommandType is stored but never read, so every command runs as SQL text, unlike the public
    /// class, which also handles StoredProcedure and TableDirect.
    /// </summary>
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }

    protected override DbConnection? DbConnection { get => _connection; set => _connection = (OleDbConnection?)value; }

    protected override DbTransaction? DbTransaction { get => _transaction; set => _transaction = (OleDbTransaction?)value; }

    public new OleDbParameterCollection Parameters { get; } = new();
    protected override DbParameterCollection DbParameterCollection => Parameters;

    /// <summary>
    /// Cancel and Prepare do nothing here, whereas the public class asks the provider to cancel or
    /// prepare the command.
    /// </summary>
    public override void Cancel() { }
    public override void Prepare() { }

    protected override DbParameter CreateDbParameter() => new OleDbParameter();

    public override int ExecuteNonQuery()
    {
        var statement = JetSql.Translate(_text);
        var conn = OpenConnection();
        return statement.Kind switch
        {
            JetStatementKind.Password => conn.ChangePassword(statement.NewPassword, statement.OldPassword),
            JetStatementKind.SelectInto => Jet.Run(() => SelectInto(statement)),
            _ => Jet.Run(() =>
            {
                int rows = 0;
                foreach (var sql in statement.Statements)
                {
                    using var cmd = Build(conn, sql, statement.ParameterCount);
                    rows = cmd.ExecuteNonQuery();
                }
                return rows;
            }),
        };
    }

    public override object? ExecuteScalar()
    {
        using var reader = ExecuteReader();
        if (!reader.Read() || reader.FieldCount == 0) return null;
        return reader.GetValue(0);
    }

    public new OleDbDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

    public new OleDbDataReader ExecuteReader(CommandBehavior behavior)
    {
        var statement = JetSql.Translate(_text);
        if (statement.Kind != JetStatementKind.Plain)
        {
            ExecuteNonQuery();
            return new OleDbDataReader(null);
        }
        var conn = OpenConnection();
        for (int i = 0; i < statement.Statements.Count - 1; i++)
        {
            using var pre = Build(conn, statement.Statements[i], statement.ParameterCount);
            Jet.Run(() => pre.ExecuteNonQuery());
        }
        using var cmd = Build(conn, statement.Statements[^1], statement.ParameterCount);
        return Jet.Run(() =>
        {
            using var inner = cmd.ExecuteReader();
            // Only the CloseConnection flag of the behavior is honoured; SingleRow, SchemaOnly and
            // the other flags are ignored, unlike the public class.
            return new OleDbDataReader(inner, behavior.HasFlag(CommandBehavior.CloseConnection) ? conn : null, statement.QualifiedNames);
        });
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

    private OleDbConnection OpenConnection()
    {
        var conn = _connection ?? throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
        if (conn.State != ConnectionState.Open)
            throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
        return conn;
    }

    /// <summary>An SQLite command for one translated statement, in the connection's open transaction, with the Jet parameters bound by position.</summary>
    private SqliteCommand Build(OleDbConnection conn, string sql, int parameterCount)
    {
        var cmd = conn.Inner.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = Jet.BusyWaitSeconds;
        // A command with no transaction of its own joins the connection's open one, where the
        // public class throws InvalidOperationException for the missing transaction.
        cmd.Transaction = (_transaction ?? conn.CurrentTransaction)?.Inner;
        if (parameterCount > Parameters.Count)
        {
            cmd.Dispose();
            throw new OleDbException("No value given for one or more required parameters.", -3010);
        }
        for (int i = 0; i < parameterCount; i++)
            cmd.Parameters.AddWithValue("$p" + (i + 1), Jet.ToStorage(Parameters[i].Value, Parameters[i].OleDbType));
        return cmd;
    }

    /// <summary>SELECT … INTO: a new table with the Jet types of the selected columns, then the rows.</summary>
    private int SelectInto(JetStatement statement)
    {
        var conn = OpenConnection();
        var columns = new List<string>();
        var triggers = new List<string>();
        using (var probe = Build(conn, "SELECT * FROM (" + statement.Statements[0] + ") WHERE 0", statement.ParameterCount))
        using (var r = probe.ExecuteReader())
        {
            for (int i = 0; i < r.FieldCount; i++)
            {
                string type = Jet.ClrType(r.GetDataTypeName(i)) is Type t ? Jet.DeclaredType(t) : r.GetDataTypeName(i) == "INTEGER" ? "LONG" : "";
                columns.Add(JetSql.Quote(r.GetName(i)) + (type.Length > 0 ? " " + type : "") + (Jet.IsText(type) ? " COLLATE NOCASE" : ""));
                if (type == "DATETIME") triggers.AddRange(JetSql.DateTriggers(statement.Target, r.GetName(i)));
            }
        }
        foreach (var sql in triggers.Prepend("CREATE TABLE " + JetSql.Quote(statement.Target) + " (" + string.Join(", ", columns) + ")"))
        {
            using var create = Build(conn, sql, 0);
            create.ExecuteNonQuery();
        }
        using var insert = Build(conn, "INSERT INTO " + JetSql.Quote(statement.Target) + " " + statement.Statements[0], statement.ParameterCount);
        return insert.ExecuteNonQuery();
    }
}
