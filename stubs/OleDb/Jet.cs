// Part of the stand-in for the Windows-only Jet OLE DB provider: how values are stored in the SQLite file
// and handed back as Jet types, and how SQLite errors become Jet's OleDbException.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

internal static class Jet
{
    /// <summary>How long a statement waits out another connection's lock before it fails as Jet's "currently locked".</summary>
    internal const int BusyWaitSeconds = 5;

    /// <summary>How long a new transaction waits for another connection's transaction to end.</summary>
    internal const int TransactionWaitSeconds = 20;

    /// <summary>Dates are kept as text in one fixed layout, so they compare and sort as dates.</summary>
    internal const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Jet's True.</summary>
    internal const long True = -1;

    /// <summary>
    /// Jet itself keeps a date as a double (an OLE Automation date). Here a stored date is text in
    /// DateFormat, and this pattern lets InferType tell such text from other text.
    /// </summary>
    private static readonly Regex StoredDate = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", RegexOptions.CultureInvariant);

    internal static string SqliteConnectionString(string path) => new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = SqliteOpenMode.ReadWrite,
        Pooling = false,
        DefaultTimeout = BusyWaitSeconds,
    }.ToString();

    internal static void Run(Action action) => Run(() => { action(); return 0; });

    internal static T Run<T>(Func<T> action)
    {
        try { return action(); }
        catch (SqliteException ex) { throw Map(ex); }
    }

    internal static string? ReadMeta(SqliteConnection conn, string name)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT count(*) FROM sqlite_master WHERE type='table' AND name='{OleDbConnection.MetaTable}'";
        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0) return null;
        cmd.CommandText = $"SELECT Value FROM {OleDbConnection.MetaTable} WHERE Name=$n";
        cmd.Parameters.AddWithValue("$n", name);
        return cmd.ExecuteScalar() as string;
    }

    internal static void WriteMeta(SqliteConnection conn, string name, string? value)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"CREATE TABLE IF NOT EXISTS {OleDbConnection.MetaTable} (Name TEXT PRIMARY KEY, Value TEXT)";
        cmd.ExecuteNonQuery();
        cmd.CommandText = value == null
            ? $"DELETE FROM {OleDbConnection.MetaTable} WHERE Name=$n"
            : $"INSERT OR REPLACE INTO {OleDbConnection.MetaTable} (Name, Value) VALUES ($n, $v)";
        cmd.Parameters.AddWithValue("$n", name);
        cmd.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>A parameter value as the SQLite file keeps it.</summary>
    internal static object ToStorage(object? value, OleDbType type)
    {
        if (value == null || value is DBNull) return DBNull.Value;
        if (type == OleDbType.Date && value is string s && TextDate(s) is DateTime parsed)
            value = parsed;
        // Jet keeps a Currency value as exact fixed point with four decimal places, and a GUID as
        // 16 bytes. Here a decimal becomes a double, losing any digits past a double's precision,
        // and a GUID becomes upper-case braced text.
        return value switch
        {
            DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
            DateTimeOffset o => o.DateTime.ToString(DateFormat, CultureInfo.InvariantCulture),
            TimeSpan t => DateTime.FromOADate(0).Add(t).ToString(DateFormat, CultureInfo.InvariantCulture),
            bool b => b ? True : 0L,
            decimal m => (double)m,
            float f => (double)f,
            Guid g => g.ToString("B").ToUpperInvariant(),
            char c => c.ToString(),
            Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
            byte or sbyte or short or ushort or int or uint or long => Convert.ToInt64(value, CultureInfo.InvariantCulture),
            ulong u => (double)u,
            _ => value,
        };
    }

    /// <summary>Text as Jet reads it into a date column: by the machine's date and time formats, a time alone
    /// on Jet's zero date; null when it holds no date.</summary>
    internal static DateTime? TextDate(string s)
    {
        if (DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        if (!DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out d)) return null;
        return d.Date == DateTime.MinValue ? JetFunctions.ZeroDate + d.TimeOfDay : d;
    }

    /// <summary>The CLR type a column of this declared SQLite type reads as; null where it depends on the values
    /// (an expression, or a COUNTER, which SQLite must declare as plain INTEGER).</summary>
    internal static Type? ClrType(string? declared)
    {
        var t = (declared ?? "").ToUpperInvariant();
        int cut = t.IndexOfAny(new[] { '(', ' ' });
        if (cut >= 0) t = t[..cut];
        return t switch
        {
            "VARCHAR" or "LONGTEXT" => typeof(string),
            "DATETIME" => typeof(DateTime),
            "BIT" => typeof(bool),
            "CURRENCY" or "DECIMAL" => typeof(decimal),
            "LONG" => typeof(int),
            "SMALLINT" => typeof(short),
            "TINYINT" => typeof(byte),
            "DOUBLE" => typeof(double),
            "SINGLE" => typeof(float),
            "GUID" => typeof(Guid),
            "LONGBINARY" or "BINARY" => typeof(byte[]),
            _ => null,
        };
    }

    /// <summary>The type of a column Jet would have typed from its expression, read off all its values.</summary>
    internal static Type InferType(IEnumerable<object?> values)
    {
        bool any = false, whole = true, real = false, dates = true, text = false, blob = false, wide = false;
        foreach (var v in values)
        {
            if (v == null || v is DBNull) continue;
            any = true;
            switch (v)
            {
                case long l: if (l is < int.MinValue or > int.MaxValue) wide = true; dates = false; break;
                case double: real = true; whole = false; dates = false; break;
                case string s: text = true; whole = false; if (!StoredDate.IsMatch(s)) dates = false; break;
                default: blob = true; whole = false; dates = false; break;
            }
        }
        if (!any) return typeof(string);
        if (blob) return typeof(byte[]);
        if (text) return dates && !real ? typeof(DateTime) : typeof(string);
        if (real) return typeof(decimal);
        return whole && !wide ? typeof(int) : typeof(long);
    }

    /// <summary>The declared type SELECT … INTO gives a column read as this type.</summary>
    internal static string DeclaredType(Type type) =>
        type == typeof(string) ? "LONGTEXT"
        : type == typeof(DateTime) ? "DATETIME"
        : type == typeof(bool) ? "BIT"
        : type == typeof(decimal) ? "CURRENCY REAL"
        : type == typeof(int) || type == typeof(long) ? "LONG"
        : type == typeof(short) ? "SMALLINT"
        : type == typeof(byte) ? "TINYINT"
        : type == typeof(double) ? "DOUBLE"
        : type == typeof(float) ? "SINGLE"
        : type == typeof(Guid) ? "GUID"
        : "LONGBINARY";

    internal static bool IsText(string declared) => ClrType(declared) == typeof(string);

    /// <summary>A stored value as the Jet column type gives it.</summary>
    internal static object FromStorage(object? value, Type type)
    {
        if (value == null || value is DBNull) return DBNull.Value;
        try
        {
            if (type == typeof(string)) return value is byte[] b ? Text.Encoding.UTF8.GetString(b) : Convert.ToString(value, CultureInfo.InvariantCulture)!;
            if (type == typeof(DateTime)) return value switch
            {
                string s => ParseDate(s),
                double d => DateTime.FromOADate(d),
                long l => DateTime.FromOADate(l),
                _ => value,
            };
            if (type == typeof(bool)) return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            if (type == typeof(decimal)) return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            // A stored whole number outside the Int32 range comes back as a long for a LONG
            // column, which in Jet holds only 32-bit values.
            if (type == typeof(int)) return value is long l && (l < int.MinValue || l > int.MaxValue) ? l : (object)Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (type == typeof(Guid)) return value is byte[] g ? new Guid(g) : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            if (type == typeof(byte[])) return value is string t ? Text.Encoding.UTF8.GetBytes(t) : value;
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return value;
        }
    }

    internal static DateTime ParseDate(string s)
    {
        if (DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        return DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d) ? d : throw new FormatException("Data type mismatch in criteria expression.");
    }

    internal static string OleDbTypeName(Type type) => type == typeof(string) ? "DBTYPE_WVARCHAR"
        : type == typeof(int) ? "DBTYPE_I4"
        : type == typeof(short) ? "DBTYPE_I2"
        : type == typeof(byte) ? "DBTYPE_UI1"
        : type == typeof(bool) ? "DBTYPE_BOOL"
        : type == typeof(DateTime) ? "DBTYPE_DATE"
        : type == typeof(decimal) ? "DBTYPE_CY"
        : type == typeof(double) ? "DBTYPE_R8"
        : type == typeof(float) ? "DBTYPE_R4"
        : type == typeof(Guid) ? "DBTYPE_GUID"
        : type == typeof(byte[]) ? "DBTYPE_BINARY"
        : "DBTYPE_VARIANT";

    /// <summary>An SQLite error as the Jet engine would have reported it.</summary>
    internal static OleDbException Map(SqliteException ex)
    {
        string m = ex.Message;
        string Tail(string after)
        {
            int i = m.IndexOf(after, StringComparison.OrdinalIgnoreCase);
            return i < 0 ? "" : m[(i + after.Length)..].Trim().Trim('\'', '"', '.');
        }
        switch (ex.SqliteErrorCode)
        {
            case 5: // SQLITE_BUSY
            case 6: // SQLITE_LOCKED
                return new OleDbException("Could not update; currently locked.", 3218, ex);
            case 11: // SQLITE_CORRUPT
            case 26: // SQLITE_NOTADB
                return new OleDbException("Unrecognized database format.", -1206, ex);
            case 14: // SQLITE_CANTOPEN
                return new OleDbException("Unspecified error", -1032, ex);
            case 8: // SQLITE_READONLY
                return new OleDbException("Cannot update. Database or object is read-only.", 3027, ex);
            case 19: // SQLITE_CONSTRAINT
                if (m.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) || m.Contains("PRIMARY KEY", StringComparison.OrdinalIgnoreCase))
                    return new OleDbException("The changes you requested to the table were not successful because they would create duplicate values in the index, primary key, or relationship. Change the data in the field or fields that contain duplicate data, remove the index, or redefine the index to permit duplicate entries and try again.", -1605, ex);
                if (m.Contains("NOT NULL", StringComparison.OrdinalIgnoreCase))
                    return new OleDbException($"The field '{Tail("failed:")}' cannot contain a Null value because the Required property for this field is set to True. Enter a value in this field.", -1607, ex);
                break;
        }
        if (m.Contains("no such table", StringComparison.OrdinalIgnoreCase))
            return new OleDbException($"The Microsoft Jet database engine cannot find the input table or query '{Tail("no such table:")}'. Make sure it exists and that its name is spelled correctly.", -1305, ex);
        if (m.Contains("no such column", StringComparison.OrdinalIgnoreCase))
            return new OleDbException("No value given for one or more required parameters.", -3010, ex);
        if (m.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            return new OleDbException($"Table '{Tail("table").Replace(" already exists", "")}' already exists.", -1303, ex);
        if (m.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
            return new OleDbException($"Field '{Tail("duplicate column name:")}' already exists in table.", -1306, ex);
        if (m.Contains("no such index", StringComparison.OrdinalIgnoreCase))
            return new OleDbException($"Cannot find index '{Tail("no such index:")}'.", -1404, ex);
        if (m.Contains("syntax error", StringComparison.OrdinalIgnoreCase))
            return new OleDbException("Syntax error in query expression. " + m, -3100, ex);
        if (m.Contains("datatype mismatch", StringComparison.OrdinalIgnoreCase) || m.Contains("Data type mismatch", StringComparison.Ordinal))
            return new OleDbException("Data type mismatch in criteria expression.", -3030, ex);
        // Any other SQLite error keeps SQLite's own wording, cut after its first colon when it has
        // the "SQLite Error" prefix, so such messages do not read as Jet's do.
        return new OleDbException(m.StartsWith("SQLite Error", StringComparison.Ordinal) ? m[(m.IndexOf(':') + 1)..].Trim().TrimEnd('.').Trim('\'') : m, -1, ex);
    }
}
