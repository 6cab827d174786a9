/*
 * Normalises a database path, builds Jet OLE DB connection strings from it, and creates the
 * database file when it is missing. Creation happens on a second instance aimed at a temporary
 * ".creating" file. That instance creates an empty Jet 4.0 file through the ADOX COM catalog, runs
 * the embedded schema script one statement at a time, sets the password, and is then renamed onto
 * the real path. Because of this order, the real path appears only after the schema and password
 * are in place. The static Open retries a connection a few times when the error message contains
 * "Unspecified error".
 */
using System.Data.OleDb;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Restaurant.Service.Data;

/// <summary>Locates, opens and, when missing, creates the Jet database file.</summary>
public sealed class JetDatabase
{
    public JetDatabase(string path, string password)
    {
        // Environment variables are expanded before resolving, so a value such as
        // "%APPDATA%\r.mdb" becomes absolute, while a relative path resolves against the current
        // directory.
        Path = System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        // A null password becomes empty, and the Length checks in BuildConnectionString and
        // ApplyPassword treat empty as no password.
        Password = password ?? "";
    }

    public string Path { get; }
    public string Password { get; }

    /// <summary>Shared (non-exclusive) connection string including the password.</summary>
    public string ConnectionString => BuildConnectionString(exclusive: false);

    /// <summary>
    /// Creation passes withPassword false, because the new file has no password until ApplyPassword
    /// runs.
    /// </summary>
    public string BuildConnectionString(bool exclusive, bool withPassword = true)
    {
        var sb = new StringBuilder("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=").Append(Path).Append(";Persist Security Info=False;");
        if (withPassword && Password.Length > 0) sb.Append("Jet OLEDB:Database Password=").Append(Password).Append(';');
        if (exclusive) sb.Append("Mode=Share Exclusive;");
        return sb.ToString();
    }

    public OleDbConnection CreateConnection() => new(ConnectionString);

    /// <summary>Retry on the intermittent "Unspecified error" Jet throws occasionally, then throw it.</summary>
    public static void Open(OleDbConnection conn)
    {
        // Attempts 1 to 3 that fail with that message sleep 250, 500 and 750 ms; a failure on
        // attempt 4, or any other error, propagates.
        for (int i = 1; ; i++)
        {
            try { conn.Open(); break; }
            catch (OleDbException ex) when (i < 4 && ex.Message.Contains("Unspecified error", StringComparison.OrdinalIgnoreCase))
            {
                Thread.Sleep(250 * i);
            }
        }
    }

    /// <summary>If the file is absent, create an empty Jet4 database (optionally password-protected) and apply our schema.</summary>
    public bool EnsureCreated(Microsoft.Extensions.Logging.ILogger? log = null)
    {
        // An existing file is returned as-is with false; its schema is not checked.
        if (File.Exists(Path)) return false;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        log?.LogInformation("Creating new empty database at {Path}", Path);

        string tempPath = Path + ".creating";
        // Removes a temporary file left by an interrupted earlier creation.
        if (File.Exists(tempPath)) File.Delete(tempPath);

        var jt = new JetDatabase(tempPath, Password);
        jt.CreateEmptyFile();
        jt.RunSchemaScript(log);
        // The password comes last because both the schema and password connections open without
        // one.
        jt.ApplyPassword();

        // File.Move throws if a file has appeared at Path in the meantime.
        File.Move(tempPath, Path);
        log?.LogInformation("Database created");
        return true;
    }

    void CreateEmptyFile()
    {
        Type adoxType = Type.GetTypeFromProgID("ADOX.Catalog") ?? Type.GetType("ADOX.Catalog, System.Data.OleDb")
            ?? throw new InvalidOperationException("ADOX (Microsoft ADO Ext.) is not available on this machine.");
        object catalog = Activator.CreateInstance(adoxType)!;
        try
        {
            // "Engine Type=5" = Jet 4.0 (.mdb)
            object conn = adoxType.InvokeMember("Create", System.Reflection.BindingFlags.InvokeMethod, null, catalog,
                new object[] { "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path + ";Jet OLEDB:Engine Type=5;" })!;
            // Closing and releasing the connection object returned by Create keeps the COM object
            // from holding the new file.
            conn.GetType().InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, conn, null);
            if (Marshal.IsComObject(conn)) Marshal.FinalReleaseComObject(conn);
        }
        finally { if (Marshal.IsComObject(catalog)) Marshal.FinalReleaseComObject(catalog); }
    }

    /// <summary>Runs each statement of the embedded schema script over an exclusive connection.</summary>
    void RunSchemaScript(Microsoft.Extensions.Logging.ILogger? log)
    {
        using var conn = new OleDbConnection(BuildConnectionString(exclusive: true, withPassword: false) + "OLE DB Services=-4;");
        conn.Open();
        int count = 0;
        foreach (var stmt in ReadSchemaStatements())
        {
            using var cmd = new OleDbCommand(stmt, conn);
            // On failure, the message includes the failing statement text, earlier statements stay
            // applied, and the temporary file is deleted by the next EnsureCreated.
            try { cmd.ExecuteNonQuery(); count++; }
            catch (Exception ex) { throw new InvalidOperationException("Schema statement failed: " + ex.Message + Environment.NewLine + stmt, ex); }
        }
        log?.LogInformation("Executed {Count} schema statements", count);
    }

    void ApplyPassword()
    {
        if (Password.Length == 0) return;
        using var conn = new OleDbConnection(BuildConnectionString(exclusive: true, withPassword: false) + "OLE DB Services=-4;");
        conn.Open();
        // NULL is the old password, which fits a file that has none yet.
        using var cmd = new OleDbCommand("ALTER DATABASE PASSWORD [" + Password + "] NULL", conn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Embedded script is split on GO lines; lines starting with "--" are dropped.</summary>
    public static IEnumerable<string> ReadSchemaStatements()
    {
        using var res = typeof(JetDatabase).Assembly.GetManifestResourceStream("Restaurant.Service.Schema.sql")
            ?? throw new InvalidOperationException("Embedded schema script not found.");
        using var reader = new StreamReader(res);
        var sb = new StringBuilder();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            string t = line.Trim();
            // Only whole-line "--" comments are dropped, so a "--" after code on the same line
            // stays in the statement.
            if (t.StartsWith("--")) continue;
            // For example, "CREATE TABLE A (x INT);" followed by a "GO" line yields "CREATE TABLE
            // A (x INT)", and batches that are only whitespace are skipped.
            if (t.Equals("GO", StringComparison.OrdinalIgnoreCase)) { if (sb.ToString().Trim().Length > 0) yield return sb.ToString().Trim().TrimEnd(';'); sb.Clear(); continue; }
            sb.AppendLine(line);
        }
        // Text after the last GO is still yielded as a final statement.
        if (sb.ToString().Trim().Length > 0) yield return sb.ToString().Trim().TrimEnd(';');
    }
}
