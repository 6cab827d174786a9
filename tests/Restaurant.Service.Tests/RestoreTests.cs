/*
 * Backs up, changes data, then restores, both through the gateway and from the command line. It
 * checks that a damaged backup, a wrong password or a locked database file leave the live data as
 * it was. Damaged copies are made by flipping one byte in the middle of a backup zip's database
 * entry.
 */
using Xunit;

namespace Restaurant.Service.Tests;

public class RestoreTests : ServiceJobTests
{
    [Fact]
    public void The_administrator_verifies_and_restores_a_backup_through_the_gateway()
    {
        using var host = Start();
        var g = host.Local();
        g.Execute("INSERT INTO tblWaiter (WaiterName) VALUES ('Before')");
        var backup = g.RunBackup("admin").Backup!.FileName;
        g.Execute("INSERT INTO tblWaiter (WaiterName) VALUES ('After')");
        // This connection is opened before the restore so that the test can show its id is refused
        // afterwards.
        var open = g.OpenConnection();

        var check = g.VerifyBackup(backup);
        Assert.True(check.Valid, check.Message);
        var restored = g.RestoreFromBackup(backup, "admin", "admin");
        Assert.True(restored.Success, restored.Message);
        // The restore first takes a safety copy of the live database and reports its file name.
        Assert.StartsWith("EvnoRix_Backup_", restored.SafetyCopy);
        Assert.Equal("Before", g.Scalar("SELECT WaiterName FROM tblWaiter"));
        Assert.Contains("restored from a backup", Site.Refusal(() => g.ExecuteScalar(open, "SELECT COUNT(*) FROM tblWaiter", null)));
    }

    [Fact]
    public void A_damaged_backup_or_a_wrong_password_restores_nothing()
    {
        using var host = Start();
        var g = host.Local();
        var backup = Path.Combine(host.Folder, "Backups", g.RunBackup("admin").Backup!.FileName);
        g.Execute("INSERT INTO tblWaiter (WaiterName) VALUES ('Kept')");
        var damaged = Damaged(backup);

        var check = g.VerifyBackup(damaged);
        Assert.False(check.Valid);
        Assert.Contains("damaged", check.Message);
        Assert.False(g.RestoreFromBackup(damaged, "admin", "admin").Success);
        // A wrong password gives an unsuccessful result. RestoreBackup, which sends no password,
        // is refused outright as a fault.
        Assert.Contains("Only the administrator", g.RestoreFromBackup(backup, "admin", "wrong1").Message);
        Assert.Contains("administrator password", Site.Refusal(() => g.RestoreBackup(Path.GetFileName(backup))));
        Assert.Equal("Kept", g.Scalar("SELECT WaiterName FROM tblWaiter"));
    }

    [Fact]
    public void Verify_and_restore_run_from_the_command_line_with_the_service_stopped()
    {
        string folder, backup;
        using (var host = Start())
        {
            folder = host.Folder;
            var g = host.Local();
            g.Execute("INSERT INTO tblWaiter (WaiterName) VALUES ('Before')");
            backup = Path.Combine(folder, "Backups", g.RunBackup("admin").Backup!.FileName);
            g.Execute("INSERT INTO tblWaiter (WaiterName) VALUES ('After')");
        }
        // With the service stopped, the command-line modes take their folders from environment
        // variables. Database__Path maps to the setting Database:Path.
        var environment = new Dictionary<string, string>
        {
            ["Database__Path"] = Path.Combine(folder, "Data", "Restaurant.mdb"),
            ["Database__BackupFolder"] = Path.Combine(folder, "Backups"),
            ["Backup__ImagesFolder"] = Path.Combine(folder, "Images"),
        };
        var damaged = Damaged(backup);

        // Exit codes: 0 for a good backup, 3 when --verify finds damage, 5 when --restore is given
        // a damaged file, and 4 while another handle holds the database exclusively.
        Assert.Equal(0, ServiceHost.Run(environment, "--verify", backup).Exit);
        Assert.Equal(3, ServiceHost.Run(environment, "--verify", damaged).Exit);
        Assert.Equal(5, ServiceHost.Run(environment, "--restore", damaged).Exit);
        // FileShare.None keeps the database locked until the using ends, so only this restore
        // meets a locked file.
        using (new FileStream(environment["Database__Path"], FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal(4, ServiceHost.Run(environment, "--restore", backup).Exit);
        var (exit, output) = ServiceHost.Run(environment, "--restore", backup);
        Assert.True(exit == 0, output);

        using var restarted = new ServiceHost(folder);
        Assert.Equal("Before", restarted.Local().Scalar("SELECT WaiterName FROM tblWaiter"));
    }

    /// <summary>A copy of the backup with one byte of its database changed.</summary>
    static string Damaged(string backup)
    {
        var copy = Path.Combine(Path.GetDirectoryName(backup)!, "EvnoRix_Backup_damaged.zip");
        File.Copy(backup, copy);
        using (var zip = System.IO.Compression.ZipFile.Open(copy, System.IO.Compression.ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("Restaurant.mdb")!;
            byte[] bytes;
            using (var s = entry.Open()) { var m = new MemoryStream(); s.CopyTo(m); bytes = m.ToArray(); }
            // XOR with 0xFF flips every bit of the middle byte. For example, an entry of 1000
            // bytes has byte 500 changed.
            bytes[bytes.Length / 2] ^= 0xFF;
            entry.Delete();
            using var w = zip.CreateEntry("Restaurant.mdb").Open();
            w.Write(bytes);
        }
        return copy;
    }
}
