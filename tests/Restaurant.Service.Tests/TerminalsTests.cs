/*
 * Checks which terminals a service host serves. The local channel is paired from the start. A
 * channel built without credentials is refused until it pairs using an eight-digit code that the
 * administrator creates. After that, a channel built from the returned id:key string is served.
 * The second test restarts the host several times over the same folder and edits the Keys folder
 * on disk, to drive the grace period for unpaired PCs.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Restaurant.Service.Tests;

public class TerminalsTests : ServiceJobTests
{
    [Fact]
    public void This_PC_pairs_a_till_which_is_served_until_it_is_removed()
    {
        using var host = Start();
        var local = host.Local();
        Assert.True(local.GetTerminalAccess().Paired);
        var unpaired = host.Channel();
        Assert.Contains("not paired", Site.Refusal(() => unpaired.OpenConnection()));

        var code = local.CreatePairingCode("admin", "admin");
        Assert.Matches("^[0-9]{8}$", code.Code);
        // The code is sent with spaces around it and pairing still succeeds, so surrounding spaces
        // are accepted.
        var pair = unpaired.PairTerminal(" " + code.Code + " ", "Till 2");
        // The returned TerminalId and TerminalKey, joined with a colon, are the credentials for
        // the till's channel.
        var till = host.Channel(pair.TerminalId + ":" + pair.TerminalKey);
        Assert.True(till.GetTerminalAccess().Paired);
        till.CloseConnection(till.OpenConnection());
        var listed = Assert.Single(local.ListTerminals());
        // The only listed terminal is the till, under the name it gave at pairing and the address
        // this-pc.
        Assert.Equal(("Till 2", "this-pc"), (listed.Name, listed.Address));

        // Removal needs the admin name and password. Afterwards the till's existing credentials
        // are refused.
        local.RemoveTerminal(pair.TerminalId, "admin", "admin");
        Assert.Contains("not paired", Site.Refusal(() => till.OpenConnection()));
    }

    [Fact]
    public void Pairing_codes_and_the_grace_period_follow_the_access_rules()
    {
        string folder;
        using (var host = Start())
        {
            folder = host.Folder;
            var local = host.Local();
            var unpaired = host.Channel();
            Assert.Contains("Only the administrator", Site.Refusal(() => local.CreatePairingCode("admin", "wrong1")));
            var code = local.CreatePairingCode("admin", "admin").Code;
            unpaired.PairTerminal(code, "Till 2");
            // A code works once: after Till 2 has paired with it, the same code is refused.
            Assert.Contains("wrong or has expired", Site.Refusal(() => unpaired.PairTerminal(code, "Till 3")));
            // The fifth wrong code closes pairing for a while, even for a new code.
            for (var i = 0; i < 4; i++) Site.Refusal(() => unpaired.PairTerminal("00000000", "Till 3"));
            // The reused code plus these four make five wrong attempts, so even the fresh code
            // created next is refused.
            code = local.CreatePairingCode("admin", "admin").Code;
            Assert.Contains("Too many wrong pairing codes", Site.Refusal(() => unpaired.PairTerminal(code, "Till 3")));
            // A bill dated today makes the install count as already billing when the host is next
            // started.
            local.Execute("INSERT INTO tblTranMaster (BillNo, BillDate, TranType) VALUES ('1', ?, 2)", DateTime.Today);
        }

        // An install already billing when terminal access first starts lets unpaired PCs in for the grace days.
        var keys = Path.Combine(folder, "Keys");
        // Deleting the Keys folder removes the saved access state, so the next host starts
        // terminal access afresh.
        Directory.Delete(keys, true);
        using (var host = new ServiceHost(folder, "--Gateway:PairingGraceDays=3"))
        {
            // With three grace days configured, grace runs until today plus three, and an unpaired
            // channel can open and close a connection.
            Assert.Equal(DateTime.Today.AddDays(3), host.Channel().GetTerminalAccess().GraceUntil);
            host.Channel().CloseConnection(host.Channel().OpenConnection());
        }

        // Once its last day has passed, they are refused.
        var file = Path.Combine(keys, "access.json");
        var access = JsonNode.Parse(File.ReadAllText(file))!;
        // A GraceUntil equal to today already counts as ended. The status then reports no grace
        // date, and unpaired channels are refused.
        access["GraceUntil"] = DateTime.Today;
        File.WriteAllText(file, access.ToJsonString());
        using (var host = new ServiceHost(folder))
        {
            Assert.Null(host.Channel().GetTerminalAccess().GraceUntil);
            Assert.Contains("not paired", Site.Refusal(() => host.Channel().OpenConnection()));
        }
    }
}
