/*
 * Reads the health endpoint's JSON before and after a backup and an open connection on a new
 * database. It also reads it once for a service started in an empty folder with no database.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Restaurant.Service.Tests;

public class HealthTests : ServiceJobTests
{
    [Fact]
    public void Health_reports_licence_backup_database_migration_update_and_connections()
    {
        using var host = Start();
        var g = host.Local();
        var before = JsonNode.Parse(host.Health())!;
        // lastBackup stays null until the first backup. After one backup and one OpenConnection,
        // openConnections reads 1.
        Assert.Null((DateTime?)before["lastBackup"]);
        g.RunBackup("admin");
        g.OpenConnection();

        var health = JsonNode.Parse(host.Health())!;
        // A new install reports a 15-day trial and no existing customer.
        Assert.Equal(("Trial", 15, false), ((string?)health["licence"], (int)health["licenceDays"]!, (bool)health["existingCustomer"]!));
        Assert.NotNull((DateTime?)health["lastBackup"]);
        Assert.Equal(("Ok", true, "Idle"), ((string?)health["databaseCheck"], (bool)health["migration"]!, (string?)health["update"]));
        Assert.Equal((host.DatabasePath, 1, false), ((string?)health["database"], (int)health["openConnections"]!, (bool)health["lanAccess"]!));
        Assert.Equal("ok", (string?)health["program"]);
    }

    [Fact]
    public void Without_its_database_the_service_runs_and_health_says_so()
    {
        using var host = new ServiceHost(NewFolder());
        var health = JsonNode.Parse(host.Health())!;
        Assert.Equal(("Missing", 0), ((string?)health["databaseCheck"], (int)health["openConnections"]!));
    }
}
