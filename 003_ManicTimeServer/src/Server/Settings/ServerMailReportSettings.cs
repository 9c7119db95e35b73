/*
 * Describes one scheduled email report: which of the weekly, monthly and annual periods are
 * selected, when each was last sent, its recipients, team, subject templates and an optional start
 * time. The mailing settings hold a list of these, and the mailing settings' copy constructor
 * duplicates each entry through this type's copy constructor.
 */
using System;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings
{
	public class ServerMailReportSettings
	{
		public DateTime? MonthlyLastSend { get; set; }
		public DateTime? WeeklyLastSend { get; set; }
		public DateTime? AnnualLastSend { get; set; }

		public bool IsWeeklySelected { get; set; }
		public bool IsMonthlySelected { get; set; } 
		public bool IsAnnualSelected { get; set; }

		public string Recipients { get; set; }
		public int TeamId { get; set; }
		public string Id { get; set; }
		public string SubjectTemplate { get; set; }
		public string TeamSubjectTemplate { get; set; }
		public string EveryoneSubjectTemplate { get; set; }
		
		public TimeSpan? StartTime { get; set; }

		/// <summary>
		/// A new report starts with all three periods selected, an empty recipient string and no
		/// recorded send dates.
		/// </summary>
		public ServerMailReportSettings()
		{
			Recipients = "";
			IsMonthlySelected = true;
			IsWeeklySelected = true;
			IsAnnualSelected = true;
		}
		/// <summary>
		/// Every copied member is a value, a nullable value or a string, so later edits to the copy
		/// leave the original unchanged.
		/// </summary>
		public ServerMailReportSettings(ServerMailReportSettings origRuleSettings)
		{
			MonthlyLastSend = origRuleSettings.MonthlyLastSend;
			WeeklyLastSend = origRuleSettings.WeeklyLastSend;
			AnnualLastSend = origRuleSettings.AnnualLastSend;
			IsWeeklySelected = origRuleSettings.IsWeeklySelected;
			IsMonthlySelected = origRuleSettings.IsMonthlySelected;
			IsAnnualSelected = origRuleSettings.IsAnnualSelected;
			Recipients = origRuleSettings.Recipients;
			TeamId = origRuleSettings.TeamId;
			Id = origRuleSettings.Id;
			SubjectTemplate = origRuleSettings.SubjectTemplate;
			StartTime = origRuleSettings.StartTime;
		}


	}
}
