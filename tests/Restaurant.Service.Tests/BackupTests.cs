/*
 * Drives the backup jobs through the gateway of a service started on a new database. A manual
 * backup is opened as a zip, and its database entry is checked against the hash in its manifest.
 * Settings with a second folder are saved and read back, and deletes and bad settings are refused
 * by rule. The last test shortens the scheduler's delays with command-line settings and polls
 * until the automatic backup appears.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Restaurant.Contracts;
using Xunit;

namespace Restaurant.Service.Tests;

public class BackupTests : ServiceJobTests
{
    [Fact]
    public void The_administrator_backs_up_with_a_second_copy_lists_and_deletes_backups()
    {
        using var host = Start();
        var g = host.Local();
        var first = g.RunBackup("admin");
        Assert.True(first.Success, first.Message);
        // The backup zip holds manifest.json and the database. The first Files entry of the
        // manifest carries the database's SHA-256 as uppercase hex, the same form
        // Convert.ToHexString gives.
        using (var zip = ZipFile.OpenRead(Path.Combine(host.Folder, "Backups", first.Backup!.FileName)))
        {
            var manifest = JsonNode.Parse(zip.GetEntry("manifest.json")!.Open())!;
            Assert.Equal("TORRAVIO Restaurant POS", (string?)manifest["Product"]);
            using var db = zip.GetEntry("Restaurant.mdb")!.Open();
            Assert.Equal((string?)manifest["Files"]![0]!["Sha256"], Convert.ToHexString(SHA256.HashData(db)));
        }

        var second = Path.Combine(host.Folder, "USB", "Backups");
        Assert.True(g.TestBackupDestination(second).Ok);
        // With AutoEnabled off, the overview warns that automatic backup is switched off. After
        // this save, CreateBackup also writes a copy into the second folder.
        g.SaveBackupSettings(new BackupSettings { AutoEnabled = false, DailyTime = "22:15", KeepAutomatic = 10, SecondFolder = second }, "admin", "admin");
        var made = g.CreateBackup();
        Assert.True(File.Exists(Path.Combine(second, made.FileName)));
        // ListBackups returns the newest first: the backup just made, then the first one.
        Assert.Equal(new[] { made.FileName, first.Backup.FileName }, g.ListBackups().Select(b => b.FileName));

        var overview = g.GetBackupOverview();
        Assert.Equal(("22:15", second, 2), (overview.Settings.DailyTime, overview.Settings.SecondFolder, overview.Backups.Length));
        Assert.True(overview.Backups[0].SecondCopy);
        Assert.NotNull(overview.LastSuccess);
        Assert.Contains("Automatic backup is switched off.", overview.Warnings);

        g.DeleteBackup(first.Backup.FileName, "admin", "admin");
        Assert.Equal(made.FileName, Assert.Single(g.ListBackups()).FileName);
    }

    [Fact]
    public void Backups_are_refused_or_kept_where_the_rules_say()
    {
        using var host = Start();
        var g = host.Local();
        Assert.Contains("Only the administrator", Site.Refusal(() => g.RunBackup("cashier")));
        var only = g.RunBackup("admin").Backup!.FileName;
        // The only backup is also the newest, so deleting it is refused. A wrong password is
        // checked too, and a path outside the backup folders is refused.
        Assert.Contains("newest backup", Site.Refusal(() => g.DeleteBackup(only, "admin", "admin")));
        Assert.Contains("admin password is not correct", Site.Refusal(() => g.DeleteBackup(only, "admin", "wrong1")));
        Assert.Contains("backup folders", Site.Refusal(() => g.DeleteBackup(Path.Combine(host.Folder, "Restaurant_old.mdb"), "admin", "admin")));

        // 25:00 fails the HH:MM check and KeepAutomatic 2 is below the 3 to 365 range. The main
        // backup folder with a trailing slash still counts as the same folder.
        Assert.Contains("HH:MM", Site.Refusal(() => g.SaveBackupSettings(new BackupSettings { DailyTime = "25:00" }, "admin", "admin")));
        Assert.Contains("between 3 and 365", Site.Refusal(() => g.SaveBackupSettings(new BackupSettings { KeepAutomatic = 2 }, "admin", "admin")));
        Assert.Contains("different folder", Site.Refusal(() =>
            g.SaveBackupSettings(new BackupSettings { SecondFolder = Path.Combine(host.Folder, "Backups") + "/" }, "admin", "admin")));
        var relative = g.TestBackupDestination("USB/Backups");
        Assert.False(relative.Ok);
        Assert.Contains("complete folder path", relative.Message);
    }

    [Fact]
    public void The_scheduler_makes_the_daily_automatic_backup_once()
    {
        using var host = Start("--Backup:SchedulerStartDelaySeconds=0", "--Backup:SchedulerSeconds=1");
        var g = host.Local();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        BackupOverview overview;
        while ((overview = g.GetBackupOverview()).Backups.Length == 0 && DateTime.UtcNow < deadline) Thread.Sleep(500);
        // Waiting a few more one-second rounds after the first backup shows that the same day gets
        // no second automatic backup.
        Thread.Sleep(3000);
        overview = g.GetBackupOverview();
        Assert.Equal("Automatic", Assert.Single(overview.Backups).Kind);
        Assert.True(overview.NextAutomatic > DateTime.Now);
    }
}
