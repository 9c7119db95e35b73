/*
 * Serves the authorized ui-api/leaveType endpoints for reading, creating, updating and deleting
 * leave types and for the leave approval-required setting, handing most of the storage work to
 * LeaveTypeControllerService. Each write endpoint first checks the caller's token and quietly
 * returns when it holds ModifyNotAllowed. ConfirmDelete reads all leaves through LeaveService to
 * count those that use a type. The admin listing combines the ordered types, the global approval
 * setting and a check of which users may edit leave.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.LeaveModels;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave;
[Route("ui-api/leaveType"), Authorize]
public class LeaveTypeController : Controller
{
    private readonly LeaveService _leaveService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly AuthorizationReader _authorizationReader;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly LeaveTypeControllerService _leaveTypeControllerService;

    public LeaveTypeController(
        LeaveService leaveService, 
        IAuthorizationTokenAccessor authorizationTokenAccessor, 
        AuthorizationReader authorizationReader,
        GlobalAppSettings globalAppSettings, 
        IUserDatabase userDatabase,
        LeaveTypeControllerService leaveTypeControllerService)
    {
        _leaveService = leaveService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _authorizationReader = authorizationReader;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _leaveTypeControllerService = leaveTypeControllerService;
    }

    [HttpGet]
    public async Task<LeaveTypeModel> Get(int id, CancellationToken cancellationToken)
    {
        var value = await _leaveTypeControllerService.GetLeaveTypeAsync(id, cancellationToken);
        return value;
    }

    [HttpPost, Route("edit")]
    public async Task Edit(int? id, string name, string color)
    {
        // A token carrying ModifyNotAllowed ends the request here with no change and no error, so
        // the caller gets the same empty success as a real save.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;

        // A missing id means a new leave type; any supplied id, including zero, is sent to update.
        if (id is null)
        {
            await _leaveTypeControllerService.CreateLeaveTypeAsync(name, color);
        }
        else
        {
            await _leaveTypeControllerService.UpdateLeaveTypeAsync(id.Value, name, color);
        }
    }

    [HttpPost, Route("delete")]
    public async Task Delete(int id)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;
    
        // Uses CancellationToken.None, so an aborted request does not cancel the delete once it
        // has started.
        await _leaveTypeControllerService.DeleteLeaveTypeAsync(id, CancellationToken.None);
    }

    [HttpPost, Route("confirmDelete")]
    public async Task<int> ConfirmDelete(int id)
    {
        // Loads every leave and counts in memory those whose LeaveTypeId matches; for id 3 with
        // leaves of types 3, 1 and 3, the result is 2. This changes nothing and has no
        // ModifyNotAllowed check.
        var leaves = await _leaveService.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
        return leaves.Count(a => a.LeaveTypeId == id);
    }

    [HttpPost, Route("saveApprovalRequired")]
    public async Task SaveApprovalRequired(bool approvalRequired)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;

        await _leaveTypeControllerService.SetLeaveApprovalRequiredAsync(approvalRequired);
    }

    [HttpGet, Route("allAdmin")]
    public async Task<LeaveViewModelAdmin> GetLeaveTypes(CancellationToken cancellationToken)
    {
        var approvalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();
        var orderedLeaveTypes = await _leaveTypeControllerService.GetOrderedLeaveTypesAsync(cancellationToken);

        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken);
        var editContentAllUsers = await _authorizationReader.GetAuthorizedUsersAsync(ResourceKey.Server, Operation.EditLeave, allUsers, cancellationToken);
        // The last argument is true only when the authorization reader returns at least one user
        // allowed EditLeave on the server; a null or empty result both give false.
        return new LeaveViewModelAdmin(orderedLeaveTypes, approvalRequired, editContentAllUsers is { Length: > 0 });
    }
}
