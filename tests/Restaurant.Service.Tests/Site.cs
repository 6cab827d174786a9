using System.Data;
using System.ServiceModel;
using Restaurant.Contracts;
using Xunit;

namespace Restaurant.Service.Tests;

/// <summary>A service over a new database, and what the tests of its jobs share.</summary>
static class Site
{
    /// <summary>Starts the service on a new database.</summary>
    public static ServiceHost Start(params string[] extra) => new(NewDatabase(), extra);

    /// <summary>A temporary folder with a database made by --create-db in Data.</summary>
    public static string NewDatabase()
    {
        var folder = Directory.CreateTempSubdirectory("restaurant-test-").FullName;
        var (exit, output) = ServiceHost.Run("--create-db", Path.Combine(folder, "Data", "Restaurant.mdb"));
        Assert.True(exit == 0, output);
        return folder;
    }

    /// <summary>A channel with this PC's key (local.key), as the program on the main PC sends it.</summary>
    public static IDataGateway Local(this ServiceHost host, string? session = null) =>
        host.Channel("local:" + File.ReadAllText(Path.Combine(host.Folder, "Keys", "local.key")).Trim(), session);

    public static GatewayParameter[] Args(params object[] values) =>
        values.Select(v => new GatewayParameter { Value = GatewayValueConverter.From(v) }).ToArray();

    public static object? Scalar(this IDataGateway g, string sql, params object[] values) =>
        GatewayValueConverter.To(g.ExecuteScalar(Guid.Empty, sql, Args(values)));

    public static int Execute(this IDataGateway g, string sql, params object[] values) =>
        g.ExecuteNonQuery(Guid.Empty, sql, Args(values));

    public static DataTable Table(string xml)
    {
        var set = new DataSet();
        set.ReadXml(new StringReader(xml));
        return set.Tables[0];
    }

    /// <summary>The fault a refused call comes back with.</summary>
    public static string Refusal(Action call) => Assert.Throws<FaultException<GatewayFault>>(call).Detail.Message;
}
