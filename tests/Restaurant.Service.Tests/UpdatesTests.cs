/*
 * Exercises the host's update handling: checking a release feed, planning an install, saving
 * update settings, serving the update package, and recovering from an install left unfinished. The
 * hosts get the feed address and tick interval as command-line style arguments. The
 * unfinished-install cases are set up by writing files into the folder's Updates directory before
 * the host starts. A local HTTP listener serves the feed and counts the requests it receives.
 */
using System.Net;
using System.Text;
using Restaurant.Contracts;
using Xunit;

namespace Restaurant.Service.Tests;

public class UpdatesTests : ServiceJobTests
{
    [Fact]
    public void The_administrator_checks_a_feed_plans_updates_and_sets_the_update_settings()
    {
        using var feed = new Feed();
        using var host = Start("--Updates:FeedUrl=" + feed.Url);
        var g = host.Local();
        // Reading the status with false does not contact the feed: after the check below, the feed
        // has been asked only once.
        var status = g.GetUpdateStatus(false);
        Assert.True(status.FeedConfigured);
        Assert.Equal("Idle", status.Phase);

        // The feed is not signed with the key built into the program: it is refused.
        status = g.CheckForUpdates("admin");
        // One request means the check fetched the feed once and did not retry after refusing it.
        Assert.Equal(1, feed.Requests);
        Assert.False(status.LastCheckOk);
        Assert.Contains("not signed", status.LastCheckMessage);
        // A refused feed leaves no available version, so scheduling finds no downloaded update and
        // no package can be served.
        Assert.Equal("", status.AvailableVersion);
        Assert.Contains("No downloaded update", g.ScheduleUpdate("now", "admin", "admin").Message);
        // Even for the installed version, the package call is refused because nothing has been
        // downloaded to the server.
        Assert.Contains("not on the server PC yet", Site.Refusal(() => g.GetUpdatePackage(status.InstalledVersion, 0, 1024)));

        // Valid settings, given with the admin name and password, are saved exactly as sent.
        var settings = g.SaveUpdateSettings(new UpdateSettings { AutoCheck = false, Channel = "beta", InstallTime = "02:30" }, "admin", "admin").Settings;
        Assert.Equal((false, "beta", "02:30"), (settings.AutoCheck, settings.Channel, settings.InstallTime));
    }

    [Fact]
    public void Update_calls_are_refused_or_normalised_where_the_rules_say()
    {
        // An installation cut off (no result, no updater running) is reported and billing goes on.
        var folder = NewDatabase();
        // A state file that says Installing, with no result file beside it, is the cut-off
        // installation that the host must notice when it starts.
        Directory.CreateDirectory(Path.Combine(folder, "Updates"));
        File.WriteAllText(Path.Combine(folder, "Updates", "update-state.json"), "{\"Phase\":\"Installing\"}");
        using var host = new ServiceHost(folder);
        var g = host.Local();
        var status = g.GetUpdateStatus(true);
        // The host reports Idle with an explanation, rather than staying in Installing.
        Assert.Equal(("Idle", "The last installation did not finish; nothing is planned now."), (status.Phase, status.Message));
        // Beginning a transaction shows that the database is still usable for billing.
        g.BeginTransaction(g.OpenConnection());

        // cashier is refused: checking for updates needs the administrator.
        Assert.Contains("Only the administrator", Site.Refusal(() => g.CheckForUpdates("cashier")));
        Assert.Contains("admin password is not correct", Site.Refusal(() => g.SaveUpdateSettings(new UpdateSettings(), "admin", "wrong1")));
        // An unknown channel and a time that does not parse are not refused. They are replaced by
        // stable and 01:00.
        var settings = g.SaveUpdateSettings(new UpdateSettings { Channel = "nightly", InstallTime = "9 pm" }, "admin", "admin").Settings;
        Assert.Equal(("stable", "01:00"), (settings.Channel, settings.InstallTime));
        // An unknown action comes back as a message in the result, not as an exception.
        Assert.Equal("Unknown action.", g.ScheduleUpdate("soon", "admin", "admin").Message);
        // A package for a version other than the installed one is refused.
        Assert.Contains("This server has version", Site.Refusal(() => g.GetUpdatePackage("0.0.1", 0, 1024)));
    }

    [Fact]
    public void An_updater_result_that_does_not_read_is_dropped_and_billing_goes_on()
    {
        var folder = NewDatabase();
        var updates = Path.Combine(folder, "Updates");
        Directory.CreateDirectory(updates);
        File.WriteAllText(Path.Combine(updates, "update-state.json"), "{\"Phase\":\"Installing\"}");
        // A result file that is not valid JSON lies beside the Installing state.
        File.WriteAllText(Path.Combine(updates, "update-result.json"), "{ cut off");
        // A one-second tick lets the host act on these files well within the polling window below.
        using var host = new ServiceHost(folder, "--Updates:TickSeconds=1");
        var g = host.Local();
        // Polls up to 100 times at 200 ms, about twenty seconds, stopping as soon as the phase
        // leaves Installing.
        for (int i = 0; i < 100 && g.GetUpdateStatus(false).Phase == "Installing"; i++) Thread.Sleep(200);
        Assert.Equal("Idle", g.GetUpdateStatus(false).Phase);
        // The unreadable result file is deleted, not kept for another attempt.
        Assert.False(File.Exists(Path.Combine(updates, "update-result.json")));
        g.BeginTransaction(g.OpenConnection());
    }

    /// <summary>A release feed served on 127.0.0.1, signed with no key the program knows.</summary>
    sealed class Feed : IDisposable
    {
        readonly HttpListener _listener = new();
        public string Url { get; }
        /// <summary>
        /// Incremented with Interlocked on the listener task and read by the test thread.
        /// </summary>
        public int Requests;

        public Feed()
        {
            // The payload lists one published release, 99.0.0. The body wraps it in Base64 beside
            // a signature field.
            var payload = Encoding.UTF8.GetBytes("{\"product\":\"TORRAVIO-RESTAURANT-POS\",\"releases\":[{\"version\":\"99.0.0\",\"status\":\"published\"}]}");
            var body = Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // that HttpListener can take the same port.
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = $"http://127.0.0.1:{port}/releases.json";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Answers every request with the same body. When Dispose closes the listener, the
            // pending GetContextAsync fails and the loop stops.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    Interlocked.Increment(ref Requests);
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
