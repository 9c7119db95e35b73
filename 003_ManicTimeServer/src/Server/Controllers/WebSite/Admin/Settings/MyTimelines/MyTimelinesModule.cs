using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesModule : Module
    {
        /// <summary> Override to add registrations to the container. </summary>
        /// <remarks>
        /// Note that the ContainerBuilder parameter is unique to this module.
        /// </remarks>
        /// <param name="builder">The builder through which components can be
        /// registered.</param>
        protected override void Load(ContainerBuilder builder)
        {
            // One instance is shared within each lifetime scope, and a new scope gets a new
            // instance.
            builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
        }
    }
}
