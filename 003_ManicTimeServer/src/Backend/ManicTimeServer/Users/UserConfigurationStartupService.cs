using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Ioc.Autofac;
using Oblatix.ManicTime.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public class UserConfigurationStartupService : IStartupService
    {
        readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        readonly IContainer _container;

        public static string? DefaultProviderName { get; set; }

        public UserConfigurationStartupService(IGlobalAppSettingsSnapshot appSettingsSnapshot, IContainer container)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
            _container = container;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<UserService>().As<IUserService>().AsSelf().SingleInstance();

            builder.UpdateContainer(_container);

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }
    }
}
