/*
 * Registers ClientSettingsCache as one shared instance, so all requests see the same cached
 * settings.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ClientSettings
{
    public class ClientSettingsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ClientSettingsCache>().SingleInstance();
        }
    }
}
