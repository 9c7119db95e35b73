/*
 * Registers the default license getter and the license activator with Autofac as single instances,
 * so every resolution within a container shares one object.
 */
using Autofac;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Licensing;

public class ClientSettingsLicenseActivatorModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        #region Singletone

        builder.RegisterType<DefaultClientSettingsLicenseGetter>().SingleInstance();
        builder.RegisterType<ClientSettingsLicenseActivator>().SingleInstance();

        #endregion
    }
}
