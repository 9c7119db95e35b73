/*
 * Registers ClientStateContainer as one shared instance, so reported states persist across
 * requests.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ClientStates
{
    public class ClientStatesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ClientStateContainer>().SingleInstance();
        }
    }
}
