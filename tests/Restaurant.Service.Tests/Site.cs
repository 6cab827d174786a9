using System.Data;
using System.ServiceModel;
using Restaurant.Contracts;
using Xunit;

namespace Restaurant.Service.Tests;

/// <summary>Tests that start the service over new databases in temporary folders, removed after each test.</summary>
public abstract class ServiceJobTests : IDisposable
{
    readonly List<string> _folders = new();

    /// <summary>Starts the service on a new database.</summary>
    protected ServiceHost Start(params string[] extra) => new(NewDatabase(), extra);

    /// <summary>An empty temporary folder.</summary>
    protected string NewFolder()
    {
        var folder = Directory.CreateTempSubdirectory("restaurant-test-").FullName;
        _folders.Add(folder);
        return folder;
    }

    /// <summary>A temporary folder with a database made by --create-db in Data.</summary>
    protected string NewDatabase()
    {
        var folder = NewFolder();
        var (exit, output) = ServiceHost.Run("--create-db", Path.Combine(folder, "Data", "Restaurant.mdb"));
        Assert.True(exit == 0, output);
        return folder;
    }

    public void Dispose()
    {
        foreach (var folder in _folders) try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}

/// <summary>What the tests of the service's jobs share.</summary>
static class Site
{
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
