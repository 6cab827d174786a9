using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Restaurant.Contracts;
using Restaurant.Service.Backup;
using Restaurant.Service.Data;
using Restaurant.Updates;

namespace Restaurant.Service.Updates;

/// <summary>The updater: replaces the service files while the service is stopped, runs the Windows Installer,
/// starts the service again, checks it, and rolls back to the previous MSI when the new version does not start.
/// Nobody can answer a Windows Installer dialog, so every msiexec run is quiet.</summary>
public static class Updater
{
    private static string _log = "";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Returns 2 when another update holds the lock, 0 only for "Installed", and 1 for every other
    /// outcome.
    /// </summary>
    public static int Run(string jobPath)
    {
        var job = JsonSerializer.Deserialize<UpdateJob>(File.ReadAllText(jobPath))
                  ?? throw new InvalidOperationException("No update job.");
        Directory.CreateDirectory(job.LogFolder);
        _log = Path.Combine(job.LogFolder, $"update-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        FileStream single;
        try
        {
            // FileShare.None makes this open fail while another updater holds the file; the handle
            // stays open until the result and history are written.
            single = new FileStream(Path.Combine(job.Folder, "update.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            Log("Another update is running; this one stops.");
            return 2;
        }
        UpdateResult result;
        // Any exception from Apply still ends in a result file, a history line and an attempt to
        // start the service again.
        try { result = Apply(job); }
        catch (Exception ex)
        {
            Log("Unexpected error: " + ex);
            result = new UpdateResult { Version = job.TargetVersion, Outcome = "RollbackFailed",
                                        Message = Recovery(job, "an unexpected error: " + ex.Message) };
            TryStartService();
        }
        result.Time = DateTime.Now;
        Log("Result: " + result.Outcome + " - " + result.Message);
        File.WriteAllText(Path.Combine(job.Folder, "update-result.json"),
            JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        UpdateManager.AppendHistory(Path.Combine(job.Folder, "update-history.jsonl"), new UpdateHistoryItem
        {
            Time = DateTime.Now, Event = result.Outcome, Version = job.TargetVersion,
            Success = result.Outcome == "Installed", Message = result.Message
        });
        // The lock is released only after update-result.json and the history line are written.
        single.Dispose();
        return result.Outcome == "Installed" ? 0 : 1;
    }

    private static UpdateResult Apply(UpdateJob job)
    {
        Log($"Update {job.PreviousVersion} -> {job.TargetVersion}. Package {job.Package}. " +
            $"Features {job.Features}. Backup {job.BackupPath}.");
        var result = new UpdateResult { Version = job.TargetVersion };
        // check the package version one more time
        if (!MsiInfo.Matches(job.Package, job.TargetVersion, out var read))
        {
            result.Outcome = "NotInstalled";
            result.Message = "The package was not valid: " + read;
            return result;
        }
        StopServiceAndWait();
        var install = Msi("/i \"" + job.Package + "\" /qn /norestart REBOOT=ReallySuppress " +
                          "MSIRESTARTMANAGERCONTROL=Disable", "install-" + job.TargetVersion);
        // 1641 and 3010 mean the install succeeded but a restart is needed; they are treated as
        // success.
        result.RestartNeeded = install is 1641 or 3010;
        if (install != 0 && !result.RestartNeeded)
        {
            // Windows Installer rolled its own work back; the old version is still registered and still in place
            Log($"Install failed with code {install}; Windows Installer rolled its changes back.");
            // Any other nonzero code means the old version should still be in place, so only its
            // health is checked before falling back to a rollback.
            if (Healthy(job, job.PreviousVersion, TimeSpan.FromMinutes(5)))
            {
                result.Outcome = "NotInstalled";
                result.Message = $"Version {job.TargetVersion} could not be installed (Windows Installer code " +
                                 $"{install}{(install == 1618 ? ": another installation was running" : "")}). " +
                                 $"Version {job.PreviousVersion} keeps running; the data was not changed.";
                return result;
            }
            return Rollback(job, $"Windows Installer code {install}");
        }
        if (Healthy(job, job.TargetVersion, TimeSpan.FromMinutes(5)))
        {
            // keep a copy of this package in the packages folder
            Directory.CreateDirectory(Path.Combine(job.Folder, "packages"));
            // Overwrites an existing copy with the same file name.
            File.Copy(job.Package, Path.Combine(job.Folder, "packages", Path.GetFileName(job.Package)), true);
            result.Outcome = "Installed";
            result.Message = "Version " + job.TargetVersion + " was installed and checked." +
                             (result.RestartNeeded ? " Restart the PC once to finish." : "");
            return result;
        }
        return Rollback(job, "the new version did not start correctly within 5 minutes");
    }

    /// <summary>Put the previous MSI back. The database is restored only when it was not changed after
    /// the pre-update backup, so a rollback does not delete bills created after the backup.</summary>
    private static UpdateResult Rollback(UpdateJob job, string reason)
    {
        Log("Rolling back: " + reason);
        var result = new UpdateResult { Version = job.TargetVersion };
        // Without the previous MSI nothing can be reinstalled, so the data is left alone and
        // recovery steps are reported.
        if (!File.Exists(job.PreviousPackage))
        {
            result.Outcome = "RollbackFailed";
            result.Message = Recovery(job, reason + "; the previous package is missing");
            return result;
        }
        // 1. remove whatever was installed, when Windows still knows it under the new product code
        if (job.TargetProductCode.Length > 0)
        {
            var installed = MsiInfo.Installed();
            var productCode = installed?.Item1;
            // Removes the product only when the installed product code is the new one, so the
            // previous product is never removed here.
            if (productCode != null && string.Equals(productCode, job.TargetProductCode,
                                                     StringComparison.OrdinalIgnoreCase))
                Msi("/x " + job.TargetProductCode + " /qn /norestart REBOOT=ReallySuppress",
                    "remove-" + job.TargetVersion);
        }
        // 2. the database goes back only when no bill was saved since the pre-update backup; the
        // service is stopped first, so no bill is written while the counts are compared
        StopServiceAndWait();
        var databaseNote = RestoreIfUnchanged(job);
        // 3. put the previous version back from its own MSI
        var msi = Msi("/i \"" + job.PreviousPackage + "\" /qn /norestart REBOOT=ReallySuppress " +
                      "MSIRESTARTMANAGERCONTROL=Disable" +
                      (job.Features.Length > 0 ? " ADDLOCAL=" + job.Features : ""),
                      "reinstall-" + job.PreviousVersion);
        // Reinstall codes 1641 and 3010 count as success, like in Apply; the old version must also
        // pass the health check.
        if (msi is 0 or 1641 or 3010 && Healthy(job, job.PreviousVersion, TimeSpan.FromMinutes(5)))
        {
            result.Outcome = "RolledBack";
            result.Message = $"Version {job.TargetVersion} did not work ({reason}), so version " +
                             $"{job.PreviousVersion} was put back automatically. {databaseNote} It will not be " +
                             "tried again automatically.";
            return result;
        }
        // After a failed reinstall the service is still started, whichever version is on disk.
        TryStartService();
        result.Outcome = "RollbackFailed";
        result.Message = Recovery(job, $"{reason}; reinstalling {job.PreviousVersion} gave code {msi}");
        return result;
    }

    /// <summary>Restore the pre-update database only when the counts still match the backup.</summary>
    private static string RestoreIfUnchanged(UpdateJob job)
    {
        try
        {
            var config = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), true)
                .AddEnvironmentVariables().Build();
            using var logs = LoggerFactory.Create(_ => { });
            // Falls back to the default path when the setting is missing; the password may be
            // null.
            var jet = new JetDatabase(config["Database:Path"] ?? @"%ProgramData%\TORRAVIO Restaurant\Data\Restaurant.mdb",
                                      config["Database:Password"]);
            using var connections = new ConnectionRegistry(jet, config,
                LoggerFactoryExtensions.CreateLogger<ConnectionRegistry>(logs));
            var engine = new BackupEngine(
                new DatabaseMaintenance(jet, connections, config,
                    LoggerFactoryExtensions.CreateLogger<DatabaseMaintenance>(logs)),
                connections, config, LoggerFactoryExtensions.CreateLogger<BackupEngine>(logs));
            var backup = engine.Check(job.BackupPath, false);
            // An unreadable backup never leads to a restore.
            if (!backup.Valid || backup.Backup == null) return "The database was kept as it is " +
                                                              "(the pre-update backup could not be read).";
            var live = engine.Inspect(jet.Path);
            var transaction = new[] { "tblTranMaster", "tblTranDetail", "tblTranMasterp", "tblTranDetailp" };
            // The backup is unpacked into its own temporary folder so it can be counted like the
            // live file; the folder is deleted even when counting fails.
            var extracted = ExtractDatabase(job.BackupPath);
            BackupEngine.DbFacts before;
            try { before = engine.Inspect(extracted); }
            finally
            {
                try { Directory.Delete(Path.GetDirectoryName(extracted)!, true); }
                catch { }
            }
            // Any difference in row counts in the four transaction tables, in either direction,
            // means bills changed since the backup, so the live database is kept. A table missing
            // from both sides counts as zero on each and matches.
            if (transaction.Any(t => live.Counts.GetValueOrDefault(t) != before.Counts.GetValueOrDefault(t)))
                return "The database was kept as it is, because bills were saved after the backup.";
            var restored = engine.Restore(job.BackupPath, "update rollback", "", true);
            Log("Database restore: " + restored.Message);
            return restored.Success ? "The database was put back to its state before the update."
                                    : "The database was kept as it is (" + restored.Message + ").";
        }
        catch (Exception ex)
        {
            Log("Database check during rollback: " + ex.Message);
            return "The database was kept as it is.";
        }
    }

    private static string ExtractDatabase(string backup)
    {
        // A new GUID folder per call, so two extractions never share a file.
        var dir = Path.Combine(Path.GetTempPath(), "torravio-rollback-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        using var zip = System.IO.Compression.ZipFile.OpenRead(backup);
        // The backup must contain an entry named exactly "Restaurant.mdb".
        var entry = zip.GetEntry("Restaurant.mdb") ?? throw new InvalidOperationException("no database in the backup");
        var path = Path.Combine(dir, "Restaurant.mdb");
        entry.ExtractToFile(path);
        return path;
    }

    private static string Recovery(UpdateJob job, string reason) =>
        $"The update to {job.TargetVersion} failed ({reason}) and the previous version could not be put back " +
        $"automatically. The restaurant data is safe (backup: {Path.GetFileName(job.BackupPath)}). Install " +
        $"version {job.PreviousVersion} again from " + "bsdcytanex.example (or from the " +
        "Updates\\packages folder) and contact TORRAVIO Cytanex support.";

    /// <summary>Quiet msiexec; the Windows Installer log is kept next to the update log.</summary>
    private static int Msi(string arguments, string logName)
    {
        // The Windows Installer log goes next to the update log; the name holds the step and the
        // time, so each run gets its own file.
        var out_ = Path.Combine(Path.GetDirectoryName(_log)!, $"msi-{logName}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        Log("msiexec " + arguments);
        var psi = new ProcessStartInfo("msiexec.exe", arguments + " /l*v \"" + out_ + "\"")
        {
            UseShellExecute = false, CreateNoWindow = true
        };
        using var process = Process.Start(psi)!;
        // After 30 minutes the result is -1 and msiexec is left running; -1 is never a success
        // code for the callers.
        if (!process.WaitForExit((int)TimeSpan.FromMinutes(30).TotalMilliseconds))
        {
            Log("msiexec did not finish in 30 minutes");
            return -1;
        }
        Log($"msiexec exit code {process.ExitCode} (log {out_})");
        return process.ExitCode;
    }

    /// <summary>The service answers /health with the expected version, the database Ok and the schema intact.
    /// The first seconds belong to the service control manager; after that a stopped service is started again.</summary>
    private static bool Healthy(UpdateJob job, string version, TimeSpan wait)
    {
        var deadline = DateTime.UtcNow + wait;
        string last = "";
        // For the first 20 seconds the service is not started by this loop; after one start, it
        // waits another 45 seconds before trying again.
        var kick = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            if (DateTime.UtcNow > kick && ServiceStopped())
            {
                Log("The service is stopped: starting it");
                TryStartService();
                kick = DateTime.UtcNow + TimeSpan.FromSeconds(45);
            }
            try
            {
                using var doc = JsonDocument.Parse(Http.GetStringAsync(
                    $"http://localhost:{job.HealthPort}/health").GetAwaiter().GetResult());
                var root = doc.RootElement;
                var v = root.TryGetProperty("version", out var vv) ? vv.GetString() ?? "" : "";
                var db = root.TryGetProperty("databaseCheck", out var dd) ? dd.GetString() ?? "" : "";
                // A missing migration counts as true; a property that is not a boolean throws and
                // is treated like an unreachable service.
                var schema = root.TryGetProperty("migration", out var ss) ? ss.GetBoolean() : true;
                last = $"version {v}, database {db}, schema {(schema ? "ok" : "failed")}";
                // Versions are compared after parsing, not as text, so differently formatted
                // strings for the same version match.
                if (UpdateFormat.ParseVersion(v) == UpdateFormat.ParseVersion(version) && db == "Ok" && schema)
                { Log("Healthy: " + last); return true; }
                // a reachable service that reports a structural error will not recover by waiting
                if (!schema) break;
            }
            catch (Exception ex) { last = ex.Message; }
            // Polls every 3 seconds; with the 5-second HTTP timeout, one round takes up to about 8
            // seconds.
            Thread.Sleep(3000);
        }
        Log("Not healthy with version " + version + ": " + last);
        return false;
    }

    /// <summary>The service is stopped by the control manager and then waited for by its process,
    /// not by the service object alone: while the old process still holds its files the Windows Installer
    /// would fail.</summary>
    private static void StopServiceAndWait()
    {
        // Lists the running processes before stopping, for the log only.
        foreach (var p in Process.GetProcessesByName("Restaurant.Service"))
            try { Log($"Process {p.Id} {p.MainModule?.FileName} started {p.StartTime:HH:mm:ss}"); }
            catch { Log($"Process {p.Id}"); }
        try
        {
            using var sc = new System.ServiceProcess.ServiceController("TORRAVIORestaurantService");
            if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                Log("Stopping the service");
                if (sc.Status != System.ServiceProcess.ServiceControllerStatus.StopPending) sc.Stop();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
            }
        }
        catch (InvalidOperationException) { return; }
        catch (System.ServiceProcess.TimeoutException) { Log("The service did not report stopped within 2 minutes"); }
        // wait for the actual process to end: the old instance can still hold its files
        // after the control manager reports Stopped
        var exe = InstalledServiceExe();
        // Without an ImagePath containing ".exe" the process wait is skipped.
        if (exe.Length == 0) return;
        var wait = DateTime.UtcNow + TimeSpan.FromMinutes(1);
        while (true)
        {
            var remaining = Process.GetProcessesByName("Restaurant.Service")
                .Where(p => SamePath(p, exe)).ToList();
            if (remaining.Count == 0) { Log("Service process ended"); return; }
            if (DateTime.UtcNow > wait)
            {
                // the control manager only signals stop: an operation that does not end in time
                // would keep the Windows Installer away indefinitely
                foreach (var p in remaining)
                {
                    Log($"Service process {p.Id} still running a minute after stopping: ended");
                    // Failures to kill or to wait are ignored; the install goes ahead anyway.
                    try { p.Kill(); p.WaitForExit(10000); } catch { }
                }
                return;
            }
            Thread.Sleep(500);
        }
    }

    /// <summary>The installed service executable from the service registry record.</summary>
    private static string InstalledServiceExe()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine
            .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TORRAVIORestaurantService");
        var image = (key?.GetValue("ImagePath") as string ?? "").Trim();
        var end = image.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Keeps the text up to and including ".exe" and drops surrounding quotes and arguments;
        // for example, "\"C:\\App\\Restaurant.Service.exe\" -x" becomes
        // C:\App\Restaurant.Service.exe.
        return end < 0 ? "" : image[..(end + 4)].Trim('"');
    }

    private static bool SamePath(Process p, string exe)
    {
        // Reading MainModule can throw for processes that cannot be accessed; those count as
        // different paths.
        try { return string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static bool ServiceStopped()
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController("TORRAVIORestaurantService");
            // Errors count as not stopped, so Healthy never tries a start because of a failed
            // status query.
            return sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped;
        }
        catch { return false; }
    }

    private static bool TryStartService()
    {
        try
        {
            using var sc = new System.ServiceProcess.ServiceController("TORRAVIORestaurantService");
            if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Running) sc.Start();
            sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
            return true;
        }
        catch (Exception ex) { Log("Service start: " + ex.Message); return false; }
    }

    private static void Log(string line)
    {
        // Logging errors are ignored so that an unwritable log never stops the update.
        try { File.AppendAllText(_log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}"); }
        catch { }
    }
}
