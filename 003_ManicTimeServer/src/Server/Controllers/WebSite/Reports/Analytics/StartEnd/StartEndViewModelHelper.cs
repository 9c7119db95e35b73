/*
 * Counts the days whose average active start or end time falls outside a required presence window,
 * with both window bounds given in seconds.
 */
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd
{
    public static class StartEndViewModelHelper
    {
        /// <summary>
        /// Only an average end strictly before the bound counts as leaving early, so ending exactly
        /// at the bound is not counted.
        /// </summary>
        public static int GetTotalEarlyLeave(IEnumerable<GetActiveTimeDay> activeDays, int requiredPresenceTo) =>
            activeDays.Count(a => a.ActiveAverageEndTime.TotalSeconds < requiredPresenceTo);

        /// <summary>
        /// Only a start strictly after the bound counts as late; with a bound of 32400, a start at
        /// 32401 seconds counts but one at 32400 does not.
        /// </summary>
        public static int GetTotalLateForWork(IEnumerable<GetActiveTimeDay> activeDays, int requiredPresenceFrom) =>
            activeDays.Count(a => a.ActiveAverageStartTime.TotalSeconds > requiredPresenceFrom);
    }
}
