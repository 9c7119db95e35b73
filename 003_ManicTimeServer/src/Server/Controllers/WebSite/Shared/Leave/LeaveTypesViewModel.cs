/*
 * Wraps the leave types returned by the shared leave-type list endpoint.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

public record LeaveTypesViewModel(LeaveTypeModel[] Types);
