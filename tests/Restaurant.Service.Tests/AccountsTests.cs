/*
 * Runs the account rules through a started host: the first test follows the administrator from the
 * factory password to giving a cashier a password and a PIN, and the second walks through the
 * refusals, each matched by a fragment of the message that Site.Refusal returns.
 */
using Xunit;

namespace Restaurant.Service.Tests;

public class AccountsTests : ServiceJobTests
{
    [Fact]
    public void The_administrator_signs_in_changes_the_factory_password_and_gives_a_cashier_a_password_and_PIN()
    {
        using var host = Start();
        var g = host.Local();
        Assert.True(g.AdminHasFactoryPassword());
        var login = g.VerifyLogin("admin", "admin");
        Assert.True(login.Ok);
        Assert.Equal(4, login.UserAutoID);
        // The session token is 48 upper-case hex digits, that is 24 bytes.
        Assert.Matches("^[0-9A-F]{48}$", login.SessionToken);

        g.ChangeOwnPassword("admin", "admin", "kitchen7");
        Assert.False(g.AdminHasFactoryPassword());
        Assert.True(g.CheckAdminPassword("kitchen7"));

        g.Execute("INSERT INTO tblUserLogin (UserAutoID, UserName, UserType, Active) VALUES (?, ?, 'Cashier', 1)", 5, "meena");
        // Admin-only calls go through a client built with a session token; the same call on the
        // tokenless g is refused with "Sign in again", as the second test shows.
        var admin = host.Local(g.VerifyLogin("admin", "kitchen7").SessionToken);
        admin.SetUserPassword(5, "counter1");
        admin.SetUserPin(5, "4821");
        Assert.True(g.VerifyLogin("meena", "counter1").Ok);
        // CheckManagerPin returns the name of the PIN's holder, and an empty string for a wrong
        // PIN.
        Assert.Equal("meena", g.CheckManagerPin("4821"));
        Assert.Equal(new[] { "meena" }, g.ManagerPinHolders());
    }

    [Fact]
    public void Passwords_sessions_and_PINs_are_refused_where_the_rules_say()
    {
        using var host = Start();
        var g = host.Local();
        // The password check is case sensitive, so "Admin" does not match the factory password
        // "admin".
        Assert.False(g.VerifyLogin("admin", "Admin").Ok);
        Assert.False(g.CheckAdminPassword("wrong1"));
        // Each refusal is matched by a fragment of its message, so rewording a message in the
        // service breaks these asserts.
        Assert.Contains("at least 6", Site.Refusal(() => g.ChangeOwnPassword("admin", "admin", "abc")));
        Assert.Contains("not correct", Site.Refusal(() => g.ChangeOwnPassword("admin", "wrong1", "kitchen7")));

        g.Execute("INSERT INTO tblUserLogin (UserAutoID, UserName, UserType, Active) VALUES (?, ?, 'Cashier', 1)", 5, "meena");
        g.Execute("INSERT INTO tblUserLogin (UserAutoID, UserName, UserType, Active) VALUES (?, ?, 'Cashier', 1)", 6, "ravi");
        Assert.Contains("Sign in again", Site.Refusal(() => g.SetUserPassword(5, "counter1")));
        var admin = host.Local(g.VerifyLogin("admin", "admin").SessionToken);
        admin.SetUserPassword(5, "counter1");
        var cashier = host.Local(g.VerifyLogin("meena", "counter1").SessionToken);
        Assert.Contains("Only the administrator", Site.Refusal(() => cashier.SetUserPassword(6, "counter2")));
        Assert.Contains("Only the administrator", Site.Refusal(() => cashier.SetUserPin(5, "4821")));
        // A PIN must be 4 to 6 digits, and a letter anywhere in it is refused.
        Assert.Contains("4 to 6 digits", Site.Refusal(() => admin.SetUserPin(5, "48a1")));
        admin.SetUserPin(5, "4821");
        // A PIN already held by one user cannot be given to a second user.
        Assert.Contains("Another manager", Site.Refusal(() => admin.SetUserPin(6, "4821")));

        // Five wrong PINs lock every PIN out, the right one too.
        for (var i = 0; i < 5; i++) Assert.Equal("", g.CheckManagerPin("1111"));
        Assert.Contains("Too many wrong PINs", Site.Refusal(() => g.CheckManagerPin("4821")));
    }
}
