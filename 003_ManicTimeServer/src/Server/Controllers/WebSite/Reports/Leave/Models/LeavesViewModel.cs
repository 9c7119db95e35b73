/*
 * Wraps an array of leave models under the name ApprovalLeaves.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeavesViewModel(LeaveModel[] ApprovalLeaves);
