// Stands in for CoreWCF (not served by NuGet): hosting in ASP.NET Core. UseNetTcp adds the net.tcp
// listener, UseServiceModel adds the services and their endpoints.
using System.Net;
using System.Reflection;
using CoreWCF.Dispatcher;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace CoreWCF.Configuration;

public static class ServiceModelExtensions
{
    public static IServiceCollection AddServiceModelServices(this IServiceCollection services)
    {
        services.TryAddSingleton(sp => new ServiceBuilder(sp));
        return services;
    }

    /// <summary>Listens for net.tcp on the address and port while the host runs.</summary>
    public static IWebHostBuilder UseNetTcp(this IWebHostBuilder builder, IPAddress address, int port) =>
        builder.ConfigureServices(services => services.AddServiceModelServices().AddHostedService(sp =>
            new NetTcpListener(new IPEndPoint(address, port), sp.GetRequiredService<ServiceBuilder>(),
                               sp.GetRequiredService<ILogger<NetTcpListener>>())));

    public static IApplicationBuilder UseServiceModel(this IApplicationBuilder app, Action<ServiceBuilder> configure)
    {
        configure(app.ApplicationServices.GetRequiredService<ServiceBuilder>());
        return app;
    }
}

/// <summary>The services and their endpoints, by path.</summary>
public sealed class ServiceBuilder
{
    private readonly IServiceProvider _services;
    private readonly Dictionary<Type, object> _instances = new();
    private readonly List<ServiceEndpoint> _endpoints = new();

    internal ServiceBuilder(IServiceProvider services) => _services = services;

    /// <summary>The one instance of the service: the one registered in DI, else a new one.</summary>
    public ServiceBuilder AddService<TService>() where TService : class
    {
        _instances[typeof(TService)] = _services.GetService<TService>() ?? ActivatorUtilities.CreateInstance<TService>(_services);
        return this;
    }

    /// <summary>Serves the contract of an added service at the path. The invokers built into the
    /// service's assembly are registered first.</summary>
    public ServiceBuilder AddServiceEndpoint<TService, TContract>(NetTcpBinding binding, string address)
    {
        foreach (var type in typeof(TService).Assembly.GetTypes().Where(typeof(IOperationInvoker).IsAssignableFrom))
            type.GetMethod("RegisterOperationInvoker", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(null, null);
        var endpoint = new ServiceEndpoint(_instances[typeof(TService)], typeof(TContract), binding, address,
                                           _services.GetRequiredService<ILoggerFactory>().CreateLogger("CoreWCF.Dispatcher"));
        lock (_endpoints) _endpoints.Add(endpoint);
        return this;
    }

    internal ServiceEndpoint? Find(string path)
    {
        lock (_endpoints)
            return _endpoints.FirstOrDefault(e => string.Equals(e.Address.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
    }
}
