using System.Collections.Concurrent;
using System.Data.OleDb;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Restaurant.Contracts;
using Restaurant.Licensing;
using Restaurant.Service.Data;
namespace Restaurant.Service.Licensing;

/// <summary>
/// Licence, trial and seat enforcement.
///
/// New install: 15 days, then new bills and new KOTs are refused. Reports, printing of
/// saved bills, backup and restore are never refused.
///
/// The start of the trial is kept in THREE places: a file under ProgramData, a registry
/// key, and the database itself. Uninstalling removes none of them, so reinstalling does
/// not restart it. The records are sealed with an HMAC (the seal never leaves this
/// machine), so an edited record is ignored and the earliest valid start date wins.
/// The same installation code pins a purchased key to this machine.
/// </summary>
public sealed class LicenceManager
{
    /// <summary>Issuing machine's public key (TORRAVIO Restaurant). The matching private key never ships.</summary>
    private const string TorravioPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0dCyH+iGJZtV6p/jYVZMiuKSrG9P+93Mvr2lQkGyUeErd8snXhmb7mdBeQiIx5xje+VHGuilgJNRTTQKGzNO9Q==";

    /// <summary>
    /// Days from the recorded start until new bills and KOTs are refused. For example, a start of
    /// the 1st plus 15 days ends the trial on the 16th at the same time of day.
    /// </summary>
    public const int TrialDays = 15;

    /// <summary>Longer window for databases that already had data when the trial started (upgrades).</summary>
    public const int ExistingCustomerDays = 60;

    /// <summary>The trial window the current start date was recorded with.</summary>
    private int _trialDays = TrialDays;

    /// <summary>A PC counts as "using" a seat for a while after it was last seen.</summary>
    private static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(15);

    private const string RegistryPath = @"SOFTWARE\TORRAVIO Cytanex\Restaurant POS";

    private readonly JetDatabase _database;
    private readonly ILogger<LicenceManager> _log;
    private readonly string _folder;
    private readonly bool _useRegistry = true;
    private readonly DateTime? _testNow;

    /// <summary>
    /// Keyed by computer name in any letter case, holding the last time each PC was seen. Entries
    /// older than ActiveWindow are dropped by Seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _pcs = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private readonly string _machineId;
    private readonly string _publicKey = TorravioPublicKey;

    /// <summary>
    /// A per-machine HMAC key derived from the machine id. A trial record copied from another PC
    /// fails its seal here and is ignored.
    /// </summary>
    private readonly byte[] _seal;
    private DateTime _trialStartUtc;
    private DateTime _lastSeenUtc;
    private bool _existingCustomer;
    private LicencePayload? _licence;

    /// <summary>A bill/KOT insert in any character case.</summary>
    private static readonly Regex BillingInsert = new(
        @"^\s*insert\s+into\s+\[?(tblTranMaster|tblTranDetail|tblTranMasterp|tblTranDetailp)\]?[\s(]",
        RegexOptions.IgnoreCase);

    public LicenceManager(JetDatabase database, IConfiguration config, ILogger<LicenceManager> log)
    {
        _database = database;
        _log = log;
        _folder = Path.GetFullPath(
            Environment.ExpandEnvironmentVariables(config["Licence:Folder"] ?? @"%ProgramData%\TORRAVIO Restaurant\Licence"));
        _machineId = MachineId();
        InstallationCode = LicenceFormat.InstallationCode(_machineId);
        // The seal depends only on the machine id, so it stays the same across reinstalls, and
        // records written by an earlier install still verify.
        _seal = SHA256.HashData(Encoding.UTF8.GetBytes("TORRAVIO-RPOS-SEAL|" + _machineId));
    }

    /// <summary>The code shown on this PC's licence screen. It identifies the machine only.</summary>
    public string InstallationCode { get; }

    private DateTime UtcNow => _testNow ?? DateTime.UtcNow;

    /// <summary>
    /// Establishes the trial. The true start date is the earliest recorded anywhere - a
    /// user deleting the file or the registry key must not restart it.
    /// </summary>
    public void Load()
    {
        // Everything under this lock reads and writes the same trial fields that Status updates.
        // Taking it keeps Load and Status from interleaving their saves.
        lock (_sync)
        {
            var trials = new List<(DateTime Start, DateTime Seen, int Days, bool Existing)>();
            foreach (var stored in ReadAll("Trial"))
            {
                // A record that is unsealed, tampered with, or from another machine is skipped
                // rather than treated as an error. If every record is rejected, a new trial
                // starts.
                if (TryOpenTrial(stored, out var trial))
                    trials.Add(trial);
            }

            if (trials.Count > 0)
            {
                // The earliest start wins; never extend it.
                var first = trials.OrderBy(t => t.Start).First();
                _trialStartUtc = first.Start;
                _trialDays = first.Days;
                _existingCustomer = first.Existing;
                // The latest clock reading from any record is kept, even when it comes from a
                // record other than the one that set the start date.
                _lastSeenUtc = trials.Max(t => t.Seen);
            }
            else
            {
                // First ever run of this installation.
                _existingCustomer = CountBills() > 0;
                _trialDays = _existingCustomer ? ExistingCustomerDays : TrialDays;
                _trialStartUtc = UtcNow;
                _lastSeenUtc = UtcNow;
                _log.LogWarning("Licence: trial started ({Days} days{Existing}), installation code {Code}",
                    _trialDays, _existingCustomer ? ", existing customer" : "", InstallationCode);
            }

            // Remember the latest time we have ever seen the system clock, so that setting
            // it back does not buy more days.
            if (UtcNow > _lastSeenUtc)
                _lastSeenUtc = UtcNow;
            // Always rewritten, so that every place, including a deleted file or registry key,
            // holds the winning record again.
            SaveTrial();

            // Current licence key, if any.
            _licence = null;
            // The first key that verifies and names this machine's installation code wins. Keys
            // for another PC are passed over silently.
            foreach (var key in ReadAll("Key"))
            {
                var payload = LicenceFormat.Verify(key, _publicKey, out _);
                if (payload != null && LicenceFormat.NormalizeCode(payload.InstallationCode) == LicenceFormat.NormalizeCode(InstallationCode))
                {
                    _licence = payload;
                    Store("Key", key);   // make sure it is held in every place
                    break;
                }
            }
        }
    }

    public LicenceStatus Status()
    {
        lock (_sync)
        {
            // The clock high-water mark is persisted at most about once an hour, which limits
            // writes to the file, registry and database on every status call.
            if (UtcNow > _lastSeenUtc.AddHours(1))
            {
                _lastSeenUtc = UtcNow;
                SaveTrial();
            }

            var status = new LicenceStatus {InstallationCode = InstallationCode, ActivePcs = ActivePcs()};

            // A valid licence allows billing with no expiry. An expired AMC only changes the
            // message and never blocks billing.
            if (_licence != null)
            {
                status.State = "Licensed";
                status.LicensedTo = _licence.LicensedTo;
                status.Edition = _licence.Pcs > 1 ? "Multi-terminal" : "Single PC";
                status.Pcs = _licence.Pcs;
                status.KeyId = _licence.KeyId;
                status.BillingAllowed = true;
                if (DateTime.TryParseExact(_licence.AmcUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var amc))
                {
                    status.AmcUntil = amc;
                    // The AMC date is a local calendar date, so it is compared with today's local
                    // date. It counts as expired from the day after AmcUntil.
                    status.AmcExpired = UtcNow.ToLocalTime().Date > amc;
                }
                status.Message = $"Licensed to {status.LicensedTo} - {status.Edition}" +
                                 (status.Pcs > 1 ? $" ({status.Pcs} billing PCs)" : "") +
                                 (status.AmcExpired ? $". AMC ended on {status.AmcUntil:dd/MM/yyyy}: renew it for updates and support." : ".");
                return status;
            }

            var trialEnd = _trialStartUtc.AddDays(_trialDays);
            // If the clock was set back, the time is taken from the highest clock ever seen, so
            // turning the clock back cannot add days.
            var now = _lastSeenUtc > UtcNow ? _lastSeenUtc : UtcNow;
            // Rounded up, so any part of a day counts as a day left. For example, 0.2 days
            // remaining shows 1 and still allows billing, while exactly 0 or less refuses it.
            var daysLeft = (int)Math.Ceiling((trialEnd - now).TotalDays);
            status.TrialEnds = trialEnd.ToLocalTime();
            status.DaysLeft = Math.Max(0, daysLeft);
            status.ExistingCustomer = _existingCustomer;
            status.BillingAllowed = daysLeft > 0;
            status.State = daysLeft > 0 ? "Trial" : "TrialExpired";
            status.Message = daysLeft > 0
                ? (_existingCustomer
                    ? $"Existing customer: email your installation code for your free licence key. {status.DaysLeft} day(s) left."
                    : $"Free trial: {status.DaysLeft} day(s) left.")
                : "The trial has ended. New bills and KOTs need a licence key: email your installation code to support@posvendor.example. Reports, backup and restore still work.";
            return status;
        }
    }

    /// <summary>Verifies and stores a key. Throws InvalidOperationException with the reason.</summary>
    public LicenceStatus Activate(string key)
    {
        // The key is checked before the lock is taken. A rejected key never changes the stored
        // licence.
        var payload = LicenceFormat.Verify(key, _publicKey, out var problem);
        if (payload == null)
            throw new InvalidOperationException(problem);
        if (LicenceFormat.NormalizeCode(payload.InstallationCode) != LicenceFormat.NormalizeCode(InstallationCode))
            throw new InvalidOperationException(
                $"This licence key is for another PC (installation code {payload.InstallationCode}). " +
                $"This PC's code is {InstallationCode}: email it to support@posvendor.example.");

        lock (_sync)
        {
            _licence = payload;
            // The key is trimmed before storing, so it matches what Verify accepted when ReadAll
            // returns it on the next Load.
            Store("Key", key.Trim());
        }
        _log.LogWarning("Licence activated: {KeyId} {Name}, {Pcs} PC(s)", payload.KeyId, payload.LicensedTo, payload.Pcs);
        return Status();
    }

    /// <summary>
    /// Throws if the statement inserts a bill or a KOT and the trial is over.
    /// </summary>
    public void CheckStatement(string? sql)
    {
        // Only inserts into the bill and KOT tables are gated. Updates, selects and reports always
        // pass. A null statement is treated as empty and passes.
        if (!BillingInsert.IsMatch(sql ?? ""))
            return;

        var status = Status();
        if (!status.BillingAllowed)
            throw new InvalidOperationException(status.Message);
    }

    /// <summary>Records that a PC is in use, and refuses a new connection if all the licensed billing PCs are busy.</summary>
    public void Seen(string computer, bool newConnection)
    {
        if (string.IsNullOrEmpty(computer))
            return;

        // This uses the real clock rather than UtcNow, so seat expiry follows wall time.
        var now = DateTime.UtcNow;
        foreach (var entry in _pcs)
        {
            // Stale PCs are pruned first, so a PC that has been silent longer than ActiveWindow
            // frees its seat before the count below is taken.
            if (now - entry.Value > ActiveWindow)
                _pcs.TryRemove(entry.Key, out _);
        }

        // Only a PC not already counted can be refused. A PC that reconnects always keeps its
        // seat.
        if (newConnection && !_pcs.ContainsKey(computer))
        {
            LicencePayload? licence;
            lock (_sync)
            {
                licence = _licence;
            }
            // During a trial there is no licence, so the number of PCs is unlimited.
            if (licence != null && _pcs.Count >= licence.Pcs)
                throw new InvalidOperationException(
                    $"This licence allows {licence.Pcs} billing PC(s) and {_pcs.Count} are in use. " +
                    "Close RetailKey Dine on another PC, or ask TORRAVIO Cytanex (support@posvendor.example) to licence more PCs.");
        }
        _pcs[computer] = now;
    }

    private int ActivePcs()
    {
        var now = DateTime.UtcNow;
        return _pcs.Count(p => now - p.Value <= ActiveWindow);
    }

    // --- trial record (file + registry + database, HMAC-sealed) ----------

    private void SaveTrial()
    {
        // The record format is "T1|startTicks|seenTicks|days|existing", with the HMAC of that
        // string appended after a final '|'.
        var token = string.Join('|',
            "T1", _trialStartUtc.Ticks, _lastSeenUtc.Ticks, _trialDays, _existingCustomer ? 1 : 0);
        Store("Trial", token + "|" + Mac(token));
    }

    private bool TryOpenTrial(string sealedToken, out (DateTime Start, DateTime Seen, int Days, bool Existing) trial)
    {
        trial = default;
        // The seal is the text after the last '|', because the hex digest itself never contains
        // '|'.
        var split = sealedToken.LastIndexOf('|');
        if (split < 0)
            return false;

        var token = sealedToken[..split];
        // A fixed-time comparison, so the time taken does not reveal how many leading characters
        // of the seal matched.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Mac(token)), Encoding.ASCII.GetBytes(sealedToken[(split + 1)..])))
            return false;

        var parts = token.Split('|');
        // This version tag and field count must match SaveTrial. Changing the format without
        // accepting "T1" would make old records invalid and restart the trial.
        if (parts.Length != 5 || parts[0] != "T1")
            return false;

        trial = (new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc),
                 new DateTime(long.Parse(parts[2], CultureInfo.InvariantCulture), DateTimeKind.Utc),
                 int.Parse(parts[3], CultureInfo.InvariantCulture),
                 parts[4] == "1");
        return true;
    }

    /// <summary>HMAC over the token, keyed with a secret built from this machine id.</summary>
    private string Mac(string token) =>
        Convert.ToHexString(HMACSHA256.HashData(_seal, Encoding.UTF8.GetBytes(token)));

    // --- storage: file, registry and database ----------------------------

    private IEnumerable<string> ReadAll(string name)
    {
        var found = new List<string>();

        try
        {
            var file = Path.Combine(_folder, name.ToLowerInvariant() + ".dat");
            if (File.Exists(file))
                found.Add(File.ReadAllText(file).Trim());
        }
        catch { }

        if (_useRegistry)
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(RegistryPath);
                if (key?.GetValue(name) is string value)
                    found.Add(value);
            }
            catch { }
        }

        try
        {
            if (DbSetting("Licence" + name) is { Length: > 0 } stored)
                found.Add(stored);
        }
        catch { }   // licence records in the database are optional

        // Blank values are dropped and duplicates from the three places are merged. Differing
        // values are all returned for the caller to choose among.
        return found.Where(v => v.Length > 0).Distinct();
    }

    /// <summary>
    /// Each place is written independently. A failure in one is logged and does not stop the
    /// others.
    /// </summary>
    private void Store(string name, string value)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, name.ToLowerInvariant() + ".dat"), value);
        }
        catch (Exception exception)
        {
            _log.LogWarning("Licence: cannot write {Name} file: {Message}", name, exception.Message);
        }

        if (_useRegistry)
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .CreateSubKey(RegistryPath);
                key.SetValue(name, value);
            }
            catch (Exception exception)
            {
                _log.LogWarning("Licence: cannot write {Name} to the registry: {Message}", name, exception.Message);
            }
        }

        try
        {
            SetDbSetting("Licence" + name, value);
        }
        catch (Exception exception)
        {
            _log.LogWarning("Licence: cannot write {Name} to the database: {Message}", name, exception.Message);
        }
    }

    private string? DbSetting(string key)
    {
        if (!File.Exists(_database.Path))
            return null;
        using var conn = _database.CreateConnection();
        conn.Open();
        using var command = new OleDbCommand("SELECT [SettingValue] FROM [tblSettings] WHERE [SettingKey]=?", conn);
        command.Parameters.AddWithValue("@k", key);
        return command.ExecuteScalar() as string;
    }

    private void SetDbSetting(string key, string value)
    {
        if (!File.Exists(_database.Path))
            return;
        using var conn = _database.CreateConnection();
        conn.Open();
        // The connection is already open at this point, but a value longer than the column is
        // skipped rather than truncated, since a truncated sealed record would fail to verify.
        if (value.Length > 255)
            return;   // [SettingValue] is 255 characters; the file and the registry still hold it
        using var update = new OleDbCommand("UPDATE [tblSettings] SET [SettingValue]=? WHERE [SettingKey]=?", conn);
        update.Parameters.AddWithValue("@v", value);
        update.Parameters.AddWithValue("@k", key);
        // This is an upsert: it updates an existing row, and inserts one only when no row was
        // changed.
        if (update.ExecuteNonQuery() == 0)
        {
            using var insert = new OleDbCommand("INSERT INTO [tblSettings] ([SettingKey],[SettingValue]) VALUES (?,?)", conn);
            insert.Parameters.AddWithValue("@k", key);
            insert.Parameters.AddWithValue("@v", value);
            insert.ExecuteNonQuery();
        }
    }

    private int CountBills()
    {
        try
        {
            if (!File.Exists(_database.Path))
                return 0;
            using var conn = _database.CreateConnection();
            conn.Open();
            using var command = new OleDbCommand("SELECT COUNT(*) FROM [tblTranMaster]", conn);
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch
        {
            // An unreadable or missing database counts as no bills, which gives the shorter
            // new-install trial.
            return 0;
        }
        finally
        {
            // Pooled ACE connections keep the .mdb file open. Releasing them here avoids a held
            // file during a later restore.
            OleDbConnection.ReleaseObjectPool();
        }
    }

    private static string MachineId()
    {
        // The MachineGuid is generated at OS install and is stable across reinstalls of
        // this application. It is never shown to the user.
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                return guid;
        }
        catch { }
        // Used only when MachineGuid cannot be read. A renamed PC would then get a different
        // installation code and seal.
        return Environment.MachineName;
    }
}
