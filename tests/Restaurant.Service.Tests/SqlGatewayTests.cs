/*
 * Drives the SQL gateway of a freshly started service host through connections, transactions, raw
 * statements and row locks, and checks what it commits, refuses and reports. Each test starts its
 * own host with the inherited Start and takes local channels from it. Connection handles returned
 * by OpenConnection are passed to the transaction and query calls that follow.
 */
using Restaurant.Contracts;
using Xunit;

namespace Restaurant.Service.Tests;

public class SqlGatewayTests : ServiceJobTests
{
    [Fact]
    public void A_till_saves_in_a_transaction_and_reads_back_what_was_committed()
    {
        using var host = Start();
        var g = host.Local();
        var c = g.OpenConnection();

        // The first transaction is committed and the second rolled back, so only Ravi may remain.
        // @@IDENTITY is read on the same connection before the commit, so it gives the ID of the
        // insert just made.
        g.BeginTransaction(c);
        Assert.Equal(1, g.ExecuteNonQuery(c, "INSERT INTO tblWaiter (WaiterName, ContactNumber) VALUES (?, ?)", Site.Args("Ravi", "98450")));
        var id = Convert.ToInt32(GatewayValueConverter.To(g.ExecuteScalar(c, "SELECT @@IDENTITY", null)));
        g.CommitTransaction(c);
        g.BeginTransaction(c);
        g.ExecuteNonQuery(c, "INSERT INTO tblWaiter (WaiterName) VALUES (?)", Site.Args("Anil"));
        g.RollbackTransaction(c);

        // Ordering by ID and expecting a single row shows that the rolled-back Anil insert left
        // nothing behind.
        var rows = Site.Table(g.Fill(c, "SELECT ID, WaiterName FROM tblWaiter ORDER BY ID", null)).Rows;
        Assert.Equal(new[] { "Ravi" }, rows.Cast<System.Data.DataRow>().Select(r => (string)r["WaiterName"]));
        Assert.Equal(id, Convert.ToInt32(rows[0]["ID"]));
        g.CloseConnection(c);
        // Once closed, the same handle is refused with a message containing closed; it is not
        // reopened.
        Assert.Contains("closed", Site.Refusal(() => g.ExecuteScalar(c, "SELECT COUNT(*) FROM tblWaiter", null)));
    }

    [Fact]
    public void Password_columns_transactions_and_locks_follow_the_gateways_rules()
    {
        using var host = Start();
        var g = host.Local();

        // Raw SQL never reaches the password or PIN columns; the other account columns stay readable.
        Assert.Contains("Passwords are handled", Site.Refusal(() => g.Fill(Guid.Empty, "select * from tblUserLogin", null)));
        // The DISTINCT form and an UPDATE that sets the PIN column are refused too, so the check
        // does not hang on one exact query text.
        Assert.Contains("Passwords are handled", Site.Refusal(() => g.Fill(Guid.Empty, "select distinct * from tblUserLogin", null)));
        Assert.Contains("Passwords are handled", Site.Refusal(() => g.Execute("UPDATE tblUserLogin SET PinHash='' WHERE UserAutoID=4")));
        // The 4 is passed as the value for the ? parameter.
        Assert.Equal("admin", g.Scalar("SELECT UserName FROM tblUserLogin WHERE UserAutoID=?", 4));
        // Nor the database password the stand-in keeps in its own table, which Jet would not let a caller read.
        Assert.Contains("no read permission on 'MSysStandIn'", Site.Refusal(() => g.Scalar("SELECT [Name],[Value] FROM [MSysStandIn]")));

        // A second local channel acts as another terminal, with its own connection b beside a.
        var other = host.Local();
        var a = g.OpenConnection();
        var b = other.OpenConnection();
        g.BeginTransaction(a);
        // A second Begin on a connection whose transaction is still open is refused. Committing on
        // b, where nothing was begun, fails with has completed.
        Assert.Contains("parallel transactions", Site.Refusal(() => g.BeginTransaction(a)));
        Assert.Contains("has completed", Site.Refusal(() => other.CommitTransaction(b)));

        // A save behind another terminal's open transaction keeps trying past the engine's own wait instead of failing.
        g.ExecuteNonQuery(a, "INSERT INTO tblWaiter (WaiterName) VALUES ('First')", null);
        // The other terminal's insert runs on a worker task. After six seconds it must still be
        // waiting behind a's uncommitted row. Once a commits, it must finish within twenty seconds
        // and report one row; a timeout gives -1 and fails the assert.
        var second = Task.Run(() => other.Execute("INSERT INTO tblWaiter (WaiterName) VALUES ('Second')"));
        Thread.Sleep(6000);
        Assert.False(second.IsCompleted);
        g.CommitTransaction(a);
        Assert.Equal(1, second.Wait(TimeSpan.FromSeconds(20)) ? second.Result : -1);
        // Both rows are present: the waiting insert was applied and not lost.
        Assert.Equal(2, Convert.ToInt32(g.Scalar("SELECT COUNT(*) FROM tblWaiter")));
    }
}
