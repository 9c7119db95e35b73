using Autofac;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.ResolveAnything;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The application's container: settings, the web host, every Autofac module and every startup service of the
/// program (storage first, then the -initdb check, then the others), and the program's other classes on demand.
/// </summary>
public class AutofacConfigurator
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ServerStartupArguments _startupArguments;

    public AutofacConfigurator(GlobalAppSettings appSettings, ServerStartupArguments startupArguments)
    {
        _appSettings = appSettings;
        _startupArguments = startupArguments;
    }

    public IServiceProvider Configure()
    {
        ApplicationLog.Initialize(_appSettings.GetSnapshot().LogsDir());

        var assembly = typeof(AutofacConfigurator).Assembly;
        var builder = new ContainerBuilder();

        builder.RegisterInstance(_appSettings);
        builder.RegisterInstance(_startupArguments);
        builder.Register(_ => _appSettings.GetSnapshot()).As<IGlobalAppSettingsSnapshot>().InstancePerDependency();
        builder.RegisterType<WebHost>().As<IWebHost>().SingleInstance();
        builder.RegisterType<WebRequest>().As<IWebRequest>().InstancePerLifetimeScope();
        builder.RegisterType<StartupServicesStateAccessor>().SingleInstance();
        builder.RegisterType<StartupServiceController>().SingleInstance();

        builder.RegisterAssemblyModules(assembly);
        SetupDatabaseProviders.Register(builder, _appSettings.GetSnapshot().GetDatabaseProvider());

        var firstStartupServices = new[] { typeof(StorageConfigurationStartupService), typeof(ServerDatabaseInitializationService) };
        foreach (var type in firstStartupServices)
            builder.RegisterType(type).As<IStartupService>().AsSelf().SingleInstance();
        builder.RegisterAssemblyTypes(assembly)
            .Where(t => typeof(IStartupService).IsAssignableFrom(t) && !t.IsAbstract && !firstStartupServices.Contains(t))
            .As<IStartupService>().AsSelf().SingleInstance();

        builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource(t => t.Assembly == assembly));

        var container = builder.Build();
        return new AutofacServiceProvider(container);
    }
}
