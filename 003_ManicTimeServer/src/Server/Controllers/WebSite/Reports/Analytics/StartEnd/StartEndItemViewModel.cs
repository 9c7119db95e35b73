/*
 * Carries one group's row of the start/end report: averaged start, end, active, away and duration
 * values, expected targets, late and early-leave day counts, and whether any qualifying day
 * existed.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndItemViewModel
{
  public string GroupId { get; set; }
  public string GroupName { get; set; }
    
  public int? AverageStartTime { get; set; }
  public int? AverageEndTime { get; set; }
  public int? AverageActiveTime { get; set; }
  public int? AverageAwayTime { get; set; }
  public int? Duration { get; set; }
  public int? ExpectedDuration { get; set; }
    
  public int? DaysEarlyLeave { get; set; }
  public int? DaysLateForWork { get; set; }
  public int? ExpectedStartTime { get; set; }
  public int? ExpectedEndTime { get; set; }
    
  public bool DataExists { get; set; }
}
