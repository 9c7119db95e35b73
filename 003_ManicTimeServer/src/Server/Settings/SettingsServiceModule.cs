/*
 * Registers the settings services in Autofac as single instances. ServerSettingsService is one
 * shared object behind itself and its three interfaces, and both it and
 * MigrateLegacyUserSettingsDatabase are offered as IDocumentDatabase.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Server.Settings.Migrations;

namespace Oblatix.ManicTime.Server.Settings;

public class SettingsServiceModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ServerSettingsService>()
			.AsSelf()
			.As<IServerSettingsService>()
			.As<ICacheThings>()
			.As<IDocumentDatabase>()
			.SingleInstance();
		builder.RegisterType<MigrateLegacyUserSettingsDatabase>()
			.AsSelf()
			.As<IDocumentDatabase>()
			.SingleInstance();
		builder.RegisterType<PredefinedSmtpProviderDic>().SingleInstance();
		builder.RegisterType<DefaultSettingsMigrationService>().SingleInstance();
	}
}
