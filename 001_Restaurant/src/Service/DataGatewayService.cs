/*
 * Exposes the database to POS clients as one shared CoreWCF service instance that serves calls
 * concurrently, and also fronts backups, licensing, software updates, terminal pairing and user
 * accounts. Nearly every operation funnels through Guard, which refuses password-related contexts,
 * checks the terminal key unless the call is marked open, records licence activity for ordinary
 * calls, runs ordinary work inside the maintenance gate and turns any failure into a GatewayFault.
 * SQL goes through Run or ExecuteNonQuery, either on a throwaway connection when the id is
 * Guid.Empty or on a registered connection locked by its SyncRoot. A transaction lives on the
 * registered ServerConnection, so BeginTransaction, the statements, then CommitTransaction or
 * RollbackTransaction must all carry the same id.
 */
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using Restaurant.Contracts;
using Restaurant.Service.Backup;
using Restaurant.Service.Data;
using Restaurant.Service.Licensing;
using Restaurant.Service.Security;
using Restaurant.Service.Updates;
using CoreWCF;
using CoreWCF.Channels;
using Microsoft.AspNetCore.Http;

namespace Restaurant.Service;

/// <summary>
/// The POS clients' whole window into the database.
/// </summary>
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
public sealed class DataGatewayService : IDataGateway
{
    /// <summary>
    /// Holds the database path and makes the throwaway connections used when a call carries no
    /// connection id.
    /// </summary>
    private readonly JetDatabase _database;
    /// <summary>
    /// Maps the Guid handed out by OpenConnection to a ServerConnection that keeps the connection,
    /// its open transaction and a lock object.
    /// </summary>
    private readonly ConnectionRegistry _registry;
    /// <summary>
    /// Gate that Guard runs ordinary work through, and that BeginTransaction waits on before
    /// handing out a transaction.
    /// </summary>
    private readonly DatabaseMaintenance _maintenance;
    private readonly BackupEngine _backup;
    private readonly LicenceManager _licence;
    private readonly UpdateManager _updates;
    private readonly GatewayOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger<DataGatewayService> _log;
    /// <summary>
    /// Decides from the terminal header and caller address whether a non-open call is served.
    /// </summary>
    private readonly TerminalAccess _access;
    private readonly UserAccounts _accounts;

    /// <summary>A save cannot wait forever behind a background writer — after this it fails cleanly and can be retried.</summary>
    internal static TimeSpan LockWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Only stores the injected collaborators; no call is made here.
    /// </summary>
    public DataGatewayService(JetDatabase database, ConnectionRegistry registry, DatabaseMaintenance maintenance, BackupEngine backup, LicenceManager licence, UpdateManager updates, GatewayOptions options, Microsoft.Extensions.Logging.ILogger<DataGatewayService> log, TerminalAccess access, UserAccounts accounts)
    {
        _access = access;
        _accounts = accounts;
        _database = database;
        _registry = registry;
        _maintenance = maintenance;
        _backup = backup;
        _licence = licence;
        _updates = updates;
        _options = options;
        _log = log;
    }

    /// <summary>
    /// Not wrapped in Guard, so it skips the terminal check and the GatewayFault wrapping that
    /// other calls get.
    /// </summary>
    public ServerInfo GetServerInfo()
    {
        (string status, string message) = _maintenance.Check();
        return new ServerInfo
        {
            MachineName = Environment.MachineName,
            DatabasePath = _database.Path,
            Version = typeof(DataGatewayService).Assembly.GetName().Version?.ToString() ?? "",
            ServerTime = DateTime.Now,
            DatabaseStatus = status,
            DatabaseMessage = message,
            AllowRemote = _options.AllowRemote
        };
    }

    /// <summary>
    /// A failed BackupResult is turned into an exception so Guard reports the engine's own message
    /// as a fault; on success Backup is assumed to be set.
    /// </summary>
    public BackupInfo CreateBackup()
    {
        return Guard("CreateBackup", () =>
        {
            BackupResult result = _backup.Create("Manual", "");
            if (!result.Success)
            {
                throw new InvalidOperationException(result.Message);
            }
            return ToInfo(result.Backup!);
        }, maintenance: true);
    }

    /// <summary>
    /// Lists only the primary backup folder.
    /// </summary>
    public BackupInfo[] ListBackups()
    {
        return Guard("ListBackups", () => _backup
            .ListFolder(_backup.PrimaryFolder)
            .Select(ToInfo).ToArray(),
            maintenance: true);
    }

    public BackupInfo RestoreBackup(string fileName)
    {
        // Always refused with this message; RestoreFromBackup is the restore call that takes an
        // administrator password.
        return Guard("RestoreBackup " + fileName, (Func<BackupInfo>)(() => throw new InvalidOperationException("Restore needs RetailKey Dine 2.2 on this terminal (the administrator password is now required). Update this terminal.")), maintenance: true);
    }

    /// <summary>
    /// Any kind other than "BeforeRestore" is reported as "Backup", so a "Manual" entry reaches the
    /// client as "Backup".
    /// </summary>
    private static BackupInfo ToInfo(BackupEntry b) => new()
    {
        FileName = b.FileName,
        Folder = b.Folder,
        SizeBytes = b.SizeBytes,
        Created = b.Created,
        Kind = b.Kind == "BeforeRestore" ? "BeforeRestore" : "Backup"
    };

    public BackupOverview GetBackupOverview()
    {
        return Guard("GetBackupOverview", () => _backup.Overview(null!), maintenance: true);
    }

    /// <summary>
    /// The name is checked by RequireAdminName before Create runs, and that same name is passed to
    /// Create with the backup.
    /// </summary>
    public BackupResult RunBackup(string user)
    {
        return Guard("RunBackup", () =>
        {
            _backup.RequireAdminName(user);
            return _backup.Create("Manual", user);
        }, maintenance: true);
    }

    /// <summary>
    /// Checks the backup, appends the outcome to the backup history, then adds the live database's
    /// bill facts so the client can set them beside the backup's.
    /// </summary>
    public BackupCheck VerifyBackup(string path)
    {
        return Guard("VerifyBackup " + path, () =>
        {
            // The true argument is passed straight to Check; the history item written next records
            // "Test restore passed" only when the check comes back valid.
            BackupCheck check = _backup.Check(_backup.ResolvePath(path), true);
            BackupHistoryItem item = new()
            {
                Time = DateTime.Now,
                Operation = "Verify",
                Kind = check.Backup?.Kind ?? "",
                FileName = Path.GetFileName(path),
                Destination = Path.GetDirectoryName(_backup.ResolvePath(path)) ?? "",
                SizeBytes = check.Backup?.SizeBytes ?? 0,
                Success = check.Valid,
                Verification = check.Valid ? "Test restore passed" : "Failed",
                Error = check.Valid ? "" : check.Message,
                AppVersion = BackupEngine.AppVersion
            };
            _backup.Store.Append(item);
            // With no live database file, the Current fields stay as Check left them.
            if (File.Exists(_database.Path))
            {
                try
                {
                    // Reading the live file goes through _maintenance.Use so it waits like
                    // ordinary work; any failure here is swallowed and only the comparison fields
                    // are left unset.
                    BackupEngine.DbFacts facts = _maintenance.Use(() => _backup.Inspect(_database.Path));
                    check.CurrentBills = facts.Bills;
                    check.CurrentLastBill = facts.LastBill;
                    check.CurrentLastBillDate = facts.LastBillDate;
                }
                catch { }
            }
            return check;
        }, maintenance: true);
    }

    /// <summary>
    /// Restore takes the admin user and password; only on success are the licence reloaded and
    /// HashPlainPasswords run over the accounts.
    /// </summary>
    public BackupResult RestoreFromBackup(string path, string user, string password)
    {
        return Guard("RestoreFromBackup " + path, () =>
        {
            BackupResult result = _backup.Restore(path, user, password, false);
            if (result.Success)
            {
                _licence.Load();
            }
            if (result.Success)
            {
                _accounts.HashPlainPasswords();
            }
            return result;
        }, maintenance: true);
    }

    /// <summary>
    /// Open, so a terminal not yet paired can still read the licence status.
    /// </summary>
    public LicenceStatus GetLicenceStatus()
    {
        return Guard("GetLicenceStatus", () => _licence.Status(), maintenance: true, open: true);
    }

    public LicenceStatus ActivateLicence(string key)
    {
        return Guard("ActivateLicence", () => _licence.Activate(key), maintenance: true);
    }

    /// <summary>
    /// The caller's address, or "unknown PC" when none can be read, is handed to the update manager
    /// with the busy flag.
    /// </summary>
    public SoftwareUpdateStatus GetUpdateStatus(bool busy)
    {
        return Guard("GetUpdateStatus", () => _updates.Status(Caller() ?? "unknown PC", busy), maintenance: true, open: true);
    }

    public SoftwareUpdateStatus CheckForUpdates(string user)
    {
        return Guard("CheckForUpdates", () =>
        {
            _backup.RequireAdminName(user);
            // Blocks the service thread on the asynchronous check; CancellationToken.None means
            // the wait cannot be cut short from here.
            _updates.CheckAsync(user, CancellationToken.None, true).GetAwaiter().GetResult();
            return _updates.Status(null, false);
        }, maintenance: true);
    }

    /// <summary>
    /// Needs the admin name and password; the message returned by Schedule replaces the one in the
    /// fresh status.
    /// </summary>
    public SoftwareUpdateStatus ScheduleUpdate(string action, string user, string password)
    {
        return Guard("ScheduleUpdate " + action, () =>
        {
            _backup.RequireAdmin(user, password);
            string message = _updates.Schedule(action, user);
            SoftwareUpdateStatus status = _updates.Status(null, false);
            status.Message = message;
            return status;
        }, maintenance: true);
    }

    /// <summary>
    /// Needs the admin name and password before the settings are saved; the status returned is read
    /// afterwards, so it reflects them.
    /// </summary>
    public SoftwareUpdateStatus SaveUpdateSettings(UpdateSettings settings, string user, string password)
    {
        return Guard("SaveUpdateSettings", () =>
        {
            _backup.RequireAdmin(user, password);
            _updates.SaveSettings(settings, user);
            return _updates.Status(null, false);
        }, maintenance: true);
    }

    public byte[] GetUpdatePackage(string version, long offset, int count)
    {
        // Open to unpaired terminals — otherwise machines on a build too old to answer the
        // terminal check could never reach the build that fixes it.
        return Guard("GetUpdatePackage " + version, () => _updates.PackageChunk(version, offset, count), maintenance: true, open: true);
    }

    /// <summary>
    /// Guard needs a result, so the lambda returns 0 and it is discarded.
    /// </summary>
    public void DeleteBackup(string path, string user, string password)
    {
        Guard("DeleteBackup " + path, () => { _backup.Delete(path, user, password); return 0; }, maintenance: true);
    }

    public BackupSettings SaveBackupSettings(BackupSettings settings, string user, string password)
    {
        return Guard("SaveBackupSettings", () => _backup.SaveSettings(settings, user, password), maintenance: true);
    }

    /// <summary>
    /// create: true lets the test make the folder; requiredBytes 0 means no minimum free space is
    /// asked for.
    /// </summary>
    public DestinationStatus TestBackupDestination(string folder)
    {
        return Guard("TestBackupDestination", () =>
        {
            BackupEngine.Destination check = _backup.TestDestination(folder, create: true, requiredBytes: 0);
            return new DestinationStatus
            {
                Ok = check.Ok,
                Message = check.Message,
                FreeBytes = check.FreeBytes,
                SameDiskAsDatabase = check.SameDiskAsDatabase,
                DriveType = check.DriveType
            };
        }, maintenance: true);
    }

    /// <summary>
    /// Runs as an ordinary Guard call, so the terminal is checked and Seen is called both by Guard
    /// and here with true before the registry creates the connection.
    /// </summary>
    public Guid OpenConnection()
    {
        return Guard("OpenConnection", () =>
        {
            _licence.Seen(Caller(), true);
            return _registry.Open();
        });
    }

    /// <summary>
    /// Bypasses Guard, so it needs no terminal key and its failures are not wrapped in a
    /// GatewayFault.
    /// </summary>
    public void CloseConnection(Guid connection) => _registry.Close(connection);

    public void BeginTransaction(Guid connection)
    {
        // A transaction that started while the database was being replaced or migrated would
        // write into the old file and be lost — or into the new one in the middle of a convert.
        // Wait for any maintenance to finish before handing out the connection.
        Guard("BeginTransaction (waiting for maintenance)", () =>
        {
            // Blocks this call until the maintenance gate allows transactions.
            _maintenance.WaitForTransactionsAllowed();
            // And never while the updater is replacing the software — a save half way through that
            // would be unplayable the moment the new files start — or install the same update twice.
            _updates.ThrowIfInstalling();
            // Guard needs a result; 0 is discarded.
            return 0;
        }, maintenance: true);
        // Runs in a second, ordinary Guard only after the wait above, so the transaction itself is
        // started inside _maintenance.Use.
        BeginTransactionNow(connection);
    }

    /// <summary>
    /// One transaction per connection: a second Begin on the same id is refused until the first is
    /// committed or rolled back.
    /// </summary>
    private void BeginTransactionNow(Guid connection) => Guard("BeginTransaction", () =>
    {
        // Locking SyncRoot keeps a concurrent statement on the same id from using the connection
        // while the transaction is being set.
        ServerConnection held = _registry.Get(connection);
        lock (held.SyncRoot)
        {
            if (held.Transaction != null)
            {
                throw new InvalidOperationException("OleDbConnection does not support parallel transactions.");
            }
            held.Transaction = held.Connection.BeginTransaction();
        }
        return 0;
    });

    public void CommitTransaction(Guid connection) => Guard("Commit", () =>
    {
        ServerConnection held = _registry.Get(connection);
        lock (held.SyncRoot)
        {
            // With no open transaction the call fails with this message; the same text is used by
            // RollbackTransaction.
            OleDbTransaction transaction = held.Transaction ?? throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");
            // Cleared before Commit so that, even when the commit throws, the connection can begin
            // a fresh transaction afterwards.
            held.Transaction = null;
            try
            {
                transaction.Commit();
            }
            catch
            {
                // A rollback failure is ignored so the commit's own exception is what reaches the
                // client.
                try { transaction.Rollback(); } catch { }
                throw;
            }
            finally
            {
                // Disposed on success and on failure alike.
                transaction.Dispose();
            }
        }
        return 0;
    });

    /// <summary>
    /// Same shape as CommitTransaction: the transaction is taken off the connection before Rollback
    /// runs.
    /// </summary>
    public void RollbackTransaction(Guid connection) => Guard("Rollback", () =>
    {
        ServerConnection held = _registry.Get(connection);
        lock (held.SyncRoot)
        {
            OleDbTransaction transaction = held.Transaction ?? throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");
            // Cleared first, so a failing Rollback still frees the connection for a new
            // BeginTransaction.
            held.Transaction = null;
            transaction.Rollback();
        }
        return 0;
    });

    /// <summary>Runs one statement. Without a transaction the POS gets its own transaction here, so a bill is still all-or-nothing.</summary>
    public int ExecuteNonQuery(Guid connection, string sql, GatewayParameter[]? parameters)
    {
        // Over the limit: what is already billed is saved, but a NEW bill is refused.
        try
        {
            // The licence check on the statement text comes before every other step, so an
            // over-limit statement is refused even inside a transaction.
            _licence.CheckStatement(sql);
        }
        catch (Exception limit)
        {
            // Rethrown inside Guard so it becomes a GatewayFault; maintenance: true keeps the
            // refusal from waiting on the maintenance gate.
            return Guard<int>("licence", () => throw limit, maintenance: true);
        }
        // While the updater is replacing the files a save would land on a half-updated programme —
        // refuse cleanly so the POS shows a message and the cashier can save again in a moment,
        // instead of a bill vanishing. A call inside a transaction the POS already holds is the one
        // exception: the whole bill then commits or rolls back together, so refusing it now would
        // strand the rest.
        if (_updates.Installing && (connection == Guid.Empty || _registry.Get(connection).Transaction is null))
        {
            // Guard with maintenance: true reports the installing state as a fault right away
            // instead of waiting on the gate.
            return Guard("update", () => { _updates.ThrowIfInstalling(); return 0; }, maintenance: true);
        }
        // A call with no connection id runs on a throwaway connection without an explicit
        // transaction.
        if (connection == Guid.Empty)
        {
            // WhenUnlocked retries the statement while another session holds a lock, up to
            // LockWait.
            return Run(connection, sql, parameters, cmd => WhenUnlocked(() => cmd.ExecuteNonQuery(), sql));
        }

        return Guard(sql, () =>
        {
            ServerConnection held = _registry.Get(connection);
            lock (held.SyncRoot)
            {
                // Inside the POS's own transaction nothing is committed here; the later
                // CommitTransaction or RollbackTransaction decides.
                if (held.Transaction != null)
                {
                    using OleDbCommand cmd = CreateCommand(held.Connection, held.Transaction, sql, parameters);
                    return WhenUnlocked(() => cmd.ExecuteNonQuery(), sql);
                }

                using OleDbTransaction tx = held.Connection.BeginTransaction();
                // Outside a POS transaction the statement gets one of its own, so a single call is
                // all-or-nothing.
                using var cmd2 = CreateCommand(held.Connection, tx, sql, parameters);
                int rows = WhenUnlocked(() => cmd2.ExecuteNonQuery(), sql);
                // Reached only when the statement succeeded; if it threw, Commit is skipped and
                // the transaction is disposed uncommitted.
                tx.Commit();
                return rows;
            }
        });
    }

    /// <summary>
    /// Saves wait out a lock held by another session for up to <see cref="LockWait"/> instead of failing at once.
    /// </summary>
    private int WhenUnlocked(System.Func<int> statement, string sql)
    {
        // The deadline is fixed once per statement from LockWait, so retries stop about 20 seconds
        // after the first attempt with the default.
        DateTime deadline = DateTime.UtcNow + LockWait;
        int attempt = 1;
        while (true)
        {
            try
            {
                // Any error that is not a lock error, or a lock error after the deadline, escapes
                // the filter and reaches Guard.
                return statement();
            }
            catch (OleDbException ex) when (IsLock(ex) && DateTime.UtcNow < deadline)
            {
                if (attempt == 1)
                {
                    // Logged only on the first retry, with the SQL cut to its first 120
                    // characters.
                    _log.LogInformation("Waiting for another save (locked): {Sql}", sql.Length > 120 ? sql[..120] : sql);
                }
                // Back-off grows by 50 ms per attempt and caps at 250: attempt 1 sleeps 50 ms,
                // attempt 3 sleeps 150 ms, attempt 5 and later sleep 250 ms.
                Thread.Sleep(Math.Min(50 * attempt, 250));
                attempt++;
            }
        }
    }

    /// <summary>
    /// A lock is recognised either by a native error code in this list on any of the exception's
    /// errors or by one of these message phrases, matched case-insensitively.
    /// </summary>
    internal static bool IsLock(OleDbException ex) =>
        ex.Errors.Cast<OleDbError>().Any(e => e.NativeError is -3008 or 3008 or 3186 or 3187 or 3188 or 3197 or 3202 or 3211 or 3218 or 3260 or 3261)
        || ex.Message.Contains("currently locked", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("could not lock", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("couldn't lock", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("locked by", StringComparison.OrdinalIgnoreCase);

    public GatewayValue ExecuteScalar(Guid connection, string sql, GatewayParameter[]? parameters)
    {
        // The scalar result is converted to a GatewayValue for the wire.
        return Run(connection, sql, parameters, cmd => GatewayValueConverter.From(cmd.ExecuteScalar()));
    }

    /// <summary>
    /// Returns the result set as DataSet XML that includes the schema, so the client can rebuild
    /// the tables with their column types.
    /// </summary>
    public string Fill(Guid connection, string sql, GatewayParameter[]? parameters)
    {
        return Run(connection, sql, parameters, cmd =>
        {
            // The DataSet is named "Result"; adapter.Fill adds one table per result set it reads.
            DataSet set = new("Result");
            using (var adapter = new OleDbDataAdapter(cmd))
            {
                adapter.Fill(set);
            }
            // Pin DateTime columns to Unspecified so the values travel as written, without any
            // time-zone conversion on the way to the client.
            foreach (DataTable table in set.Tables)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (column.DataType == typeof(DateTime))
                    {
                        column.DateTimeMode = DataSetDateTime.Unspecified;
                    }
                }
            }
            using StringWriter writer = new();
            // WriteSchema puts the column types, including the Unspecified date mode set above,
            // into the same string as the rows.
            set.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        });
    }

    /// <summary>
    /// The Guard context here is the SQL itself, so UserAccounts.TouchesPasswords is applied to the
    /// statement text before it runs.
    /// </summary>
    private T Run<T>(Guid connection, string sql, GatewayParameter[]? parameters, System.Func<OleDbCommand, T> action)
    {
        return Guard(sql, () =>
        {
            if (connection == Guid.Empty)
            {
                using OleDbConnection conn = _database.CreateConnection();
                // The throwaway connection and command are disposed when the action returns, so
                // the action must finish reading before then, as Fill and ExecuteScalar do.
                JetDatabase.Open(conn);
                using OleDbCommand cmd = CreateCommand(conn, null, sql, parameters);
                return action(cmd);
            }

            ServerConnection held = _registry.Get(connection);
            // Calls on the same connection id are serialised by this lock; the command joins
            // whatever transaction the connection holds, or none.
            lock (held.SyncRoot)
            {
                using OleDbCommand cmd = CreateCommand(held.Connection, held.Transaction, sql, parameters);
                return action(cmd);
            }
        });
    }

    /// <summary>
    /// Builds a command bound to the given connection and transaction, converting each
    /// GatewayParameter value.
    /// </summary>
    private static OleDbCommand CreateCommand(OleDbConnection conn, OleDbTransaction? tx, string sql, GatewayParameter[]? parameters)
    {
        OleDbCommand cmd = new(sql, conn, tx);
        if (parameters != null)
        {
            foreach (GatewayParameter p in parameters)
            {
                object? value = GatewayValueConverter.To(p.Value);
                // A parameter with no name is added as "?"; OleDb binds parameters by position, so
                // the array order must match the placeholders in the SQL.
                var parameter = cmd.Parameters.AddWithValue(string.IsNullOrEmpty(p.Name) ? "?" : p.Name, value);
                // AddWithValue infers DBTimeStamp for a DateTime; Jet gets it bound as Date.
                if (value is DateTime)
                {
                    parameter.OleDbType = OleDbType.Date;
                }
            }
        }
        return cmd;
    }

    /// <summary>
    /// Returns the caller's remote address, "this-pc" for an IPv4 or IPv6 loopback caller, or null
    /// when there is no operation context or endpoint property or when reading it throws.
    /// </summary>
    private static string? Caller()
    {
        // A request from this very machine is named "this-pc".
        try
        {
            MessageProperties? properties = OperationContext.Current?.IncomingMessageProperties;
            if (properties != null
                && properties.TryGetValue(RemoteEndpointMessageProperty.Name, out object? found)
                && found is RemoteEndpointMessageProperty address)
            {
                string from = address.Address;
                return from == "127.0.0.1" || from == "::1" ? "this-pc" : address.Address;
            }
        }
        catch { }
        return null;
    }

    /// <summary>The terminal key the POS sends on every call once paired.</summary>
    private static string? TerminalHeader()
    {
        // A missing header, no operation context, or a header that cannot be read as a string all
        // give null, which the access check then judges.
        try
        {
            var headers = OperationContext.Current?.IncomingMessageHeaders;
            int i = headers?.FindHeader("RetailKeyTerminal", "http://norrotec.in/restaurant/2026") ?? -1;
            return i < 0 ? null : headers!.GetHeader<string>(i);
        }
        catch { return null; }
    }

    /// <summary>
    /// Open, so a terminal can learn whether it is paired before it has a key.
    /// </summary>
    public TerminalAccessInfo GetTerminalAccess() => Guard("GetTerminalAccess", () => new TerminalAccessInfo
    {
        Paired = _access.IsPaired(TerminalHeader(), Caller()),
        GraceUntil = _access.GraceUntil
    }, maintenance: true, open: true);

    /// <summary>
    /// Needs the admin name and password; returns the new code with its expiry time.
    /// </summary>
    public PairingCodeInfo CreatePairingCode(string user, string password) => Guard("CreatePairingCode", () =>
    {
        _backup.RequireAdmin(user, password);
        var (code, until) = _access.NewPairingCode();
        return new PairingCodeInfo { Code = code, ValidUntil = until };
    }, maintenance: true);

    /// <summary>
    /// Open, because the terminal has no key until this returns; the id and key it returns are what
    /// the terminal sends afterwards.
    /// </summary>
    public PairResult PairTerminal(string code, string pcName) => Guard("PairTerminal", () =>
    {
        var (id, key) = _access.Pair(code, pcName, Caller());
        return new PairResult { TerminalId = id, TerminalKey = key };
    }, maintenance: true, open: true);

    /// <summary>
    /// Maps the registry's tuple fields in order: id, name, paired time, last seen and address.
    /// </summary>
    public TerminalInfo[] ListTerminals() => Guard("ListTerminals", () => _access.List().Select(t => new TerminalInfo
    {
        Id = t.Item1,
        Name = t.Item2,
        PairedAt = t.Item3,
        LastSeen = t.Item4,
        Address = t.Item5
    }).ToArray(), maintenance: true);

    public void RemoveTerminal(string id, string user, string password) => Guard("RemoveTerminal", () =>
    {
        _backup.RequireAdmin(user, password);
        _access.Remove(id);
        return 0;
    }, maintenance: true);

    /// <summary>The POS's sign-in session, carried as a SOAP header on every call.</summary>
    private static string? SessionHeader()
    {
        try
        {
            var headers = OperationContext.Current?.IncomingMessageHeaders;
            int i = headers?.FindHeader("RetailKeySession", "http://norrotec.in/restaurant/2026") ?? -1;
            return i < 0 ? null : headers!.GetHeader<string>(i);
        }
        catch { return null; }
    }

    /// <summary>
    /// A null result from Verify gives Ok = false; otherwise the tuple's four fields fill the
    /// result, the fourth being the session token.
    /// </summary>
    public LoginResult VerifyLogin(string user, string password) => Guard("VerifyLogin", () =>
    {
        return _accounts.Verify(user, password) is var t && t != null
            ? new LoginResult { Ok = true, UserAutoID = t.Value.Item1, UserName = t.Value.Item2, UserType = t.Value.Item3, SessionToken = t.Value.Item4 }
            : new LoginResult { Ok = false };
    });

    /// <summary>
    /// These account calls use ordinary Guard, so they need a paired terminal and run inside the
    /// maintenance gate.
    /// </summary>
    public bool CheckAdminPassword(string password) => Guard("CheckAdminPassword", () => _accounts.IsAdmin(password));

    public bool AdminHasFactoryPassword() => Guard("AdminHasFactoryPassword", () => _accounts.AdminHasFactoryPassword());

    public void ChangeOwnPassword(string user, string currentPassword, string newPassword) => Guard("ChangeOwnPassword", () =>
    {
        _accounts.ChangeOwn(user, currentPassword, newPassword);
        return 0;
    });

    public void SetUserPassword(int userId, string newPassword) => Guard("SetUserPassword", () =>
    {
        // The session header sent with the call is passed to the account layer along with the user
        // id and new password.
        _accounts.Set(SessionHeader(), userId, newPassword);
        return 0;
    });

    public void SetUserPin(int userId, string pin) => Guard("SetUserPin", () =>
    {
        _accounts.SetPin(SessionHeader(), userId, pin);
        return 0;
    });

    /// <summary>
    /// A null result from CheckPin is returned as an empty string.
    /// </summary>
    public string CheckManagerPin(string pin) => Guard("CheckManagerPin", () => _accounts.CheckPin(pin) ?? "");

    public string[] ManagerPinHolders() => Guard("ManagerPinHolders", () => _accounts.PinHolders());

    /// <summary>
    /// Wraps every gateway call: context is the operation name or, for SQL calls, the statement
    /// text; open skips the terminal check; maintenance skips both the licence Seen call and the
    /// maintenance gate.
    /// </summary>
    private T Guard<T>(string context, System.Func<T> action, bool maintenance = false, bool open = false)
    {
        // The users table and its passwords are held by the service now:
        // refuse the old channel outright rather than let raw SQL read a password column.
        if (UserAccounts.TouchesPasswords(context))
        {
            // Thrown outside the try below, so this refusal is not logged a second time or wrapped
            // again.
            _log.LogWarning("Refused raw SQL on the users' passwords");
            throw new FaultException<GatewayFault>(new GatewayFault
            {
                Message = "Passwords are handled by the RetailKey service only.",
                ExceptionType = "UnauthorizedAccessException"
            }, new CoreWCF.FaultReason("Passwords are handled by the RetailKey service only."));
        }

        try
        {
            if (!open)
            {
                // Only a terminal the access check lets through is served.
                string? refusal = _access.Check(TerminalHeader(), Caller());
                // A non-null refusal text becomes the fault message the client sees.
                if (refusal != null)
                {
                    throw new UnauthorizedAccessException(refusal);
                }
            }
            if (!maintenance)
            {
                // Only ordinary calls mark the terminal as seen, with false; OpenConnection also
                // passes true itself.
                _licence.Seen(Caller(), false);
            }
            // Maintenance-flagged calls run at once; everything else waits its turn through
            // _maintenance.Use.
            return maintenance ? action() : _maintenance.Use(action);
        }
        catch (System.Exception ex)
        {
            // Every failure is logged with its context and rethrown as a GatewayFault that carries
            // only the message and the exception's type name.
            _log.LogWarning("Gateway call failed: {Message} | {Context}", ex.Message, context);
            throw new FaultException<GatewayFault>(new GatewayFault
            {
                Message = ex.Message,
                ExceptionType = ex.GetType().Name
            }, new CoreWCF.FaultReason(ex.Message));
        }
    }
}
