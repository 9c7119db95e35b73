/*
 * Holds a deployment file's tracking lists, schedule and nullable flags for off-the-record,
 * private browsing and the away threshold.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile
{
	public class TrackingSettings
	{
		public TrackingListsDto TrackingLists { get; set; }
		public TrackingScheduleDto Schedule { get; set; }

		public bool? AllowOffTheRecord { get; set; }
		public bool? TrackPrivateBrowsing { get; set; }
		public int? AwayWhenInactiveFor { get; set; }
	}
}
