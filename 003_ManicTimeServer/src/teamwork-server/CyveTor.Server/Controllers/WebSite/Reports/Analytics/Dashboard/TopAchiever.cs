/*
 * Plain data shapes for dashboard output: one pairs a name with a count of days, and the other
 * pairs a name with an optional 64-bit value.
 */
using System;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.CustomProperty;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Timelines;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Team;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard
{
    public class UserNoOfDays
    {
        public string Name { get; set; }
        public int NoOfDays { get; set; }
    }
    
    public class TopAchiever
    {
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so an entry can carry a name with no value.
        /// </summary>
        public Int64? Value { get; set; }
    }
    
}
