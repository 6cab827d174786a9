/*
 * Copies the live database and the pictures folder into zip packages that carry a JSON manifest of
 * SHA-256 hashes, table row counts and bill facts, then verifies those packages and can put one
 * back. Create copies the database under exclusive access into a hidden work folder, and Package
 * writes a .partial zip, checks it and renames it; after that come an optional second copy and,
 * for automatic runs, retention. Restore runs a deep Check, unpacks into staging, packages the
 * current database, swaps the file in and rolls back if the new one will not open. Create and
 * Restore share the _runSync lock, and each operation appends history through Store.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Restaurant.Contracts;
using Restaurant.Service.Data;

namespace Restaurant.Service.Backup;

/// <summary>The EvnoRix Dine POS backup system.</summary>
public sealed class BackupEngine
{
    /// <summary>
    /// Listing, naming, deletion and interrupted-run cleanup all recognise a package only by this
    /// prefix, case-insensitively.
    /// </summary>
    public const string FilePrefix = "EvnoRix_Backup_";
    /// <summary>
    /// The same name is used for the database copy in a work folder and for its entry inside the
    /// zip, so Package, Check and Unpack can find it without looking it up.
    /// </summary>
    private const string DatabaseEntry = "Restaurant.mdb";
    private const string ManifestEntry = "manifest.json";
    /// <summary>
    /// Picture entries are stored as this prefix plus the path relative to ImagesFolder, with
    /// forward slashes; the trailing slash keeps the prefix test from matching a file whose name
    /// only starts with these letters.
    /// </summary>
    private const string ImagesEntry = "IMAGES/";

    /// <summary>
    /// Raw .mdb files whose names start with one of these three words are listed and can be deleted
    /// as backups with no manifest.
    /// </summary>
    private static readonly Regex LegacyName = new(@"^(Restaurant|BeforeRestore|BeforeMigration)_.*\.mdb$",
        RegexOptions.IgnoreCase);

    private readonly DatabaseMaintenance _maintenance;
    private readonly ConnectionRegistry _registry;
    private readonly Microsoft.Extensions.Logging.ILogger _log;
    /// <summary>
    /// Read once from configuration; when true, Restore throws right after swapping the database
    /// file, so the rollback path can be exercised.
    /// </summary>
    private readonly bool _testFailAfterReplace;

    // Every backup, restore and retention run holds this. Holding it through a whole restore means nothing can be
    // taken, deleted or migrated while the database file is being replaced.
    private readonly object _runSync = new();

    /// <summary>
    /// The tables named by the schema's CREATE TABLE statements. One definition of "required"
    /// rather than a hand copy that a new table could be missed from.
    /// </summary>
    private static readonly Lazy<string[]> RequiredTables = new(() => [.. JetDatabase.ReadSchemaStatements()
        .Select(s => Regex.Match(s, @"^CREATE\s+TABLE\s+\[([^\]]+)\]", RegexOptions.IgnoreCase))
        .Where(m => m.Success).Select(m => m.Groups[1].Value)]);

    /// <summary>
    /// Passes the typed logger to the main constructor as a plain ILogger.
    /// </summary>
    public BackupEngine(DatabaseMaintenance maintenance, ConnectionRegistry registry,
        Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.Extensions.Logging.ILogger<BackupEngine> log)
        : this(maintenance, registry, config, (Microsoft.Extensions.Logging.ILogger)log)
    {
    }

    public BackupEngine(DatabaseMaintenance maintenance, ConnectionRegistry registry,
        Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.Extensions.Logging.ILogger log)
    {
        _maintenance = maintenance;
        _registry = registry;
        _log = log;
        // Store keeps settings and history in the same folder that the packages go to.
        Store = new BackupStore(maintenance.BackupFolder);
        // With no setting, the default folder is built from the ProgramData environment variable.
        var imagesSetting = config["Backup:ImagesFolder"] ?? @"%ProgramData%\TORRAVIO Restaurant\IMAGES";
        // The path is expanded and made absolute once, so names derived from it, such as
        // ImagesFolder + ".pre-restore", and the relative picture paths are built from one fixed
        // form.
        ImagesFolder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(imagesSetting));
        // Defaults to false when the key is absent.
        _testFailAfterReplace = config.GetValue("Backup:TestFailAfterReplace", false);
    }

    public BackupStore Store { get; }
    public string PrimaryFolder => _maintenance.BackupFolder;
    public string ImagesFolder { get; }
    /// <summary>
    /// Read through maintenance each time instead of being cached, so it follows whatever database
    /// path maintenance holds.
    /// </summary>
    private string LivePath => _maintenance.Database.Path;

    /// <summary>
    /// Major.Minor.Build of this assembly; an empty string when the assembly has no version.
    /// </summary>
    public static string AppVersion => typeof(BackupEngine).Assembly.GetName().Version?.ToString(3) ?? "";

    // ---------------------------------------------------------------- create
    /// <summary>Copies the running database, verifies the copy, packages it.</summary>
    public BackupResult Create(string kind, string user)
    {
        // One at a time: a scheduled and a manual backup cannot work on the same staging folder.
        lock (_runSync)
            return CreateLocked(kind, user);
    }

    /// <summary>
    /// Any exception ends in one failed history entry and a result with Success false, so callers
    /// never see a throw; the finally block removes the work folder on every path.
    /// </summary>
    private BackupResult CreateLocked(string kind, string user)
    {
        // The history item is made before anything can fail, so one item is appended on the
        // success path and one on the failure path.
        var entry = NewItem("Backup", kind, user, PrimaryFolder);
        BackupResult result = new();
        string? work = null;
        try
        {
            // When the live file is missing, the second item of maintenance's Check result becomes
            // the error text.
            if (!File.Exists(LivePath))
                throw new InvalidOperationException(_maintenance.Check().Item2);
            // Space and write access are tested before anything is written, so a full disk stops
            // the run before any part of a package exists.
            var primary = TestDestination(PrimaryFolder, create: true, requiredBytes: RequiredSpace());
            if (!primary.Ok) throw new InvalidOperationException("Backup folder: " + primary.Message);

            // The work folder is a new GUID-named folder under PrimaryFolder\.work, so concurrent
            // leftovers never share a path.
            work = NewWorkFolder();
            var dbCopy = Path.Combine(work, DatabaseEntry);

            // Exclusive copy: a write on the file we are copying would otherwise be captured half-made.
            _maintenance.Exclusive(() =>
            {
                // Exclusive takes a function, so the lambda returns a dummy 0.
                File.Copy(LivePath, dbCopy);
                return 0;
            });

            // Package returns only after the zip has been checked and renamed to its final name,
            // so from here on the backup exists.
            var manifest = Package(work, kind, user, PrimaryFolder);
            entry.FileName = manifest.FileName;
            entry.SizeBytes = manifest.SizeBytes;
            entry.Success = true;
            entry.Verification = "Checksums and database check passed";
            // The main backup is recorded before the second copy and retention, which record their
            // own items and report their problems only as warnings.
            Store.Append(entry);
            _log.LogInformation("{Kind} backup created: {File}", kind, manifest.FullPath);

            var warnings = new List<string>();
            var settings = Store.LoadSettings();
            var (copied, copyWarning) = CopyToSecondFolder(manifest, settings, user);
            manifest.SecondCopy = copied;
            if (copyWarning != null) warnings.Add(copyWarning);
            // An empty SecondFolder means no second copy is set, and the result says so even
            // though the backup succeeded.
            if (settings.SecondFolder.Length == 0)
                warnings.Add("The backup is on the same disk as the database. It does not protect against a failure of this disk: set a second copy on a USB or external drive (Automatic backup > Second copy).");

            // Only automatic runs prune old backups; manual, BeforeRestore and legacy files are
            // never removed here.
            if (kind == "Automatic") ApplyRetention(settings);
            result.Success = true;
            result.Backup = manifest;
            result.Warnings = warnings.ToArray();
            result.Message = "Backup created and verified: " + manifest.FullPath;
            return result;
        }
        catch (Exception ex)
        {
            entry.Success = false;
            entry.Error = ex.Message;
            entry.Verification = "Not created";
            Store.Append(entry);
            _log.LogError("{Kind} backup failed: {Message}", kind, ex.Message);
            result.Success = false;
            result.Message = "The backup was not created: " + ex.Message + " The restaurant data was not changed.";
            return result;
        }
        finally
        {
            // TryDeleteFolder ignores null, which covers a failure before the work folder was
            // made.
            TryDeleteFolder(work);
        }
    }

    /// <summary>mdb copy + images + zip + verify, twice over while packaging. Checked before we start so a full disk does not leave half a backup.</summary>
    private long RequiredSpace()
    {
        // A missing database counts as 0 bytes; CreateLocked has already thrown in that case.
        long mdb = File.Exists(LivePath) ? new FileInfo(LivePath).Length : 0;
        long images = Directory.Exists(ImagesFolder)
            ? new DirectoryInfo(ImagesFolder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        // Twice the data plus 20 MB: a 100 MB database with 50 MB of pictures needs 2 × 150 + 20 =
        // 320 MB free.
        return 2 * (mdb + images) + 20 * 1024 * 1024;
    }

    /// <summary>Builds the package as a .partial file, verifies it, then moves it to its final name. Nothing of it exists under that name until it is verified.</summary>
    private BackupEntry Package(string work, string kind, string user, string folder)
    {
        // The caller must have placed the database copy in work under DatabaseEntry; both
        // CreateLocked and the pre-restore step in RestoreLocked do so.
        var dbCopy = Path.Combine(work, DatabaseEntry);
        // The copy is opened with the live password, and missing tables abort the run before any
        // file is written in the backup folder.
        var facts = Inspect(dbCopy);
        if (facts.MissingTables.Count > 0)
            throw new InvalidOperationException("The database copy is incomplete (missing tables: " + string.Join(", ", facts.MissingTables) + ").");

        // Local time names the file and is shown in lists; the UTC time is stored beside it.
        var now = DateTime.Now;
        var name = UniqueName(folder, now, kind);
        // The row counts written here are what a deep Check later compares table by table.
        var manifest = new BackupManifest
        {
            BackupName = name, CreatedLocal = now, CreatedUtc = now.ToUniversalTime(),
            Kind = kind, AppVersion = AppVersion, SchemaVersion = facts.SchemaVersion,
            CreatedBy = user ?? "", Machine = Environment.MachineName,
            RowCounts = facts.Counts, Bills = facts.Bills, LastBill = facts.LastBill, LastBillDate = facts.LastBillDate
        };
        // The database hash is taken from the copy, not the live file, so it matches what goes
        // into the zip.
        manifest.Files.Add(Describe(dbCopy, DatabaseEntry, "Database"));

        var images = new List<(string File, string Entry)>();
        if (Directory.Exists(ImagesFolder))
            foreach (var f in Directory.EnumerateFiles(ImagesFolder, "*", SearchOption.AllDirectories))
            {
                // A file sub\a.jpg under ImagesFolder becomes the entry "IMAGES/sub/a.jpg".
                var rel = ImagesEntry + Path.GetRelativePath(ImagesFolder, f).Replace('\\', '/');
                manifest.Files.Add(Describe(f, rel, "Picture"));
                images.Add((f, rel));
            }

        var final = Path.Combine(folder, name);
        var partial = final + ".partial";
        // The zip is created under the .partial name, so UniqueName and interrupted-run cleanup
        // treat it as unfinished until the rename.
        using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
        {
            // The database is compressed with Optimal and the pictures with Fastest.
            zip.CreateEntryFromFile(dbCopy, DatabaseEntry, CompressionLevel.Optimal);
            foreach (var (file, rel) in images)
                zip.CreateEntryFromFile(file, rel, CompressionLevel.Fastest);
            // The manifest is written last, after every entry it describes; the archive is only
            // complete when the using block closes it.
            using var manifestEntry = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal).Open();
            JsonSerializer.Serialize(manifestEntry, manifest, new JsonSerializerOptions { WriteIndented = true });
        }
        using (var flush = new FileStream(partial, FileMode.Open, FileAccess.Read))
            flush.Flush(flushToDisk: true);

        // Verify before the backup is allowed to exist under its final name.
        var check = Check(partial, deep: false);
        // A package that fails its own check is deleted, so no unverified file stays behind under
        // either name.
        if (!check.Valid)
        {
            TryDelete(partial);
            throw new InvalidOperationException("The backup file could not be verified after writing: " + string.Join(" ", check.Problems));
        }
        // File.Move does not overwrite, which UniqueName allows for by rejecting names taken as
        // .zip or .zip.partial.
        File.Move(partial, final);
        // The entry is built from the renamed file, so its size and path are those of the final
        // package.
        return ToEntry(new FileInfo(final), manifest);
    }

    /// <summary>
    /// The file is streamed through SHA-256 and stored as upper-case hex; Check compares hashes
    /// case-insensitively.
    /// </summary>
    private static ManifestFile Describe(string file, string entry, string role)
    {
        using var stream = File.OpenRead(file);
        return new ManifestFile { Path = entry, Size = stream.Length, Sha256 = Convert.ToHexString(SHA256.HashData(stream)), Role = role };
    }

    private static string UniqueName(string folder, DateTime now, string kind)
    {
        // The name is the prefix plus a timestamp to the second; pre-restore packages get a
        // _BeforeRestore suffix.
        var baseName = FilePrefix + now.ToString("yyyy-MM-dd_HH-mm-ss") + (kind == "BeforeRestore" ? "_BeforeRestore" : "");
        var candidate = baseName + ".zip";
        var n = 2;
        // A clash within the same second gives _2, then _3 and so on; a leftover .partial of that
        // name also counts as taken.
        while (File.Exists(Path.Combine(folder, candidate)) || File.Exists(Path.Combine(folder, candidate + ".partial")))
            candidate = $"{baseName}_{n++}.zip";
        return candidate;
    }

    /// <summary>Copies a verified backup to the second folder. A failure is reported as a warning, not as "the backup failed": the main copy is still good.</summary>
    private (bool Copied, string? Warning) CopyToSecondFolder(BackupEntry entry, BackupSettings settings, string user)
    {
        // An empty SecondFolder means the copy is switched off, so no history item is written.
        if (settings.SecondFolder.Length == 0) return (false, null);
        var history = NewItem("Backup", "Second copy", user, settings.SecondFolder);
        history.FileName = entry.FileName;
        try
        {
            // The second folder needs the package size plus 10 MB, and TestDestination creates it
            // if missing.
            var dest = TestDestination(settings.SecondFolder, create: true, requiredBytes: entry.SizeBytes + 10L * 1024 * 1024);
            if (!dest.Ok) throw new InvalidOperationException(dest.Message);
            // The resolved, trimmed folder from TestDestination is used, not the raw setting.
            var target = Path.Combine(dest.ResolvedFolder, entry.FileName);
            // An existing file of that name is never overwritten; the clash comes back as a
            // warning.
            if (File.Exists(target)) throw new InvalidOperationException(entry.FileName + " already exists there.");
            var partial = target + ".partial";
            // Same pattern as Package: write under .partial, check, then rename, so a failed copy
            // never appears under the final name.
            File.Copy(entry.FullPath, partial);
            var check = Check(partial, deep: false);
            if (!check.Valid)
            {
                TryDelete(partial);
                throw new InvalidOperationException("The copy could not be verified: " + string.Join(" ", check.Problems));
            }
            File.Move(partial, target);
            history.Success = true;
            history.SizeBytes = entry.SizeBytes;
            history.Verification = "Checksums passed";
            Store.Append(history);
            // A successful copy can still return a warning when it sits on the same drive root as
            // the database.
            return (true, dest.SameDiskAsDatabase ? "The second copy is on the same disk as the database, so it does not protect against a failure of that disk." : null);
        }
        catch (Exception ex)
        {
            history.Success = false;
            history.Error = ex.Message;
            Store.Append(history);
            _log.LogWarning("Second backup copy failed: {Message}", ex.Message);
            return (false, "The backup is safe in the main backup folder, but the second copy was not made: " + ex.Message);
        }
    }

    /// <summary>Deletes automatic backups beyond the most recent N, in both folders. Each deletion is recorded in the history.</summary>
    private void ApplyRetention(BackupSettings settings)
    {
        // Automatic backups in the primary folder are sorted newest first and all but the newest
        // are deleted, keeping at least 3: KeepAutomatic 1 keeps 3, and KeepAutomatic 10 deletes
        // the 11th and older.
        foreach (var old in ListFolder(PrimaryFolder).Where(b => b.Kind == "Automatic")
                     .OrderByDescending(b => b.Created).Skip(Math.Max(3, settings.KeepAutomatic)).ToList())
        {
            var history = NewItem("Cleanup", "Automatic", "system", old.Folder);
            history.FileName = old.FileName;
            try
            {
                // The primary file is deleted first; if that throws, the second copy stays and the
                // failure is recorded.
                File.Delete(old.FullPath);
                if (settings.SecondFolder.Length > 0)
                {
                    // The copy in the second folder is matched by file name alone.
                    var copy = Path.Combine(settings.SecondFolder, old.FileName);
                    if (File.Exists(copy)) File.Delete(copy);
                }
                history.Success = true;
                history.Verification = $"Older than the newest {settings.KeepAutomatic} automatic backups";
            }
            catch (Exception ex)
            {
                history.Success = false;
                history.Error = ex.Message;
            }
            // One history item per deleted backup, whether it succeeded or failed.
            Store.Append(history);
        }
    }

    // ---------------------------------------------------------------- check / restore
    public BackupCheck Check(string path, bool deep)
    {
        // Problems are collected as text and read, size and access errors become problems instead
        // of throws; every path ends in Finish, which sets Valid only when the list is empty.
        var check = new BackupCheck();
        var problems = new List<string>();
        try
        {
            if (!File.Exists(path))
            {
                problems.Add($"The file {path} was not found.");
                return Finish(check, problems);
            }
            var fileInfo = new FileInfo(path);
            // .zip.partial counts as a zip, so Package and CopyToSecondFolder can check a file
            // before renaming it.
            bool isZip = path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                         || path.EndsWith(".zip.partial", StringComparison.OrdinalIgnoreCase);
            // A raw .mdb has no hashes; it is only opened and inspected when deep is true.
            if (!isZip && path.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
            {
                // With no manifest, ToEntry takes the kind from the file name.
                check.Backup = ToEntry(fileInfo, null);
                if (deep) CheckDatabase(path, null, problems, check.Backup);
                return Finish(check, problems);
            }
            if (!isZip)
            {
                problems.Add("This is not a backup file (expected a EvnoRix_Backup_... .zip file).");
                return Finish(check, problems);
            }

            using var zip = ZipFile.OpenRead(path);
            // A null manifest means ReadManifest has already added the reason.
            var manifest = ReadManifest(zip, problems);
            if (manifest == null) return Finish(check, problems);
            check.Backup = ToEntry(fileInfo, manifest);

            // The manifest itself must list the database entry with the Database role; a zip
            // holding the file without listing it fails here.
            if (!manifest.Files.Any(f => f.Role == "Database" && f.Path == DatabaseEntry))
                problems.Add("The backup does not contain the database.");
            foreach (var expected in manifest.Files)
            {
                // Each listed file is checked for presence, then uncompressed size, then hash;
                // only the first failing test is reported per file, and zip entries the manifest
                // does not list are not checked.
                var zipEntry = zip.GetEntry(expected.Path);
                if (zipEntry == null) problems.Add($"Missing file in the backup: {expected.Path}.");
                else if (zipEntry.Length != expected.Size) problems.Add($"{expected.Path} has the wrong size (damaged).");
                else using (var s = zipEntry.Open())
                    if (!string.Equals(Convert.ToHexString(SHA256.HashData(s)), expected.Sha256, StringComparison.OrdinalIgnoreCase))
                        problems.Add($"{expected.Path} is damaged (checksum does not match).");
            }
            // The database is extracted and opened only when every hash matched, because Inspect
            // works on a file path.
            if (deep && problems.Count == 0)
            {
                var tempDir = NewWorkFolder();
                try
                {
                    var tempDb = Path.Combine(tempDir, DatabaseEntry);
                    // The ! holds here: with no problems, the manifest lists DatabaseEntry and the
                    // loop above found that entry in the zip.
                    zip.GetEntry(DatabaseEntry)!.ExtractToFile(tempDb);
                    CheckDatabase(tempDb, manifest, problems, check.Backup);
                }
                finally { TryDeleteFolder(tempDir); }
            }
        }
        catch (InvalidDataException)
        {
            // Raised when the file cannot be read as a zip archive, for example a renamed file or
            // a cut-off package.
            problems.Add("The backup file is damaged or is not a EvnoRix backup (the package cannot be read).");
        }
        catch (IOException ex)
        {
            problems.Add("The backup file cannot be read: " + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            problems.Add("The backup file cannot be read: " + ex.Message);
        }
        // The catch blocks fall through to here, so their problem is reported like any other.
        return Finish(check, problems);
    }

    private static BackupCheck Finish(BackupCheck check, List<string> problems)
    {
        // Valid is true only when no problem was recorded, and the message joins all problems into
        // one sentence.
        check.Problems = problems.ToArray();
        check.Valid = problems.Count == 0;
        check.Message = check.Valid
            ? "The backup is complete and undamaged, and its database opens correctly."
            : "The backup cannot be used: " + string.Join(" ", problems);
        return check;
    }

    private static BackupManifest? ReadManifest(ZipArchive zip, List<string> problems)
    {
        // A zip without manifest.json is rejected before anything else is read.
        var entry = zip.GetEntry(ManifestEntry);
        if (entry == null)
        {
            problems.Add("manifest.json is missing: this is not a EvnoRix backup or it is incomplete.");
            return null;
        }
        BackupManifest? manifest;
        try
        {
            using var s = entry.Open();
            manifest = JsonSerializer.Deserialize<BackupManifest>(s);
        }
        catch (JsonException)
        {
            problems.Add("manifest.json is damaged.");
            return null;
        }
        // A null result or a Product value other than the expected fixed string means the package
        // was not made by this program.
        if (manifest == null || manifest.Product != "TORRAVIO Restaurant POS")
        {
            problems.Add("This backup was not made by EvnoRix Dine.");
            return null;
        }
        // Format versions of 1 or lower are accepted; anything higher is refused.
        if (manifest.FormatVersion > 1)
        {
            problems.Add($"This backup was made by a newer version of the program ({manifest.AppVersion}). Update the program first.");
            return null;
        }
        return manifest;
    }

    /// <summary>Opens the database inside a backup with the current password and checks its tables and row counts.</summary>
    private void CheckDatabase(string db, BackupManifest? manifest, List<string> problems, BackupEntry? entry)
    {
        // An error opening the database, such as a wrong password or a damaged file, becomes one
        // problem and ends the database check.
        DbFacts facts;
        try { facts = Inspect(db); }
        catch (Exception ex)
        {
            problems.Add("The database in the backup cannot be opened: " + ex.Message);
            return;
        }
        if (facts.MissingTables.Count > 0)
            problems.Add("The database in the backup is incomplete (missing tables: " + string.Join(", ", facts.MissingTables) + ").");
        // Newer schemas are refused; older ones pass and are brought up to date by the migration
        // step after a restore.
        if (facts.SchemaVersion > SchemaMigrator.LatestVersion)
            problems.Add($"The database in the backup was updated by a newer version of the program (database version {facts.SchemaVersion}). Update the program first.");
        // Every table recorded in the manifest must be present with the same count; tables in the
        // copy that the manifest does not list are not flagged.
        if (manifest != null)
            foreach (var (table, expected) in manifest.RowCounts)
                if (!facts.Counts.TryGetValue(table, out var actual) || actual != expected)
                    problems.Add($"Table {table} does not have the rows recorded at backup time.");
        // Only for a raw .mdb, which has no manifest, are the bill facts on the entry filled in
        // from the database.
        if (entry != null && manifest == null)
        {
            entry.SchemaVersion = facts.SchemaVersion;
            entry.Bills = facts.Bills;
            entry.LastBill = facts.LastBill;
            entry.LastBillDate = facts.LastBillDate;
        }
    }

    internal DbFacts Inspect(string path)
    {
        // Any file is opened with the live database's password, so a backup taken under a
        // different password fails to open.
        var jet = new JetDatabase(path, _maintenance.Database.Password);
        try
        {
            using var con = jet.CreateConnection();
            con.Open();
            var schema = con.GetSchema("Tables");
            // TABLE_TYPE "TABLE" keeps user tables and leaves out system tables and views.
            var tables = schema.Rows.Cast<System.Data.DataRow>()
                .Where(r => (string)r["TABLE_TYPE"] == "TABLE")
                .Select(r => (string)r["TABLE_NAME"]).ToList();
            // Required names come from the schema's CREATE TABLE statements and are matched
            // case-insensitively.
            var missing = RequiredTables.Value.Where(t => !tables.Contains(t, StringComparer.OrdinalIgnoreCase)).ToList();

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in tables.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
            {
                // The table name comes from the database's own schema and is wrapped in brackets.
                using var cmd = new System.Data.OleDb.OleDbCommand("SELECT COUNT(*) FROM [" + t + "]", con);
                // Every user table is counted, not only the required ones.
                counts[t] = Convert.ToInt32(cmd.ExecuteScalar());
            }
            var lastBill = "";
            DateTime? lastDate = null;
            if (tables.Contains("tblTranMaster", StringComparer.OrdinalIgnoreCase))
            {
                using var cmd = new System.Data.OleDb.OleDbCommand(
                    "SELECT TOP 1 [BillNo], [BillDate] FROM [tblTranMaster] WHERE [BillNo] IS NOT NULL AND [BillNo]<>'' ORDER BY [ID] DESC", con);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    lastBill = Convert.ToString(r[0]) ?? "";
                    // A DBNull or non-date BillDate leaves the date null.
                    if (r[1] is DateTime d) lastDate = d;
                }
            }
            // Bills is the row count of tblTranMaster, or 0 when that table does not exist.
            return new DbFacts(SchemaMigrator.CurrentVersion(con), counts, counts.TryGetValue("tblTranMaster", out var b) ? b : 0, lastBill, lastDate, missing);
        }
        finally { System.Data.OleDb.OleDbConnection.ReleaseObjectPool(); }
    }

    /// <summary>Puts a verified backup back in place of the database, keeping a safety copy of the current one.</summary>
    public BackupResult Restore(string path, string user, string password, bool skipAuthorization = false)
    {
        // A backup run cannot start while the database is being replaced.
        lock (_runSync)
            return RestoreLocked(path, user, password, skipAuthorization);
    }

    private BackupResult RestoreLocked(string path, string user, string password, bool skipAuthorization = false)
    {
        // The history item starts with no kind or folder; both are filled once the path is
        // resolved and checked.
        var entry = NewItem("Restore", "", user, "");
        BackupResult result = new();
        string? staging = null;
        // The incoming copy sits beside the live file as "<db>.restoring", so File.Replace later
        // swaps two files in the same folder.
        var incoming = LivePath + ".restoring";
        try
        {
            // ResolvePath refuses the live database itself and anything that is not .zip or .mdb.
            var resolved = ResolvePath(path);
            entry.FileName = Path.GetFileName(resolved);
            entry.Destination = Path.GetDirectoryName(resolved) ?? "";

            // The admin password is checked again unless the caller already authorized the restore.
            if (!skipAuthorization) RequireAdmin(user, password);

            // Hashes, row counts and the database opening are all checked before anything live is
            // touched; on failure the check message becomes the restore error.
            var check = Check(resolved, deep: true);
            if (!check.Valid) throw new InvalidOperationException(check.Message);
            entry.Kind = check.Backup?.Kind ?? "";
            entry.SizeBytes = check.Backup?.SizeBytes ?? 0;

            staging = NewWorkFolder();
            // Returns the staged pictures folder, or null for a raw .mdb.
            var pictures = Unpack(resolved, staging);

            Directory.CreateDirectory(Path.GetDirectoryName(LivePath)!);
            // A .restoring file left by an earlier run is removed first, so File.Copy does not
            // fail on it.
            TryDelete(incoming);
            File.Copy(Path.Combine(staging, DatabaseEntry), incoming);
            // The copy beside the live file is inspected again before the swap.
            if (Inspect(incoming).MissingTables.Count > 0)
                throw new InvalidOperationException("The backup database is incomplete.");

            var warnings = new List<string>();
            string safetyName = "";
            // Everything inside runs with exclusive access to the database; an exception thrown
            // here reaches the outer catch and becomes the restore's failure.
            _maintenance.Exclusive(() =>
            {
                // Safety copy first, so this restore can be reversed.
                if (File.Exists(LivePath))
                {
                    // The current database goes through the full Package path as a BeforeRestore
                    // package, including its verification; if that fails, nothing has been
                    // replaced yet.
                    var w = NewWorkFolder();
                    try
                    {
                        File.Copy(LivePath, Path.Combine(w, DatabaseEntry));
                        safetyName = Package(w, "BeforeRestore", user, PrimaryFolder).FileName;
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("The current database could not be backed up first, so nothing was restored: " + ex.Message);
                    }
                    finally { TryDeleteFolder(w); }
                }
                // File.Replace keeps the previous live file as "<db>.pre-restore", which the
                // rollback below copies back.
                var displaced = LivePath + ".pre-restore";
                // With a live file present, the two are swapped and the old one kept; with none,
                // the incoming copy is simply moved into place.
                if (File.Exists(LivePath)) File.Replace(incoming, LivePath, displaced, ignoreMetadataErrors: true);
                else File.Move(incoming, LivePath);
                try
                {
                    // Test hook controlled by the configuration flag, so the rollback branch runs
                    // without a damaged backup.
                    if (_testFailAfterReplace) throw new InvalidOperationException("simulated failure after replace (Backup:TestFailAfterReplace)");
                    // The restored file must open through maintenance and still have every
                    // required table.
                    _maintenance.VerifyOpens(LivePath);
                    if (Inspect(LivePath).MissingTables.Count > 0) throw new InvalidOperationException("tables are missing");
                }
                catch (Exception ex)
                {
                    // The displaced file is copied back over the live path and checked to open;
                    // when there is no displaced file, the error is still thrown.
                    if (File.Exists(displaced)) { File.Copy(displaced, LivePath, true); _maintenance.VerifyOpens(LivePath); }
                    throw new InvalidOperationException("The restored database could not be used, so the previous database was put back unchanged (" + ex.Message + ").");
                }

                // Pictures are replaced only after the database swap has held, and a failure there
                // is only a warning.
                if (pictures != null) ReplacePictures(pictures, warnings);

                // Bring the restored database up to this version. A failed schema update is a
                // warning, not a failed restore: the database is already restored.
                var migration = _maintenance.MigrateWhileExclusive();
                // Migration reports through a string; only a result starting with "Schema update
                // failed" is added as a warning.
                if (migration.StartsWith("Schema update failed", StringComparison.Ordinal))
                    warnings.Add(migration);

                // Called last inside the exclusive section, after the file has been replaced and
                // migrated.
                _registry.StartNewGeneration();
                return 0;
            });

            // Success is recorded only after the exclusive section returned without throwing.
            entry.Success = true;
            entry.Verification = "Backup verified, restored database opens";
            Store.Append(entry);
            _log.LogWarning("Database restored from {Source} by {User}; previous database saved as {Safety}", resolved, user, safetyName);
            result.Success = true;
            result.Backup = check.Backup;
            result.SafetyCopy = safetyName;
            result.Warnings = warnings.ToArray();
            result.Message = "The database was restored from " + entry.FileName + " and opens correctly."
                             + (safetyName.Length > 0 ? " The database as it was before is saved as " + safetyName + "." : "");
            return result;
        }
        catch (Exception ex)
        {
            entry.Success = false;
            entry.Error = ex.Message;
            Store.Append(entry);
            _log.LogError("Restore failed: {Message}", ex.Message);
            result.Success = false;
            result.Message = ex.Message;
            return result;
        }
        finally
        {
            // Always removed; after a successful Replace or Move it no longer exists, so the
            // delete does nothing.
            TryDelete(incoming);
            TryDeleteFolder(staging);
        }
    }

    /// <summary>Opens a backup (zip or an old raw .mdb) and writes the database and any pictures into the staging folder.</summary>
    private static string? Unpack(string path, string stage)
    {
        // A raw .mdb is copied as it is and brings no pictures.
        if (path.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(path, Path.Combine(stage, DatabaseEntry));
            return null;
        }
        using var zip = ZipFile.OpenRead(path);
        // The ! relies on Restore having run Check first, which proved the entry exists.
        zip.GetEntry(DatabaseEntry)!.ExtractToFile(Path.Combine(stage, DatabaseEntry));
        var pictures = Path.Combine(stage, "IMAGES");
        Directory.CreateDirectory(pictures);
        // Only file entries under IMAGES/ are taken; an entry with an empty Name is a folder
        // entry.
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(ImagesEntry, StringComparison.Ordinal) && e.Name.Length > 0))
        {
            // The IMAGES/ prefix is cut off and the remaining relative path is resolved under the
            // staging pictures folder.
            var outPath = Path.GetFullPath(Path.Combine(pictures, entry.FullName[ImagesEntry.Length..]));
            // Entries that resolve outside that folder, such as "IMAGES/../../x.jpg", are skipped.
            if (!outPath.StartsWith(pictures + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            entry.ExtractToFile(outPath);
        }
        return pictures;
    }

    private void ReplacePictures(string pictures, List<string> warnings)
    {
        try
        {
            // The current pictures folder is moved aside to ".pre-restore", replacing any earlier
            // one, before the staged pictures are copied in.
            var old = ImagesFolder + ".pre-restore";
            if (Directory.Exists(old)) Directory.Delete(old, true);
            if (Directory.Exists(ImagesFolder)) Directory.Move(ImagesFolder, old);
            CopyFolder(pictures, ImagesFolder);
        }
        catch (Exception ex)
        {
            // Any error here leaves the database restored and is reported only as a warning.
            warnings.Add("The item pictures could not be restored (" + ex.Message + "). The database was restored.");
        }
    }

    private static void CopyFolder(string from, string to)
    {
        // Folder structure is kept and existing files are overwritten.
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(f, target, overwrite: true);
        }
    }

    // ---------------------------------------------------------------- listing / deleting
    public BackupOverview Overview(BackupScheduler scheduler)
    {
        // Builds the screen data: backups in the primary folder with their second-copy status,
        // recent history, the last success, the next scheduled run and warnings.
        var settings = Store.LoadSettings();
        var backups = ListFolder(PrimaryFolder);
        if (settings.SecondFolder.Length > 0)
            foreach (var b in backups) b.SecondCopy = SafeExists(Path.Combine(settings.SecondFolder, b.FileName));
        // The first match in the order ReadHistory returns is taken as the last successful manual
        // or automatic backup.
        var history = Store.ReadHistory(300);
        var lastSuccess = history.FirstOrDefault(h => h.Operation == "Backup" && h.Success && (h.Kind == "Manual" || h.Kind == "Automatic"))?.Time;

        var warnings = new List<string>();
        // No successful backup, or one more than 2 days old, produces a warning.
        if (lastSuccess == null || DateTime.Now - lastSuccess > TimeSpan.FromDays(2))
            warnings.Add(lastSuccess == null ? "No backup has been made yet." : $"The last backup is from {lastSuccess:dd/MM/yyyy}. Make a backup now.");
        if (!settings.AutoEnabled) warnings.Add("Automatic backup is switched off.");
        if (settings.SecondFolder.Length == 0)
            warnings.Add("Backups are only on this PC's disk. Set a second copy on a USB or external drive to survive a disk failure.");
        else
        {
            // The second folder is tested without creating it and with no space requirement.
            var d = TestDestination(settings.SecondFolder, create: false, requiredBytes: 0);
            if (!d.Ok) warnings.Add("Second copy folder: " + d.Message);
            else if (d.SameDiskAsDatabase) warnings.Add("The second copy folder is on the same disk as the database.");
        }

        return new BackupOverview
        {
            Settings = settings, Backups = backups.ToArray(), History = history.ToArray(),
            PrimaryFolder = PrimaryFolder, ServerMachine = Environment.MachineName,
            LastSuccess = lastSuccess,
            NextAutomatic = settings.AutoEnabled ? BackupScheduler.NextRun(settings, history, DateTime.Now) : null,
            LastFailure = history.FirstOrDefault(h => !h.Success),
            Warnings = warnings.ToArray()
        };
    }

    public List<BackupEntry> ListFolder(string folder)
    {
        var list = new List<BackupEntry>();
        // A missing folder gives an empty list, not an error.
        if (!Directory.Exists(folder)) return list;
        foreach (var f in new DirectoryInfo(folder).GetFiles())
        {
            // Only the top level is scanned; a zip with the prefix is opened to read its manifest.
            if (f.Name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase) && f.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                BackupManifest? manifest = null;
                try
                {
                    using var zip = ZipFile.OpenRead(f.FullName);
                    var entry = zip.GetEntry(ManifestEntry);
                    // The manifest is not checked for product or format version here; that is
                    // Check's job.
                    if (entry != null) { using var s = entry.Open(); manifest = JsonSerializer.Deserialize<BackupManifest>(s); }
                }
                catch { /* unreadable zip shows as unreadable */ }
                var item = ToEntry(f, manifest);
                // A zip whose manifest cannot be read still appears, with kind "Unreadable".
                if (manifest == null) item.Kind = "Unreadable";
                list.Add(item);
            }
            else if (LegacyName.IsMatch(f.Name))
                list.Add(ToEntry(f, null));
        }
        // Newest first, by manifest time or, without a manifest, the file's last write time.
        return list.OrderByDescending(b => b.Created).ToList();
    }

    /// <summary>
    /// A .partial suffix is cut from the name and path, so a package checked before its rename
    /// reports its final name.
    /// </summary>
    private static BackupEntry ToEntry(FileInfo f, BackupManifest? m) => new()
    {
        FileName = f.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) ? f.Name[..^".partial".Length] : f.Name,
        Folder = f.DirectoryName ?? "",
        FullPath = f.FullName.EndsWith(".partial", StringComparison.OrdinalIgnoreCase) ? f.FullName[..^".partial".Length] : f.FullName,
        SizeBytes = f.Length,
        Created = m?.CreatedLocal ?? f.LastWriteTime,
        Kind = m?.Kind ?? (f.Name.StartsWith("BeforeRestore_", StringComparison.OrdinalIgnoreCase) ? "BeforeRestore"
            : f.Name.StartsWith("BeforeMigration_", StringComparison.OrdinalIgnoreCase) ? "BeforeUpdate" : "Legacy"),
        AppVersion = m?.AppVersion ?? "2.1 or earlier",
        SchemaVersion = m?.SchemaVersion ?? 0,
        CreatedBy = m?.CreatedBy ?? "",
        Bills = m?.Bills ?? 0,
        LastBill = m?.LastBill ?? "",
        LastBillDate = m?.LastBillDate,
        HasPictures = m?.Files.Any(x => x.Role == "Picture") ?? false
    };

    public void Delete(string path, string user, string password)
    {
        // Every attempt, allowed or refused, appends one history item.
        var entry = NewItem("Delete", "", user, "");
        try
        {
            // The admin password is checked before the path is even resolved.
            RequireAdmin(user, password);
            var resolved = ResolvePath(path);
            entry.FileName = Path.GetFileName(resolved);
            var folder = Path.GetDirectoryName(resolved) ?? "";
            entry.Destination = folder;
            var settings = Store.LoadSettings();
            // Only files directly in the primary or second folder can be deleted; SameFolder
            // ignores a trailing separator and case.
            bool inBackupFolder = SameFolder(folder, PrimaryFolder)
                                   || (settings.SecondFolder.Length > 0 && SameFolder(folder, settings.SecondFolder));
            if (!inBackupFolder) throw new InvalidOperationException("Only backups in the backup folders can be deleted here.");
            // The file must be a prefixed .zip or match the legacy .mdb pattern.
            if (!entry.FileName.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase) || !resolved.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                if (!LegacyName.IsMatch(entry.FileName))
                    throw new InvalidOperationException("This is not a backup file.");
            if (!File.Exists(resolved)) throw new InvalidOperationException("The backup file was not found.");
            // The newest manual or automatic backup is never deleted.
            var newest = ListFolder(folder).Where(b => b.Kind is "Manual" or "Automatic").OrderByDescending(b => b.Created).FirstOrDefault();
            // The newest manual or automatic backup is judged within the file's own folder, and
            // the comparison uses the path without .partial.
            if (newest != null && string.Equals(newest.FullPath, resolved, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This is the newest backup and cannot be deleted. Make a new backup first.");
            entry.SizeBytes = new FileInfo(resolved).Length;
            File.Delete(resolved);
            entry.Success = true;
            Store.Append(entry);
        }
        catch (Exception ex)
        {
            entry.Success = false;
            entry.Error = ex.Message;
            Store.Append(entry);
            // The failure is recorded and then rethrown, unlike Create and Restore, which return a
            // result.
            throw;
        }
    }

    public BackupSettings SaveSettings(BackupSettings settings, string user, string password)
    {
        RequireAdmin(user, password);
        // The settings are normalised first, and the folder checks run on the normalised values.
        var normalized = BackupStore.Normalize(settings);
        if (normalized.SecondFolder.Length > 0)
        {
            // The second folder is created if missing and must accept a test write.
            var dest = TestDestination(normalized.SecondFolder, create: true, requiredBytes: 0);
            if (!dest.Ok) throw new InvalidOperationException("Second copy folder: " + dest.Message);
            if (SameFolder(dest.ResolvedFolder, PrimaryFolder))
                throw new InvalidOperationException("The second copy must be in a different folder from the main backup folder.");
            // The resolved absolute path is what gets saved.
            normalized.SecondFolder = dest.ResolvedFolder;
        }
        var saved = Store.SaveSettings(normalized);
        var history = NewItem("Settings", "", user, saved.SecondFolder);
        history.Success = true;
        // The summary reads, for example, "Automatic on at <DailyTime>, keep 7" or "Automatic off,
        // keep 7".
        history.Verification = $"Automatic {(saved.AutoEnabled ? "on at " + saved.DailyTime : "off")}, keep {saved.KeepAutomatic}";
        Store.Append(history);
        return saved;
    }

    public sealed class Destination : DestinationStatus
    {
        /// <summary>
        /// The absolute, trimmed path, which callers use instead of the text the user typed.
        /// </summary>
        public string ResolvedFolder { get; set; } = "";
    }

    public Destination TestDestination(string folder, bool create, long requiredBytes)
    {
        var result = new Destination();
        // Each failed step returns at once with Ok still false and a message for the user.
        if (string.IsNullOrWhiteSpace(folder)) { result.Message = "No folder chosen."; return result; }
        string resolved;
        try
        {
            // Relative paths are refused so a folder cannot depend on the service's working
            // directory.
            if (!Path.IsPathFullyQualified(folder)) { result.Message = "Choose a complete folder path, for example E:\\Backups."; return result; }
            resolved = Path.GetFullPath(folder.Trim());
        }
        catch (Exception) { result.Message = "The folder path is not valid."; return result; }
        result.ResolvedFolder = resolved;

        var pathRoot = Path.GetPathRoot(resolved) ?? "";
        // A UNC path counts as a network path and skips the DriveInfo readiness check.
        bool network = resolved.StartsWith(@"\\", StringComparison.Ordinal);
        if (network) result.DriveType = "Network";
        else
        {
            var drive = new DriveInfo(pathRoot);
            // NoRootDirectory is shown as "Not connected"; other drive types keep their enum name.
            result.DriveType = drive.DriveType == DriveType.NoRootDirectory ? "Not connected" : drive.DriveType.ToString();
            if (!drive.IsReady) { result.Message = "The drive " + pathRoot.TrimEnd('\\') + " is not connected or not ready."; return result; }
        }
        try
        {
            if (!Directory.Exists(resolved))
            {
                if (!create) { result.Message = "The folder does not exist (is the drive or network connected?)."; return result; }
                Directory.CreateDirectory(resolved);
            }
            // A randomly named file is written and deleted to prove write access; creating the
            // folder is not proof on its own.
            var probe = Path.Combine(resolved, ".evnorix-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(probe, "write test");
            File.Delete(probe);
        }
        catch (UnauthorizedAccessException)
        { result.Message = "Access denied: the EvnoRix Dine service cannot write to this folder."; return result; }
        catch (IOException ex) { result.Message = "The folder cannot be used: " + ex.Message; return result; }

        // FreeSpace returns -1 when unknown, and then the space test is skipped.
        result.FreeBytes = FreeSpace(resolved);
        if (requiredBytes > 0 && result.FreeBytes >= 0 && result.FreeBytes < requiredBytes)
        { result.Message = $"Not enough free space: {Mb(requiredBytes)} needed, {Mb(result.FreeBytes)} free."; return result; }

        // Same disk means the same path root as the live database, such as C:\ for both; network
        // paths never count as the same disk.
        result.SameDiskAsDatabase = !network && string.Equals(pathRoot, Path.GetPathRoot(LivePath), StringComparison.OrdinalIgnoreCase);
        result.Ok = true;
        result.Message = $"OK - {result.DriveType} drive, {Mb(result.FreeBytes)} free." + (result.SameDiskAsDatabase ? " Same disk as the database: this does not protect against a failure of that disk." : "");
        return result;
    }

    /// <summary>
    /// Whole megabytes of 1,048,576 bytes each: 5,242,880 gives "5 MB", and a negative value gives
    /// "unknown".
    /// </summary>
    private static string Mb(long bytes) => bytes >= 0 ? $"{bytes / 1048576.0:N0} MB" : "unknown";

    /// <summary>
    /// The Win32 call that reports the bytes free to the calling account.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDiskFreeSpaceEx(string directory, out ulong freeForCaller, out ulong total, out ulong totalFree);

    private static long FreeSpace(string folder)
    {
        if (!OperatingSystem.IsWindows()) return new DriveInfo(folder).AvailableFreeSpace;
        // The folder is passed with a trailing backslash, the result is capped at long.MaxValue,
        // and a failed call gives -1.
        return GetDiskFreeSpaceEx(folder.EndsWith('\\') ? folder : folder + "\\", out var free, out _, out _)
            ? (long)Math.Min(free, long.MaxValue) : -1;
    }

    /// <summary>When set, admin checks go through the user accounts; otherwise they check the database directly.</summary>
    public Restaurant.Service.Security.UserAccounts? Accounts { get; set; }

    public void RequireAdmin(string user, string password)
    {
        // When an accounts service is set, it decides; the direct table query below is used only
        // without it.
        if (Accounts != null)
        {
            if (!_maintenance.Use(() => Accounts.IsAdmin(password, user)))
                throw new UnauthorizedAccessException("Only the administrator can do this. The admin password is not correct.");
            return;
        }
        // Without the accounts service, the user name and password must match a tblUserLogin row
        // with UserAutoID 4, through parameters; a count of 0 is refused.
        if (_maintenance.Use(() =>
        {
            using var con = _maintenance.Database.CreateConnection();
            con.Open();
            using var cmd = new System.Data.OleDb.OleDbCommand(
                "SELECT COUNT(*) FROM [tblUserLogin] WHERE [UserName]=? AND [Password]=? AND [UserAutoID]=4", con);
            cmd.Parameters.AddWithValue("@u", user ?? "");
            cmd.Parameters.AddWithValue("@p", password ?? "");
            return Convert.ToInt32(cmd.ExecuteScalar());
        }) == 0)
            throw new UnauthorizedAccessException("Only the administrator can do this. The admin password is not correct.");
    }

    /// <summary>For callers whose password was already checked.</summary>
    public void RequireAdminName(string user)
    {
        // Only the user name is matched against the same row condition, without a password.
        if (_maintenance.Use(() =>
        {
            using var con = _maintenance.Database.CreateConnection();
            con.Open();
            using var cmd = new System.Data.OleDb.OleDbCommand(
                "SELECT COUNT(*) FROM [tblUserLogin] WHERE [UserName]=? AND [UserAutoID]=4", con);
            cmd.Parameters.AddWithValue("@u", user ?? "");
            return Convert.ToInt32(cmd.ExecuteScalar());
        }) == 0)
            throw new UnauthorizedAccessException("Only the administrator can make a backup.");
    }

    public string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Choose a backup.");
        // A bare file name is taken from the primary folder ("x.zip" becomes PrimaryFolder\x.zip);
        // anything else is made absolute.
        var full = Path.GetFileName(path) == path ? Path.Combine(PrimaryFolder, path) : Path.GetFullPath(path);
        // Only .zip and .mdb files are accepted as backup paths.
        if (!full.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !full.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This is not a backup file (expected a EvnoRix_Backup_... .zip file).");
        // The live database can never be chosen as a restore or delete source.
        if (string.Equals(full, LivePath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("That is the live database, not a backup.");
        return full;
    }

    /// <summary>Removes unfinished .partial files and staging folders left by an interrupted backup. Nothing that exists is a usable backup, so nothing is lost.</summary>
    public void CleanupInterrupted()
    {
        // Errors here are only logged, so a startup caller is not stopped by a locked leftover
        // file.
        try
        {
            // Every staging folder under .work is removed, since none of them belongs to a
            // finished backup.
            var workRoot = Path.Combine(PrimaryFolder, ".work");
            if (Directory.Exists(workRoot))
                foreach (var d in Directory.GetDirectories(workRoot)) TryDeleteFolder(d);

            var settings = Store.LoadSettings();
            // Both the primary and the second folder are scanned for prefixed .zip.partial files;
            // an empty or missing folder is skipped.
            foreach (var folder in new[] { PrimaryFolder, settings.SecondFolder }.Where(f => f.Length > 0 && Directory.Exists(f)))
                foreach (var f in Directory.GetFiles(folder, FilePrefix + "*.zip.partial"))
                {
                    _log.LogWarning("Removing incomplete backup {File} (interrupted)", f);
                    TryDelete(f);
                }
            // A .restoring file left beside the live database by a stopped restore is removed too.
            TryDelete(LivePath + ".restoring");
        }
        catch (Exception ex)
        {
            _log.LogWarning("Cleanup of interrupted backups failed: {Message}", ex.Message);
        }
    }

    // ---------------------------------------------------------------- helpers
    private string NewWorkFolder()
    {
        // Each call makes a new GUID-named folder under PrimaryFolder\.work.
        var folder = Path.Combine(PrimaryFolder, ".work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var hidden = Path.Combine(PrimaryFolder, ".work");
            // The .work folder is marked hidden on every call; an error here is ignored because it
            // affects only visibility.
            File.SetAttributes(hidden, FileAttributes.Hidden | FileAttributes.Directory);
        }
        catch { /* cosmetic */ }
        return folder;
    }

    /// <summary>
    /// Stamps the item with the local time and this assembly's version; a null user becomes an
    /// empty string.
    /// </summary>
    private static BackupHistoryItem NewItem(string operation, string kind, string user, string destination) => new()
    {
        Time = DateTime.Now, Operation = operation, Kind = kind, User = user ?? "",
        Destination = destination, AppVersion = AppVersion
    };

    /// <summary>
    /// A trailing separator is trimmed, so C:\B and C:\B\ compare as the same folder.
    /// </summary>
    private static bool SameFolder(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An error while checking is reported as "not there".
    /// </summary>
    private static bool SafeExists(string path) { try { return File.Exists(path); } catch { return false; } }

    /// <summary>
    /// Errors are swallowed, so cleanup in finally blocks never hides the original exception.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// Accepts null and deletes recursively, swallowing errors like TryDelete.
    /// </summary>
    private static void TryDeleteFolder(string? path) { try { if (path != null && Directory.Exists(path)) Directory.Delete(path, true); } catch { } }

    /// <summary>
    /// What Inspect reads from a database: schema version, row counts per table, bill count, last
    /// bill, and required tables that are missing.
    /// </summary>
    internal sealed record DbFacts(int SchemaVersion, Dictionary<string, int> Counts, int Bills, string LastBill,
        DateTime? LastBillDate, List<string> MissingTables);
}
