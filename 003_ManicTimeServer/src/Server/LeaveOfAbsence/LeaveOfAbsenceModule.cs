/*
 * Registers the leave-of-absence services with Autofac. The three leave databases are single
 * instances exposed both as themselves and as IDocumentDatabase, so anything resolving every
 * IDocumentDatabase receives them too. Most controller services and the notification sender get
 * one instance per lifetime scope. The notification factory lives for the whole container.
 */
using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.ManicTime.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveOfAbsenceModule : Module
{
	protected override void Load(
		ContainerBuilder builder)
	{
		builder.RegisterType<LeaveDatabase>()
			.AsSelf()
			.As<IDocumentDatabase>()
			.SingleInstance();

		builder.RegisterType<LeaveService>()
			.InstancePerLifetimeScope();

		builder.RegisterType<LeaveTypeDatabase>()
			.AsSelf()
			.As<IDocumentDatabase>()
			.SingleInstance();

		builder.RegisterType<LeaveControllerService>()
			.InstancePerLifetimeScope();
		builder.RegisterType<LeaveRequestsControllerService>()
			.InstancePerLifetimeScope();

		builder.RegisterType<LeaveNotificationFactory>()
			.SingleInstance();
		builder.RegisterType<LeaveNotificationSender>()
			.InstancePerLifetimeScope();

		builder.RegisterType<AnnualLeaveDatabase>()
			.AsSelf()
			.As<IDocumentDatabase>()
			.SingleInstance();

		builder.RegisterType<LeaveTypeControllerService>()
			.InstancePerLifetimeScope();

		// Unlike the other controller services, this one is a single instance, so its dependencies
		// are resolved once from the root scope.
		builder.RegisterType<AnnualLeaveControllerService>()
			.SingleInstance();
	}
}
