/*
 * Gives the end-to-end checks direct statements on new connections of their own, apart from the
 * screens. A Transaction owns its connection and its transaction, and Update builds a
 * parameterised UPDATE that runs inside one. Statements run without a transaction open a
 * connection, run on it and dispose it.
 */
using TORRAVIO.Data;

namespace TORRAVIO;

/// <summary>
/// Statements run straight through the program's own OleDb classes, for the end-to-end checks that
/// play two PCs at once: a shared connection, a write transaction, and an update of one row.
/// </summary>
internal static class Database
{
    public static OleDbConnection OpenShared()
    {
        // No connection string is given here; the connection is opened before it is returned, so
        // callers can run commands on it straight away.
        var connection = new OleDbConnection();
        connection.Open();
        return connection;
    }

    public static Transaction Begin() => new Transaction();

    /// <summary>
    /// The same as Begin: a write transaction is an ordinary transaction.
    /// </summary>
    public static Transaction WriteTransaction() => Begin();

    public static int Exec(string sql)
    {
        // Each call gets a connection of its own, disposed when the statement returns.
        using var connection = OpenShared();
        return Exec(connection, sql);
    }

    public static int Exec(OleDbConnection connection, string sql) => new OleDbCommand(sql, connection).ExecuteNonQuery();

    public static int Exec(Transaction transaction, string sql) => transaction.Command(sql).ExecuteNonQuery();

    public static object ExecScalar(string sql)
    {
        using var connection = OpenShared();
        return new OleDbCommand(sql, connection).ExecuteScalar();
    }

    public static object ExecScalar(Transaction transaction, string sql) => transaction.Command(sql).ExecuteScalar();

    /// <summary>A connection with its transaction open; disposing it without Commit rolls back.</summary>
    public sealed class Transaction : IDisposable
    {
        /// <summary>
        /// The connection opens as this field is set, before the constructor body begins the
        /// transaction on it.
        /// </summary>
        private readonly OleDbConnection _connection = OpenShared();
        private readonly OleDbTransaction _transaction;

        public Transaction() { _transaction = _connection.BeginTransaction(); }

        public OleDbCommand Command(string sql) => new OleDbCommand(sql, _connection, _transaction);

        public Update Table(string table) => new Update(this, table);

        public void Commit() => _transaction.Commit();

        public void Dispose()
        {
            // The transaction is disposed before the connection it runs on.
            _transaction.Dispose();
            _connection.Dispose();
        }
    }

    /// <summary>UPDATE table SET column=? … WHERE key=?, the values sent as parameters.</summary>
    public sealed class Update
    {
        private readonly Transaction _transaction;
        private readonly string _table;
        private readonly List<(string Column, object Value)> _set = new();
        private (string Column, object Value) _where;

        internal Update(Transaction transaction, string table) { _transaction = transaction; _table = table; }

        public Update Where(string column, object value) { _where = (column, value); return this; }

        public Update Set(string column, object value) { _set.Add((column, value)); return this; }

        public int Save()
        {
            // For example, Table("tblItem").Set("Rate", 90).Where("ID", 5) gives UPDATE [tblItem]
            // SET [Rate]=? WHERE [ID]=? with 90 and then 5.
            OleDbCommand command = _transaction.Command("UPDATE [" + _table + "] SET "
                + string.Join(", ", _set.Select(s => "[" + s.Column + "]=?")) + " WHERE [" + _where.Column + "]=?");
            // OleDb fills the ? markers by position, not by name, so the SET values go in the
            // order Set was called and the key value goes last.
            foreach (var (column, value) in _set) command.Parameters.AddWithValue(column, value);
            command.Parameters.AddWithValue(_where.Column, _where.Value);
            return command.ExecuteNonQuery();
        }
    }
}
