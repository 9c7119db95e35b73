/*
 * Display data for one timeline in the settings lists: owner, key, schema, device and version
 * details, plus CanDelete and CanMerge flags for the delete and merge actions.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class TimelineViewModel
    {
        public string Username { get; set; }
        public string TimelineKey { get; set; }
        public string SchemaName { get; set; }
        public string DisplayName { get; set;  }
        public DateTime UpdatedUtcTime { get; set; }
        public int CurrentChangeId { get; set; }
        public string Version { get; set; }
        public string DeviceDisplayName { get; set; }
        public bool CanDelete { get;  set; }
        public bool CanMerge { get;  set; }
    }
}
