using System.Data;
using System.Data.OleDb;
namespace Restaurant.Service.Data;

/// <summary>
/// Keeps the Access file safe while the server holds long-running ACE connections.
/// </summary>
/// <remarks>
/// ACE reads and writes a .mdb in place, so the file is copied or replaced only while
/// no connection holds it open. A copy made before a schema migration is opened with
/// ACE (<see cref="VerifyOpens"/>) before it is relied on.
/// </remarks>
public sealed class DatabaseMaintenance
{
    private readonly JetDatabase _database;
    private readonly ConnectionRegistry _registry;
    private readonly ILogger<DatabaseMaintenance> _log;
    private readonly TimeSpan _quiesceTimeout;

    /// <summary>
    /// Ordinary work holds the gate for reading; replacing the file holds it for writing.
    /// </summary>
    private readonly ReaderWriterLockSlim _gate = new(LockRecursionPolicy.SupportsRecursion);

    /// <summary>Clear while the file is being replaced: new work waits, new transactions do not start.</summary>
    private readonly ManualResetEventSlim _transactionsAllowed = new(true);

    /// <summary>One replacement at a time - backup and restore from two PCs at once, a backup landing mid-restore.</summary>
    private readonly object _maintenanceSync = new();

    public DatabaseMaintenance(JetDatabase database, ConnectionRegistry registry, IConfiguration config, ILogger<DatabaseMaintenance> log)
    {
        _database = database;
        _registry = registry;
        _log = log;
        var backupFolder = config["Database:BackupFolder"] ?? @"%ProgramData%\TORRAVIO Restaurant\Backups";
        BackupFolder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(backupFolder));
        _quiesceTimeout = TimeSpan.FromSeconds(config.GetValue("Backup:QuiesceSeconds", 30));
    }

    public string BackupFolder { get; }
    public JetDatabase Database => _database;

    /// <summary>The result of the last schema migration.</summary>
    public string LastMigration { get; private set; } = "";

    /// <summary>
    /// Whether the restaurant's database is there and usable, for the configuration check.
    /// 'Missing' is a normal first run; 'Inaccessible' (locked by another program, or a
    /// damaged file) explains every failure that follows with a message that names it.
    /// </summary>
    public (string State, string Detail) Check()
    {
        if (!File.Exists(_database.Path))
            return ("Missing", "The restaurant database was not found at " + _database.Path +
                ". Restore it from a backup (SETTINGS > BACKUP / RESTORE, or run the service with --restore <backup file>), " +
                "or reinstall the Server feature to create a new empty database.");

        try
        {
            using var conn = _database.CreateConnection();
            conn.Open();
            using var cmd = new OleDbCommand("select count(*) from tblValidity", conn);
            cmd.ExecuteScalar();
            return ("Ok", "");
        }
        catch (Exception exception)
        {
            return ("Inaccessible",
                $"The restaurant database at {_database.Path} could not be opened: {exception.Message} " +
                "Check that the file is not read-only or locked by another program, and that the disk is available. " +
                "If the file is damaged, restore the latest backup.");
        }
    }

    /// <summary>
    /// Runs an operation while no maintenance replaces the file. Takes the gate
    /// for reading, so any number of sessions can be in here at once.
    /// </summary>
    public T Use<T>(Func<T> action)
    {
        _gate.EnterReadLock();
        try
        {
            if (!File.Exists(_database.Path))
                throw new InvalidOperationException(Check().Detail);
            return action();
        }
        finally
        {
            _gate.ExitReadLock();
        }
    }

    /// <summary>
    /// For calls that use their connection one statement at a time. These must still wait
    /// for a backup or restore, otherwise one of them can briefly hold the file open while
    /// it is being replaced.
    /// </summary>
    public void WaitForTransactionsAllowed()
    {
        // Waits a little longer than Exclusive can spend quiescing, so a normal backup or restore
        // finishes before this call gives up.
        if (!_transactionsAllowed.Wait(_quiesceTimeout + TimeSpan.FromMinutes(2)))
            throw new InvalidOperationException("The database is busy with a backup or restore. Try again in a moment.");
    }

    /// <summary>Brings the file up to date with the installed version.</summary>
    public string MigrateSchema() => Exclusive(() => LastMigration = TryMigrate());

    internal string MigrateWhileExclusive() => LastMigration = TryMigrate();

    private string TryMigrate()
    {
        if (!File.Exists(_database.Path))
            return "No database.";

        try
        {
            return SchemaMigrator.Apply(_database,
                version =>
                {
                    Directory.CreateDirectory(BackupFolder);
                    // The timestamp keeps the file name unique, so File.Copy does not fail on an
                    // existing file from an earlier migration of the same version.
                    var path = Path.Combine(BackupFolder, $"BeforeMigration_v{version}_{DateTime.Now:yyyyMMdd_HHmmss}.mdb");
                    File.Copy(_database.Path, path);
                    // The backup is proven to open before the migration runs. Otherwise, a failed
                    // migration could roll back to an unusable copy.
                    VerifyOpens(path);
                    return path;
                },
                backupFile => File.Copy(backupFile, _database.Path, true),
                _log);
        }
        catch (Exception exception)
        {
            // A failure is reported as text rather than thrown, so the caller's startup continues.
            return "Schema update failed and the database was restored from its backup: " + exception.Message;
        }
    }

    /// <summary>
    /// Runs an operation that replaces the .mdb file, such as a restore or a schema migration.
    /// </summary>
    /// <remarks>
    /// New work and new transactions are held back for the duration. Transactions already
    /// open are waited for up to the quiesce timeout, then every session's ACE connection is
    /// released so the file is not held open while it is replaced.
    /// </remarks>
    public T Exclusive<T>(Func<T> action)
    {
        lock (_maintenanceSync)
        {
            // Reset first, so no new transaction starts while existing ones are being waited for.
            _transactionsAllowed.Reset();
            try
            {
                var deadline = DateTime.UtcNow + _quiesceTimeout;

                while (true)
                {
                    // Open transactions are polled without holding the gate, so sessions that are
                    // committing can still finish.
                    if (_registry.OpenTransactions > 0)
                    {
                        if (DateTime.UtcNow > deadline)
                            throw Busy();
                        Thread.Sleep(100);
                        continue;
                    }

                    var timeout = deadline - DateTime.UtcNow;
                    // Both waits share one deadline, so the total quiesce time never exceeds the
                    // configured timeout.
                    if (timeout < TimeSpan.Zero || !_gate.TryEnterWriteLock(timeout))
                        throw Busy();

                    // Suspending only after holding the write lock means no Use call is running. A
                    // transaction that still refuses sends the loop round again.
                    if (_registry.SuspendAll() == 0)
                        break;

                    // A connection opened a transaction between the scan above and the lock.
                    // Let it finish and try again.
                    _gate.ExitWriteLock();
                }

                try
                {
                    // Pooled handles and finalizable connections can still hold the file, so they
                    // are flushed before the file is replaced.
                    OleDbConnection.ReleaseObjectPool();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    return action();
                }
                finally
                {
                    // Connections opened by the action itself are dropped, so the file is free
                    // once the lock is released.
                    OleDbConnection.ReleaseObjectPool();
                    _gate.ExitWriteLock();
                }
            }
            finally
            {
                // Always set again, even after Busy or a failing action, otherwise every terminal
                // would wait indefinitely.
                _transactionsAllowed.Set();
            }
        }
    }

    private InvalidOperationException Busy()
    {
        _log.LogWarning("Maintenance refused: {Count} transaction(s) still open after {Seconds} s",
            _registry.OpenTransactions, _quiesceTimeout.TotalSeconds);
        return new InvalidOperationException(
            "A bill is being saved on a terminal right now, so the database was not touched. Nothing was changed - try again in a minute.");
    }

    /// <summary>
    /// Opens the file with ACE, reads a table that must be there, and removes the pooled
    /// connection. Throws if the file is not a usable database.
    /// </summary>
    public void VerifyOpens(string path)
    {
        // Uses the live database's password, because backups are copies of the same file.
        var database = new JetDatabase(path, _database.Password);
        try
        {
            using var conn = database.CreateConnection();
            conn.Open();
            using var cmd = new OleDbCommand("select count(*) from tblUserLogin", conn);
            cmd.ExecuteScalar();
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"{Path.GetFileName(path)} is not a valid RetailKey Dine database: {exception.Message}", exception);
        }
        finally
        {
            OleDbConnection.ReleaseObjectPool();
        }
    }
}
