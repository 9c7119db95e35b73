/*
 * Exposes one GET endpoint, ui-api/leaveType/all. It returns the leave types in the order
 * LeaveTypeControllerService gives them, wrapped in a LeaveTypesViewModel.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

/// <summary>
/// Authorize on the class covers every action, so the list requires a signed-in user.
/// </summary>
[Route("ui-api/leaveType")]
[Authorize]
public class SharedLeaveTypeController : Controller
{
private readonly LeaveTypeControllerService _leaveTypeControllerService;

public SharedLeaveTypeController(
LeaveTypeControllerService leaveTypeControllerService)
{
_leaveTypeControllerService = leaveTypeControllerService;
}

[HttpGet]
[Route("all")]
public async Task<LeaveTypesViewModel> GetAll(CancellationToken cancellationToken)
{
var types = await _leaveTypeControllerService.GetOrderedLeaveTypesAsync(cancellationToken);

return new LeaveTypesViewModel(types);
}
}
