using System.Collections.Concurrent;
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

/// <summary>
/// The plug-ins: each CyveTor.Server.Plugins.*.dll beside the program, and in it each class implementing
/// <see cref="IServerPlugin"/>. Their assemblies serve controllers. At start each plug-in gets services of its own over the
/// web host's: its registrations, those the server adds on <see cref="PluginServicesRegistering"/>, and its
/// <see cref="PluginContext"/>; then it registers its parts.
/// </summary>
public class PluginManager : IStartupService
{
    public const string AssemblyPattern = "CyveTor.Server.Plugins.*.dll";

    private readonly IWebHost _webHost;
    private readonly IObserver<PluginServicesRegistering> _servicesRegistering;
    private readonly ILogger<PluginManager> _logger;
    private readonly IServerPlugin[] _plugins;
    private readonly ConcurrentDictionary<Assembly, ILifetimeScope> _services = new();

    public PluginManager(IWebHost webHost, IObserver<PluginServicesRegistering> servicesRegistering, ILogger<PluginManager> logger)
    {
        _webHost = webHost;
        _servicesRegistering = servicesRegistering;
        _logger = logger;
        _plugins = Directory.GetFiles(Paths.ApplicationDir, AssemblyPattern)
            .Select(Assembly.LoadFrom)
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => typeof(IServerPlugin).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => (IServerPlugin)Activator.CreateInstance(type))
            .ToArray();
    }

    public Assembly[] Assemblies => _plugins.Select(plugin => plugin.GetType().Assembly).Distinct().ToArray();

    /// <summary>The services of the plug-in of an assembly, once started; null for other assemblies.</summary>
    public IServiceProvider GetServiceProvider(Assembly assembly) =>
        _services.TryGetValue(assembly, out var scope) ? new AutofacServiceProvider(scope) : null;

    /// <summary>The services of a type that the started plug-ins registered.</summary>
    public IEnumerable<T> GetServices<T>() => _services.Values.SelectMany(scope => scope.Resolve<IEnumerable<T>>());

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var webServices = _webHost.Services.GetRequiredService<ILifetimeScope>();
        foreach (var plugin in _plugins)
        {
            try
            {
                var services = new ServiceCollection();
                services.AddSingleton(new PluginContext(plugin.Spec));
                plugin.RegisterServices(services);
                _servicesRegistering.OnNext(new PluginServicesRegistering(services));
                var scope = webServices.BeginLifetimeScope(builder => builder.Populate(services));
                _services[plugin.GetType().Assembly] = scope;
                plugin.Start(new AutofacServiceProvider(scope));
                _logger.LogInformation("Plugin {PluginId} started", plugin.Spec.Id);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Could not start plugin {plugin.Spec.Id}");
            }
        }

        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var assembly in _services.Keys)
        {
            if (_services.TryRemove(assembly, out var scope))
                scope.Dispose();
        }

        return Task.CompletedTask;
    }
}
