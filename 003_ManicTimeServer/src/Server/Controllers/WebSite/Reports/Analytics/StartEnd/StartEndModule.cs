/*
 * Registers StartEndControllerService with Autofac as a single shared instance.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    builder.RegisterType<StartEndControllerService>().SingleInstance();
  }
}
