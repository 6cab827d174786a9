/*
 * Checks the licence state a new install reports. It also checks that a database that already has
 * bills gets a longer trial, by restarting services on the same folder. A trial record written in
 * the service's format makes the trial look 61 days old.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Restaurant.Service.Tests;

public class LicenceTests : ServiceJobTests
{
    [Fact]
    public void A_new_install_runs_a_15_day_trial_and_refuses_a_key_not_signed_for_it()
    {
        using var host = Start();
        var g = host.Local();
        var status = g.GetLicenceStatus();
        Assert.Equal(("Trial", 15, true, false), (status.State, status.DaysLeft, status.BillingAllowed, status.ExistingCustomer));
        // The installation code is a fixed prefix followed by four dash-separated groups of four
        // uppercase letters or digits.
        Assert.Matches("^TORRAVIO(-[0-9A-Z]{4}){4}$", status.InstallationCode);

        Assert.Contains("not a RetailKey Dine licence key", Site.Refusal(() => g.ActivateLicence("ABCD-1234")));
        // A key in the signed shape but without a valid signature is refused as not valid, and the
        // state stays Trial.
        Assert.Contains("not valid", Site.Refusal(() => g.ActivateLicence("BSDR1.eyJ2IjoxfQ.AAAA")));
        Assert.Equal("Trial", g.GetLicenceStatus().State);
    }

    [Fact]
    public void Bills_already_there_give_60_days_and_an_ended_trial_refuses_new_bills_only()
    {
        string folder;
        using (var host = Start())
        {
            folder = host.Folder;
            var g = host.Local();
            g.Execute("INSERT INTO tblTranMaster (BillNo, BillDate, TranType) VALUES ('1', ?, 1)", DateTime.Today);
            // A database from before the licence carries no trial record.
            g.Execute("DELETE FROM tblSettings WHERE SettingKey='LicenceTrial'");
        }
        // A bill with no trial record in tblSettings and no Licence folder makes the next start
        // treat the site as an existing customer with 60 days.
        Directory.Delete(Path.Combine(folder, "Licence"), true);
        using (var host = new ServiceHost(folder))
        {
            var status = host.Local().GetLicenceStatus();
            Assert.Equal(("Trial", 60, true), (status.State, status.DaysLeft, status.ExistingCustomer));
        }

        // 61 days on, as the trial record in Licence:Folder tells it.
        File.WriteAllText(Path.Combine(folder, "Licence", "trial.dat"), TrialRecord(DateTime.UtcNow.AddDays(-61)));
        using (var host = new ServiceHost(folder))
        {
            var g = host.Local();
            var status = g.GetLicenceStatus();
            // An ended trial refuses inserts into tblTranMaster, even written in lowercase with
            // brackets. Updates to existing bills and backups still run.
            Assert.Equal(("TrialExpired", 0, false), (status.State, status.DaysLeft, status.BillingAllowed));
            Assert.Contains("trial has ended", Site.Refusal(() =>
                g.Execute("insert into [tblTranMaster] (BillNo, BillDate, TranType) values ('2', ?, 2)", DateTime.Today)));
            Assert.Equal(1, g.Execute("UPDATE tblTranMaster SET TableStatus=1 WHERE BillNo='1'"));
            Assert.True(g.RunBackup("admin").Success);
        }
    }

    /// <summary>The trial record as the service keeps it in Licence:Folder: sealed for this PC, the earliest start wins.</summary>
    static string TrialRecord(DateTime startUtc)
    {
        // The record is a pipe-joined token followed by its HMAC-SHA256. The HMAC key is a SHA-256
        // of a fixed text joined with the machine name, so it depends on this PC.
        var seal = SHA256.HashData(Encoding.UTF8.GetBytes("TORRAVIO-RPOS-SEAL|" + Environment.MachineName));
        var token = string.Join('|', "T1", startUtc.Ticks, DateTime.UtcNow.Ticks, 60, 1);
        return token + "|" + Convert.ToHexString(HMACSHA256.HashData(seal, Encoding.UTF8.GetBytes(token)));
    }
}
