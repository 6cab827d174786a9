/*
 * Starts a service, points the client at it, and checks that a wrong password is refused while the
 * right one signs in admin and leaves a session token.
 */
using Restaurant.Service.Tests;
using TORRAVIO.Data;
using Xunit;

namespace TORRAVIO.Tests;

public class SignInTests : ServiceJobTests
{
    [Fact]
    public void Verifyuser_signs_in_through_the_gateway_and_refuses_a_wrong_password()
    {
        using var host = Start();
        // The client on the service's own PC signs its calls with the service's local key.
        Environment.SetEnvironmentVariable("Gateway__KeyFolder", Path.Combine(host.Folder, "Keys"));
        GatewayClient.Reconfigure(new ClientSettings { Server = "127.0.0.1", Port = host.Port });
        var util = new ClsUtility();

        Assert.False(util.Verifyuser("admin", "wrong"));
        Assert.True(util.Verifyuser("admin", "admin"));
        Assert.Equal(4, ClsUtility.LoginAutoID);
        Assert.Equal("admin", ClsUtility.UserName, ignoreCase: true);
        // A session token is present after the successful sign-in.
        Assert.False(string.IsNullOrEmpty(GatewayClient.SessionToken));
    }
}
