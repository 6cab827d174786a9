using System.Collections.Concurrent;
using System.Data.OleDb;
namespace Restaurant.Service.Data;

/// <summary>
/// A connection as the old ADO recordset presented it to the client: open, in a shared
/// state, with one transaction that can be committed or rolled back separately from the
/// statement that opened it.
/// </summary>
public sealed class ServerConnection : IDisposable
{
    private readonly JetDatabase _database;
    /// <summary>
    /// This is null while suspended. The next read of Connection reopens it.
    /// </summary>
    private OleDbConnection? _connection;

    /// <summary>
    /// A connection is used by one call at a time.
    /// </summary>
    public object SyncRoot { get; } = new();

    public ServerConnection(JetDatabase database, OleDbConnection connection, int generation)
    {
        _database = database;
        _connection = connection;
        // Fixed at creation. ConnectionRegistry.Get rejects the connection once a restore starts a
        // newer generation.
        Generation = generation;
        Touch();
    }

    /// <summary>
    /// The open connection. If none is held - because it was suspended - one is created
    /// against the same database file.
    /// </summary>
    public OleDbConnection Connection
    {
        get
        {
            if (_connection == null)
            {
                var fresh = _database.CreateConnection();
                // It reopens lazily after SuspendAll, against whatever file is at the path now.
                JetDatabase.Open(fresh);
                _connection = fresh;
            }
            return _connection;
        }
    }

    public OleDbTransaction? Transaction { get; set; }
    public DateTime LastUsedUtc { get; private set; }
    public int Generation { get; }

    public void Touch() => LastUsedUtc = DateTime.UtcNow;

    /// <summary>
    /// Closes the ACE connection so the file can be replaced. Fails while a transaction
    /// is open - disturbing one would corrupt the bill being saved.
    /// </summary>
    public bool Suspend()
    {
        // A connection with a live transaction must keep its handle, otherwise the transaction is
        // lost partway through.
        if (Transaction != null)
            return false;
        _connection?.Dispose();
        _connection = null;
        return true;
    }

    public void Dispose()
    {
        // Any uncommitted transaction is rolled back before the handle is closed. A failing
        // rollback is ignored so the connection is still released.
        try { Transaction?.Rollback(); } catch { }
        Transaction = null;
        _connection?.Dispose();
        _connection = null;
    }
}

/// <summary>
/// Server-side replacement for the ADO connections and recordsets the old components
/// created. A client opens one connection per open form, exactly as the old client
/// opened one ADO connection per component.
/// </summary>
public sealed class ConnectionRegistry : IDisposable
{
    private readonly JetDatabase _database;
    private readonly TimeSpan _idleTimeout;
    private readonly ConcurrentDictionary<Guid, ServerConnection> _connections = new();
    private readonly Timer _sweeper;
    private readonly ILogger<ConnectionRegistry> _log;
    private int _generation;
    private DateTime _restoredAt;

    public ConnectionRegistry(JetDatabase database, IConfiguration config, ILogger<ConnectionRegistry> log)
    {
        _database = database;
        _log = log;
        _idleTimeout = TimeSpan.FromMinutes(config.GetValue("Gateway:IdleConnectionMinutes", 60));
        // Idle connections are checked once a minute, so a connection may stay open for up to
        // about one minute past the idle timeout.
        _sweeper = new Timer(_ => Sweep(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public int Count => _connections.Count;
    public int OpenTransactions => _connections.Values.Count(c => c.Transaction != null);

    public Guid Open()
    {
        var connection = _database.CreateConnection();
        JetDatabase.Open(connection);
        var id = Guid.NewGuid();
        // The connection is stamped with the current generation. After StartNewGeneration, the
        // first Get on it closes it.
        _connections[id] = new ServerConnection(_database, connection, _generation);
        return id;
    }

    public ServerConnection Get(Guid id)
    {
        if (!_connections.TryGetValue(id, out var connection))
            throw new InvalidOperationException("The connection's current state is closed.");
        // This applies to connections opened before a restore. Using them against the replaced
        // file would mix old state with new data, so the client is told to restart.
        if (connection.Generation != _generation)
        {
            Close(id);
            throw new InvalidOperationException(
                $"The database was restored from a backup at {_restoredAt:hh:mm tt}. Close RetailKey Dine on this terminal and start it again.");
        }
        connection.Touch();
        return connection;
    }

    public void Close(Guid id)
    {
        if (_connections.TryRemove(id, out var connection))
        {
            // Waits for any call in progress on this connection before disposing it.
            lock (connection.SyncRoot)
            {
                connection.Dispose();
            }
        }
    }

    /// <summary>Closes every connection - used when the service stops.</summary>
    public int CloseAll()
    {
        var closed = 0;
        foreach (var id in _connections.Keys)
        {
            Close(id);
            closed++;
        }
        return closed;
    }

    /// <summary>
    /// Releases the ACE connection of every session. A session that is used again gets
    /// a fresh connection. Returns how many refused because a transaction was open.
    /// </summary>
    public int SuspendAll()
    {
        var refused = 0;
        foreach (var connection in _connections.Values)
        {
            lock (connection.SyncRoot)
            {
                if (!connection.Suspend())
                    refused++;
            }
        }
        return refused;
    }

    /// <summary>
    /// Called after a restore: every connection opened against the previous file is now
    /// wrong, because the file has different contents.
    /// </summary>
    public void StartNewGeneration()
    {
        // Uses local time because it appears in the message shown to the terminal user.
        _restoredAt = DateTime.Now;
        Interlocked.Increment(ref _generation);
    }

    private void Sweep()
    {
        var deadline = DateTime.UtcNow - _idleTimeout;
        foreach (var entry in _connections)
        {
            // A connection holding an open transaction is closed too. Dispose rolls that
            // transaction back.
            if (entry.Value.LastUsedUtc < deadline)
            {
                _log.LogWarning("Closing idle connection {Id}", entry.Key);
                Close(entry.Key);
            }
        }
    }

    public void Dispose()
    {
        _sweeper.Dispose();
        foreach (var id in _connections.Keys)
            Close(id);
    }
}
