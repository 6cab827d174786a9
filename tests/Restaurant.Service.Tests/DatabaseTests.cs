using System.Data;
using System.Data.OleDb;
using System.Text.Json;
using Xunit;

namespace Restaurant.Service.Tests;

/// <summary>The database as the program creates it, and its schema updates at start.</summary>
public class DatabaseTests
{
    /// <summary>Opens the database file as the service does: through OLE DB, with the password of the program's appsettings.json.</summary>
    static T Read<T>(string file, Func<OleDbConnection, T> read)
    {
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(ServiceHost.ProgramPath)!, "appsettings.json")));
        string password = settings.RootElement.GetProperty("Database").GetProperty("Password").GetString()!;
        using var c = new OleDbConnection($"Provider=Microsoft.Jet.OLEDB.4.0;Data Source={file};Jet OLEDB:Database Password={password};");
        c.Open();
        return read(c);
    }

    static object? Scalar(string file, string sql) => Read(file, c => { using var cmd = new OleDbCommand(sql, c); return cmd.ExecuteScalar(); });

    /// <summary>Whether the table is there, asked as the schema update asks it.</summary>
    static bool HasTable(string file, string table) => Read(file, c =>
        c.GetSchema("Tables").Rows.Cast<DataRow>().Any(r => string.Equals((string)r["TABLE_NAME"], table, StringComparison.OrdinalIgnoreCase)));

    static List<(int Version, string Backup)> Versions(string file) => Read(file, c =>
    {
        using var cmd = new OleDbCommand("SELECT [Version], [BackupFile] FROM [tblSchemaVersion] ORDER BY [Version]", c);
        using var r = cmd.ExecuteReader();
        var list = new List<(int, string)>();
        while (r.Read()) list.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        return list;
    });

    [Fact]
    public void Create_db_makes_a_database_at_the_latest_version_that_the_service_opens()
    {
        var folder = Directory.CreateTempSubdirectory("restaurant-test-").FullName;
        var file = Path.Combine(folder, "Data", "Restaurant.mdb");

        var (exit, output) = ServiceHost.Run("--create-db", file);

        Assert.True(exit == 0, output);
        Assert.Contains("Empty database created: " + file, output);
        Assert.Equal(Enumerable.Range(1, 21), Versions(file).Select(v => v.Version));
        using var service = new ServiceHost(folder);
        var health = service.Health();
        Assert.Contains("\"databaseCheck\":\"Ok\"", health);
        Assert.Contains("\"migration\":true", health);
        Assert.Contains("Schema is up to date (version 21).", health);
        // The factory password of the administrator is hashed at start.
        Assert.StartsWith("PBKDF2$", (string?)Scalar(file, "SELECT PasswordHash FROM tblUserLogin WHERE UserAutoID=4"));
    }

    [Fact]
    public void A_database_at_version_0_is_updated_after_the_backup_taken_first()
    {
        using var service = new ServiceHost(null, "--Database:CreateIfMissing=true");

        var versions = Versions(service.DatabasePath);
        var backup = Path.Combine(service.Folder, "Backups", versions[0].Backup);
        Assert.Equal(Enumerable.Range(1, 21), versions.Select(v => v.Version));
        Assert.All(versions, v => Assert.Equal(versions[0].Backup, v.Backup));
        Assert.StartsWith("BeforeMigration_v21_", versions[0].Backup);
        Assert.True(File.Exists(backup));
        Assert.False(HasTable(backup, "tblSchemaVersion"));
        Assert.Contains("Schema updated from version 0 to 21; backup " + versions[0].Backup, service.Health());
    }

    [Fact]
    public void A_failed_update_puts_the_backup_back()
    {
        var folder = Directory.CreateTempSubdirectory("restaurant-test-").FullName;
        using (var first = new ServiceHost(folder, "--Database:CreateIfMissing=true")) { }
        // The version-0 copy taken before that update, with a floor-plan table a trial build left
        // behind: update 2 creates the same table and fails.
        var live = Path.Combine(folder, "Data", "Restaurant.mdb");
        File.Move(Directory.GetFiles(Path.Combine(folder, "Backups"), "BeforeMigration_*.mdb").Single(), live, true);
        Read(live, c => { using var cmd = new OleDbCommand("CREATE TABLE [tblArea] ([ID] LONG, [AreaName] TEXT(50))", c); return cmd.ExecuteNonQuery(); });

        using var service = new ServiceHost(folder);

        var health = service.Health();
        Assert.Contains("\"migration\":false", health);
        Assert.Contains("Schema update failed and the database was restored from its backup: Schema update 2", health);
        Assert.Contains("\"databaseCheck\":\"Ok\"", health);
        // Version 1 was applied before update 2 failed; the restored file does not have it.
        Assert.False(HasTable(live, "tblSchemaVersion"));
        Assert.True(HasTable(live, "tblArea"));
    }
}
