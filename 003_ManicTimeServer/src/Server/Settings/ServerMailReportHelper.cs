/*
 * Converts between the editable ServerMailReportSettings and two stored parts that share one Id:
 * EmailReport, which holds the schedule and recipients, and EmailReportState, which holds the last
 * send times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings
{
	public  static class MailReportSettingsHelper
	{
		public static ServerMailReportSettings ToServerMailReportSettings(EmailReport report, EmailReportState reportState)
		{
			// Both parts are needed to build the combined form, so if either is missing the caller
			// gets null.
			if (report == null || reportState == null)
			{
				return null;
			}
			
			// Recipients become one newline-separated string, so ["r1", "r2"] turns into "r1\nr2",
			// and a null team id becomes 0.
			return new ServerMailReportSettings
			{
				WeeklyLastSend = reportState.WeeklyLastSent,
				MonthlyLastSend = reportState.MonthlyLastSent,
				AnnualLastSend = reportState.YearlyLastSent,
				IsWeeklySelected = report.IsWeeklySelected,
				IsMonthlySelected = report.IsMonthlySelected,
				IsAnnualSelected = report.IsYearlySelected,
				Recipients = String.Join("\n", report.Recipients),
				TeamId = report.TeamId.GetValueOrDefault(),
				Id = report.Id,
				SubjectTemplate = report.Subject,
				StartTime = report.TimeOfDay
			};
		}
		
		/// <summary>
		/// Reverses the mapping above: Recipients is split back on newlines, the Annual fields map
		/// to Yearly, and a missing StartTime becomes the default time of day.
		/// </summary>
		public static (EmailReport report, EmailReportState reportState) ToSaveFormat(ServerMailReportSettings reportSettings)
		{
			var emailReportToSave = new EmailReport
			{
				IsWeeklySelected = reportSettings.IsWeeklySelected,
				IsMonthlySelected = reportSettings.IsMonthlySelected,
				IsYearlySelected = reportSettings.IsAnnualSelected,
				Recipients = reportSettings.Recipients.Split("\n"),
				TeamId = reportSettings.TeamId,
				Id = reportSettings.Id,
				Subject = reportSettings.SubjectTemplate,
				TimeOfDay = reportSettings.StartTime.GetValueOrDefault()
			};
			var emailReportStateToSave = new EmailReportState
			{
				Id = reportSettings.Id,
				MonthlyLastSent = reportSettings.MonthlyLastSend,
				WeeklyLastSent = reportSettings.WeeklyLastSend,
				YearlyLastSent = reportSettings.AnnualLastSend
			};

			return (emailReportToSave, emailReportStateToSave);
		}
		
	}
	
}
