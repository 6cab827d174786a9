/*
 * Checks the gateway's answers and faults against one shared service with no database. Its
 * access.json sets the mode to Required, so calls without this PC's key are refused before the
 * database is reached. The fixture reads local.key only after the service has started, and builds
 * the terminal header value from it.
 */
using System.ServiceModel;
using Restaurant.Contracts;
using Xunit;

namespace Restaurant.Service.Tests;

/// <summary>One service without a database, its terminal access set to paired PCs only.</summary>
public sealed class GatewayFixture : IDisposable
{
    public GatewayFixture()
    {
        var folder = Directory.CreateTempSubdirectory("restaurant-test-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Keys"));
        File.WriteAllText(Path.Combine(folder, "Keys", "access.json"), "{\"Mode\":\"Required\"}");
        Host = new ServiceHost(folder);
        LocalKey = "local:" + File.ReadAllText(Path.Combine(folder, "Keys", "local.key")).Trim();
    }

    public ServiceHost Host { get; }

    /// <summary>The terminal header of this PC.</summary>
    public string LocalKey { get; }

    public void Dispose()
    {
        Host.Dispose();
        // An IOException on delete is ignored, and the temporary folder stays behind.
        try { Directory.Delete(Host.Folder, true); } catch (IOException) { }
    }
}

public sealed class GatewayTests(GatewayFixture fixture) : IClassFixture<GatewayFixture>
{
    [Fact]
    public void GetServerInfo_answers_with_the_services_version()
    {
        var info = fixture.Host.Channel().GetServerInfo();

        // The tests are built with the same Directory.Build.props version as the service.
        Assert.Equal(typeof(GatewayTests).Assembly.GetName().Version!.ToString(), info.Version);
    }

    [Fact]
    public void OpenConnection_without_a_database_reaches_the_caller_as_a_GatewayFault()
    {
        // Without a database the call fails with a typed fault, and the detail message is also the
        // fault's own message.
        var fault = Assert.Throws<FaultException<GatewayFault>>(() => fixture.Host.Channel(fixture.LocalKey).OpenConnection());

        Assert.StartsWith("The restaurant database was not found at " + fixture.Host.DatabasePath, fault.Detail.Message);
        Assert.Equal(fault.Detail.Message, fault.Message);
    }

    [Fact]
    public async Task Concurrent_calls_are_each_checked_with_their_own_headers()
    {
        var local = fixture.Host.Channel(fixture.LocalKey);
        var unpaired = fixture.Host.Channel();
        // The WCF client's calls block their thread: each one gets its own.
        var calls = Enumerable.Range(0, 24).Select(i => Task.Factory.StartNew(() =>
        {
            // Even-numbered calls carry the key and odd-numbered ones do not. Each channel is
            // shared by 24 threads at once. Keyed calls must get the missing-database fault and
            // unkeyed calls the pairing refusal, which shows that one call's headers never reach
            // another.
            var fault = Assert.Throws<FaultException<GatewayFault>>(() => (i % 2 == 0 ? local : unpaired).OpenConnection());
            return (Keyed: i % 2 == 0, fault.Detail.Message);
        }, TaskCreationOptions.LongRunning));

        foreach (var (keyed, message) in await Task.WhenAll(calls))
            Assert.StartsWith(keyed ? "The restaurant database was not found" : "This PC is not paired", message);
    }
}
