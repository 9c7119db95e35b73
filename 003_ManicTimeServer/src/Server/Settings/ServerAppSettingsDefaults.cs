/*
 * Fills the server's global settings defaults in three steps: shared defaults first, then a
 * logging JSON block merged in, then a chain of values each set at a dotted key path such as
 * "screenshots.keepDays". The chain returns a new defaults value that replaces the old one. It
 * covers display, email, password policy, permissions, cache ages, request throttling, work time,
 * plugins and client settings.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Server.RequestThrottling;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Json;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Settings
{
	public static class ServerAppSettingsDefaults
	{
		public static void SetServerDefaults(this GlobalAppSettings appSettings)
		{
			// Log level per category name: the one fully named authentication handler gets
			// warning, while the broader "oblatix", "manictime" and "shared" names get
			// information. It is serialized to JSON so that Merge can combine it with the
			// defaults.
			var logLevelSettingJson = (new
			{
				logging = new
				{
					logLevel = new
					{
						categories = new Dictionary<string, string>
						{
							{"oblatix.manictime.server.authentication.oauth.ropcgauthenticationhandler", "warning"},
							{"oblatix", "information"},
							{"manictime", "information"},
							{"shared", "information"}
						}
					}
				}
			}).ToJson();

			// Runs before the chain below, which reads appSettings.Defaults only after this call,
			// so the server values are added on top of whatever this leaves in place.
			appSettings.SetSharedDefaults();

			// Cache maxAge values are stored as whole seconds, so ten minutes gives 600 and one
			// day gives 86400, while minRepublishTime stays a TimeSpan of 12 hours. The decimal
			// separator comes from the current culture when this runs, so it follows the server's
			// locale. Throttling allows 300 open-ended and 600 timed tokens. Timeline changes cost
			// 1 open-ended token, while screenshot uploads and thumbnail calls cost 10 open-ended
			// and 1 timed, and these rules wait up to 1000. A last rule with no filters sets only
			// a 10000 wait. Required presence runs from 09:30 to 15:30, with 8 expected work
			// hours.
			appSettings.Defaults = appSettings.Defaults
				.Merge(logLevelSettingJson)
				.Update("screenshots.multiUser", true)
				.Update("screenshots.keepDays", 3)
				.Update("screenshots.dayCache.maxDays", 100)
				.Update("display.dateFormat", "M/d/yyyy")
				.Update("display.decimalSeparator", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
				.Update("display.language", "en")
				.Update("translations.defaultTranslation", "en")
				.Update("email.authEnabled", false)
				.Update("email.fromDisplayName", "ManicTime")
				.Update("email.smtpProviderId", 0)
				.Update("email.sslEnabled", false)
				.Update("emailReporting.reports", new EmailReport[0])
				.Update("emailReportingState.reports", new EmailReportState[0])
				.Update("general.customCategoriesEnabled", false)
				.Update("general.minRepublishTime", TimeSpan.FromHours(12))
				.Update("passwordPolicy.minCharacterGroups", 2)
				.Update("passwordPolicy.minLength", 8)
				.Update("permissions.defaultServerRoleId", ServerRole.RegularUser.ServerRoleId)
				.Update("tagCombinations.tagCombinationListCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))
				.Update("tagCombinations.tagCombinationListUserCache.maxAge", Convert.ToInt32(TimeSpan.FromDays(1).TotalSeconds))
				.Update("tagging.approvedTagsContainerCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))
				.Update("tagging.approvedTagsCache.maxAge", Convert.ToInt32(TimeSpan.FromMinutes(10).TotalSeconds))
				.Update("web.throttling",
					new Throttling(
						enabled: true,
						openEndedTokensLimit: 300,
						timedTokensLimit: 600,
						rules: new[]
						{
							new ThrottlingRule(
								enabled: true,
								new []
								{
									new ThrottlingRuleFilter(httpRequestType: null, httpMethod: "POST", path: "/api/timelines/*/changes"),
									new ThrottlingRuleFilter(httpRequestType: null, httpMethod: "POST", path: "/api/timelines/*/activityUpdates")
								},
								openEndedTokensPerRequest: 1,
								timedTokensPerRequest: null,
								processableQueueSize: null,
								maximumWaitTime: 1000),
							new ThrottlingRule(
								enabled: true,
								new []
								{
									new ThrottlingRuleFilter(httpRequestType: null, httpMethod: "POST", path: "/api/screenshots/*"),
									new ThrottlingRuleFilter(httpRequestType: null, httpMethod: "PUT", path: "/api/screenshots/*/generateThumbnails")
								},
								openEndedTokensPerRequest: 10,
								timedTokensPerRequest: 1,
								processableQueueSize: null,
								maximumWaitTime: 1000),
							new ThrottlingRule(
								enabled: true,
								new []
								{
									new ThrottlingRuleFilter(httpRequestType: null, httpMethod: "GET", path: "/ui-api/analytics/timelines/generateThumbnail")
								},
								openEndedTokensPerRequest: 10,
								timedTokensPerRequest: 1,
								processableQueueSize: null,
								maximumWaitTime: 1000),
							new ThrottlingRule(
								enabled: true,
								null,
								openEndedTokensPerRequest: null,
								timedTokensPerRequest: null,
								processableQueueSize: null,
								maximumWaitTime: 10000)
						},
						enableGlobalOutputCaching: null))
				.Update("workTime.activeTime", new ServerActiveTimeSettings())
				.Update("workTime.custom", new List<CustomWorkTimeSettings>())
				.Update("workTime.expectedWorkHours", new ExpectedWorkHoursSettings { Enabled = true, Hours = 8 })
				.Update("workTime.requiredPresence", new RequiredPresenceSettings{Enabled = true, StartTimeOfDay = new TimeSpan(09, 30, 00), EndTimeOfDay = new TimeSpan(15, 30, 00)})
				.Update("plugins.cacheEnabled", false)
				.Update("clientSettings", new ClientSettings.ClientSettings(null, false,
						JsonConvert.SerializeObject(ClientSettings.Dto.ClientSettingsDto.CreateDefaultGlobal(), JsonSettings.Default),
						new[]
						{
							new ClientSettings.ClientSettingsProfile("everyone", null, null, JsonConvert.SerializeObject(ClientSettings.Dto.ClientSettingsDto.CreateDefaultEveryone(), JsonSettings.Default), false)
						})
					)
				;
		}
	}
}
