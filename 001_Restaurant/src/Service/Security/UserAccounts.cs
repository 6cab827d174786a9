using System.Collections.Concurrent;
using System.Data;
using System.Data.OleDb;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Restaurant.Service.Data;

namespace Restaurant.Service.Security;

/// <summary>
/// Who signs in, against the store's own table tblUserLogin. The administrator is UserAutoID 4.
///
/// Passwords are kept in the "PasswordHash" column as PBKDF2-SHA256 with a random salt, 100,000
/// rounds and a 32 byte hash, as one text field "PBKDF2$100000$salt$hash". Where a user still has a
/// plain word in the "Password" column, it is compared as is, and the first time that user signs in
/// the hash is saved and the plain column cleared (when the store has the PasswordHash column).
/// Sessions live in memory only: restarting the service closes them.
/// </summary>
public sealed class UserAccounts
{
    // The header the session token travels in; the token comes back in the sign-in reply.
    public const string SessionHeader = "EvnoRixSession";

    const int Iterations = 100_000;
    const int SaltBytes = 16;
    const int HashBytes = 32;
    public const int AdminId = 4;

    readonly JetDatabase _db;
    readonly Microsoft.Extensions.Logging.ILogger _log;
    readonly ConcurrentDictionary<string, (int Id, DateTime Until)> _sessions = new();

    // Wrong manager PINs in the last minutes: too many and the desk is refused for a while (the
    // administrator's password still works) instead of letting the digits be guessed by brute force.
    readonly ConcurrentQueue<DateTime> _pinFailures = new();

    sealed record User(int Id, string Name, string Type, bool Active, string Hash, string Plain);

    public UserAccounts(JetDatabase db, Microsoft.Extensions.Logging.ILogger<UserAccounts> log)
    { _db = db; _log = log; }

    /// <summary>A fresh salted hash of a password, as the column expects it.</summary>
    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(password ?? ""), salt, Iterations,
            HashAlgorithmName.SHA256, HashBytes);
        return $"PBKDF2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>The password against a stored hash, in constant time.</summary>
    public static bool Matches(string password, string stored)
    {
        // Anything other than four "$" parts with a numeric round count is a non-match, so a
        // malformed or empty stored value never signs anyone in.
        var parts = (stored ?? "").Split('$');
        if (parts.Length != 4 || parts[0] != "PBKDF2" || !int.TryParse(parts[1], out var rounds)) return false;
        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var wanted = Convert.FromBase64String(parts[3]);
            // Rounds and hash length come from the stored text, not the constants, so hashes
            // written with other settings still verify.
            var got = Rfc2898DeriveBytes.Pbkdf2(
                System.Text.Encoding.UTF8.GetBytes(password ?? ""), salt, rounds,
                HashAlgorithmName.SHA256, wanted.Length);
            // Any bad Base64 or invalid round count lands in the catch below and counts as a wrong
            // password.
            return CryptographicOperations.FixedTimeEquals(got, wanted);
        }
        catch { return false; }
    }

    /// <summary>
    /// The column is probed by querying it: a store without PasswordHash makes the SELECT throw,
    /// which reads as "not there".
    /// </summary>
    bool HasHashColumn(OleDbConnection c)
    {
        try
        {
            using var cmd = new OleDbCommand("SELECT TOP 1 [PasswordHash] FROM [tblUserLogin]", c);
            cmd.ExecuteScalar();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Replaces every password still stored in clear text by its hash and clears the plain
    /// column. Idempotent: a row whose plain column is already empty is left alone.
    /// </summary>
    public int HashPlainPasswords()
    {
        using var c = _db.CreateConnection(); JetDatabase.Open(c);
        if (!HasHashColumn(c)) return 0;
        // Rows are gathered first and updated afterwards, so the reader is closed before the same
        // connection runs UPDATEs.
        var rows = new List<(int Id, string Plain)>();
        using (var cmd = new OleDbCommand(
            "SELECT [UserAutoID], [Password] FROM [tblUserLogin] WHERE [Password] IS NOT NULL AND [Password]<>''", c))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) rows.Add((Convert.ToInt32(r[0]), Convert.ToString(r[1]) ?? ""));
        foreach (var (id, plain) in rows)
        {
            using var up = new OleDbCommand(
                "UPDATE [tblUserLogin] SET [PasswordHash]=?, [Password]='' WHERE [UserAutoID]=?", c);
            up.Parameters.AddWithValue("@h", Hash(plain));
            up.Parameters.AddWithValue("@i", id);
            up.ExecuteNonQuery();
        }
        if (rows.Count > 0)
            _log.LogInformation("Passwords: {Count} plain password(s) replaced by salted hashes", rows.Count);
        return rows.Count;
    }

    /// <summary>
    /// The where text is joined into the SQL, so callers pass only fixed clauses with one "?" bound
    /// to the value.
    /// </summary>
    static User? Read(OleDbConnection c, string where, object value)
    {
        using var cmd = new OleDbCommand("SELECT * FROM [tblUserLogin] WHERE " + where, c);
        cmd.Parameters.AddWithValue("@v", value);
        using var r = cmd.ExecuteReader();
        // A missing column reads as "", which lets the same code run on stores without
        // PasswordHash or Active.
        string Col(string name)
        { try { var i = r.GetOrdinal(name); return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)) ?? ""; } catch { return ""; } }
        // Only the first matching row is used; a duplicated user name signs in as whichever row
        // the store returns first.
        if (!r.Read()) return null;
        // An empty Active counts as active, so a store with no Active column or a null value lets
        // everyone in.
        var active = Col("Active");
        return new User(Convert.ToInt32(r["UserAutoID"]), Col("UserName"), Col("UserType"),
            active == "" || active == "1" || string.Equals(active, "True", StringComparison.OrdinalIgnoreCase),
            Col("PasswordHash"), Col("Password"));
    }

    bool Check(OleDbConnection c, User u, string password)
    {
        // Once a hash exists the plain column is ignored, even if it still holds a word.
        if (u.Hash != "") return Matches(password, u.Hash);
        // An empty plain column never matches, so a user with neither hash nor word cannot sign in
        // even with an empty password.
        if (u.Plain == "" || !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(u.Plain), System.Text.Encoding.UTF8.GetBytes(password ?? "")))
            return false;
        // Upgrading on a successful sign-in means the plain word is cleared the first time it is
        // proven correct.
        if (HasHashColumn(c)) SetHash(c, u.Id, password);  // the word travels as is just once
        return true;
    }

    static void SetHash(OleDbConnection c, int id, string password)
    {
        using var cmd = new OleDbCommand(
            "UPDATE [tblUserLogin] SET [PasswordHash]=?, [Password]='' WHERE [UserAutoID]=?", c);
        cmd.Parameters.AddWithValue("@h", Hash(password));
        cmd.Parameters.AddWithValue("@i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A desk signs in with its user name and password. A session unused for 24 hours stops existing.
    /// </summary>
    public (int Id, string Name, string Type, string Session)? Verify(string name, string password)
    {
        using var c = _db.CreateConnection(); JetDatabase.Open(c);
        var u = Read(c, "[UserName]=?", name ?? "");
        if (u == null || !u.Active || !Check(c, u, password))
        { _log.LogInformation("Sign-in refused for {User}", name); return null; }
        // 24 random bytes give a 48 character hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // Expiry uses local time; a clock change moves every session's end with it.
        _sessions[token] = (u.Id, DateTime.Now.AddHours(24));
        return (u.Id, u.Name, u.Type, token);
    }

    /// <summary>
    /// Whether the password is the administrator's; when a name is given, it must be the
    /// administrator's user name too.
    /// </summary>
    public bool IsAdmin(string password, string? name = null)
    {
        using var c = _db.CreateConnection(); JetDatabase.Open(c);
        var u = Read(c, "[UserAutoID]=?", AdminId);
        // The name is compared case-sensitively, unlike a lookup by name in the store, which may
        // ignore case.
        return u != null && (name == null || string.Equals(u.Name, name, StringComparison.Ordinal))
            && Check(c, u, password);
    }

    /// <summary>Whether the administrator still signs in with the factory password.</summary>
    public bool AdminHasFactoryPassword()
    {
        // A successful match against a plain "admin" also upgrades it to a hash, as any sign-in
        // does.
        return IsAdmin("admin", null);
    }

    /// <summary>The user behind a session's token, and refreshes it. 0 when not signed in.</summary>
    public int SessionUser(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_sessions.TryGetValue(token, out var s)) return 0;
        // Expired sessions are dropped only when presented; unused tokens stay in memory until the
        // service restarts.
        if (DateTime.Now > s.Until) { _sessions.TryRemove(token, out _); return 0; }
        // Every use pushes the end back 24 hours, so an active session never expires.
        _sessions[token] = (s.Id, DateTime.Now.AddHours(24));
        return s.Id;
    }

    static void Policy(string password)
    {
        // Length counts UTF-16 chars, so 6 to 64 inclusive; the limit bounds the work of hashing.
        if (string.IsNullOrEmpty(password) || password.Length < 6)
            throw new InvalidOperationException("The password must have at least 6 characters.");
        if (password.Length > 64) throw new InvalidOperationException("The password can have at most 64 characters.");
    }

    /// <summary>
    /// The person at the desk changes their own password, confirmed with the current one. It writes
    /// the hash, never the plain word, and clears any word left over in the "Password" column.
    /// </summary>
    public void ChangeOwn(string name, string current, string next)
    {
        // The new password is checked before the store is opened, so a too-short one fails without
        // touching the database.
        Policy(next);
        using var c = _db.CreateConnection(); JetDatabase.Open(c);
        var u = Read(c, "[UserName]=?", name ?? "");
        if (u == null || !Check(c, u, current))
            throw new UnauthorizedAccessException("The current password is not correct.");
        SetHash(c, u.Id, next);
        _log.LogInformation("Password of user {Id} changed by the user", u.Id);
    }

    /// <summary>The administrator sets the password of any user (a desk that has lost theirs).</summary>
    public void Set(string session, int userId, string next)
    {
        var who = SessionUser(session);
        if (who == 0) throw new UnauthorizedAccessException("Sign in again to change a password.");
        // A signed-in user may also reset their own password here without giving the current one.
        if (who != AdminId && who != userId)
            throw new UnauthorizedAccessException("Only the administrator can change another user's password.");
        Policy(next);
        using var c = _db.CreateConnection(); JetDatabase.Open(c);
        if (Read(c, "[UserAutoID]=?", userId) == null)
            throw new InvalidOperationException("The user does not exist.");
        SetHash(c, userId, next);
        _log.LogInformation("Password of user {Id} set by user {Who}", userId, who);
    }

    bool HasPinColumn(OleDbConnection c)
    {
        try
        {
            using var cmd = new OleDbCommand("SELECT TOP 1 [PinHash] FROM [tblUserLogin]", c);
            cmd.ExecuteScalar();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A manager's PIN, 4 to 6 digits: a second way to confirm an order besides the administrator's
    /// password. Only the administrator gives one out; an empty PIN takes it away.
    /// The PIN is stored hashed like a password, never as digits.
    /// </summary>
    public void SetPin(string session, int userId, string pin)
    {
        if (SessionUser(session) != AdminId)
            throw new UnauthorizedAccessException("Only the administrator can set a manager PIN.");
        // Surrounding spaces are trimmed before the digit check, so " 1234 " is stored as the hash
        // of "1234".
        pin = (pin ?? "").Trim();
        if (pin != "" && !System.Text.RegularExpressions.Regex.IsMatch(pin, @"^\d{4,6}$"))
            throw new InvalidOperationException("A manager PIN is 4 to 6 digits.");
        using var c = _db.CreateConnection(); JetDatabase.Open(c);
        if (!HasPinColumn(c)) throw new InvalidOperationException("The database has not been updated yet (update 18). Restart the EvnoRix Dine service.");
        if (Read(c, "[UserAutoID]=?", userId) == null)
            throw new InvalidOperationException("The user does not exist.");
        // Salted hashes can't be compared directly, so uniqueness means testing the PIN against
        // every other active holder's hash.
        if (pin != "") { var owner = PinOwner(c, pin, userId); if (owner != null) throw new InvalidOperationException("Another manager already has this PIN: choose another."); }  // unique, like a sign-in
        using var cmd = new OleDbCommand("UPDATE [tblUserLogin] SET [PinHash]=? WHERE [UserAutoID]=?", c);
        cmd.Parameters.AddWithValue("@h", pin == "" ? DBNull.Value : Hash(pin));
        cmd.Parameters.AddWithValue("@i", userId);
        cmd.ExecuteNonQuery();
        _log.LogInformation("Manager PIN of user {Id} {What} by the administrator", userId, pin == "" ? "removed" : "set");
    }

    /// <summary>
    /// Each row costs a full PBKDF2 run, so checking a PIN grows with the number of PIN holders.
    /// </summary>
    static string? PinOwner(OleDbConnection c, string pin, int exceptId = 0)
    {
        using var cmd = new OleDbCommand(
            "SELECT [UserAutoID], [UserName], [PinHash], [Active] FROM [tblUserLogin] WHERE [PinHash] IS NOT NULL AND [PinHash]<>''", c);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (Convert.ToInt32(r[0]) == exceptId) continue;
            var active = r.IsDBNull(3) ? "" : Convert.ToString(r[3]) ?? "";
            // Inactive users' PINs are skipped, with the same empty-means-active rule as sign-in.
            if (active != "" && active != "1" && !string.Equals(active, "True", StringComparison.OrdinalIgnoreCase)) continue;
            if (Matches(pin, Convert.ToString(r[2]) ?? "")) return Convert.ToString(r[1]) ?? "";
        }
        return null;
    }

    /// <summary>
    /// Which user a PIN belongs to, null when it is wrong or the store is not updated. Wrong PINs
    /// are counted: five in the last five minutes and further PINs are refused until the time
    /// passes. The administrator's password bypasses this.
    /// </summary>
    public string? CheckPin(string? pin)
    {
        var now = DateTime.Now;
        while (_pinFailures.TryPeek(out var t) && t < now.AddMinutes(-5)) _pinFailures.TryDequeue(out _);
        // The lock is service-wide, not per desk: five wrong PINs from any desks block every PIN.
        if (_pinFailures.Count >= 5)
            throw new UnauthorizedAccessException("Too many wrong PINs: wait 5 minutes or use the administrator's password.");
        // A badly formed PIN counts as a failure without touching the database.
        if (!System.Text.RegularExpressions.Regex.IsMatch(pin ?? "", @"^\d{4,6}$")) { _pinFailures.Enqueue(now); return null; }
        using var c = _db.CreateConnection(); JetDatabase.Open(c);
        // A store without the PIN column returns null without counting a failure.
        if (!HasPinColumn(c)) return null;
        var who = PinOwner(c, pin!);
        if (who == null) { _pinFailures.Enqueue(now); _log.LogInformation("Manager PIN refused"); }
        return who;
    }

    /// <summary>The names of the users that have a manager PIN.</summary>
    public string[] PinHolders()
    {
        using var c = _db.CreateConnection(); JetDatabase.Open(c);
        if (!HasPinColumn(c)) return Array.Empty<string>();
        using var cmd = new OleDbCommand("SELECT [UserName] FROM [tblUserLogin] WHERE [PinHash] IS NOT NULL AND [PinHash]<>'' ORDER BY [UserName]", c);
        var list = new List<string>(); using var r = cmd.ExecuteReader(); while (r.Read()) list.Add(Convert.ToString(r[0]) ?? "");
        return list.ToArray();
    }

    // Whether a query on tblUserLogin would read the password or PIN columns, by name or through
    // "SELECT *". The other account columns stay readable.
    public static bool TouchesPasswords(string? sql)
    {
        var s = (sql ?? "").ToLowerInvariant();
        // Matching is by plain substring on lower case text, so any mention of these words, even
        // in a literal or comment, counts.
        if (!s.Contains("tbluserlogin")) return false;
        return s.Contains("password") || s.Contains("pinhash")
            || System.Text.RegularExpressions.Regex.IsMatch(s, @"select\s+((distinct|distinctrow|all)\s+)?(top\s+\d+\s+)?((\w+|\[[^\]]*\])\s*\.\s*)?\*");
    }
}
