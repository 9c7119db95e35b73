/*
 * Holds one calendar day with its optional work-free entry and weekend flag.
 */
using Oblatix.ManicTime.Server.WorkFreeDays;

#nullable enable
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models
{
  public record CalendarDateInfo(DateTime Date, WorkFreeDay? WorkFreeDay, bool IsWeekend);
}
