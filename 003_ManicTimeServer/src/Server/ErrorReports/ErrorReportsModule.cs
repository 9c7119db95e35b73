/*
 * Autofac module that registers ErrorReportService as the single shared IErrorReportService for
 * the container.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.ErrorReports;

public class ErrorReportsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ErrorReportService>()
            .As<IErrorReportService>()
            .SingleInstance();
    }
}
