/*
 * Exposes leave types to the web controllers. Reads combine stored leave types with the cached
 * translation to build LeaveTypeModel views. Writes check their input, refuse to change leave
 * types that carry a SpecialType, and save through LeaveTypeDatabase. Deleting a type first
 * deletes every leave that uses it. Delete and the approval-required setting both assert an
 * authorization operation on the current token before doing any work.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

public class LeaveTypeControllerService
{
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly LeaveService _leaveService;
    private readonly TranslationCache _translationCache;
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LeaveTypeControllerService(LeaveTypeDatabase leaveTypeDatabase, LeaveService leaveService, TranslationCache translationCache, GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        this._leaveTypeDatabase = leaveTypeDatabase;
        this._leaveService = leaveService;
        this._translationCache = translationCache;
        this._appSettings = appSettings;
        this._authorizationTokenAccessor = authorizationTokenAccessor;
    }

    public async Task<LeaveTypeModel[]> GetOrderedLeaveTypesAsync(CancellationToken cancellationToken = default)
    {
        // The translation is read from the cache (skipCache false) once per call and shared by
        // every model built from the result.
        var translation = await this._translationCache.GetTranslationAsync(skipCache: false, cancellationToken).ConfigureAwait(false);

        var leaveTypes = await this._leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Sorts by SpecialType descending first, so leave types sharing a SpecialType value sit
        // together; within each group they are sorted alphabetically by Name.
        return leaveTypes.Select(a => LeaveTypeModel.Create(a, translation)).OrderByDescending(a => a.SpecialType).ThenBy(a => a.Name).ToArray();
    }

    public async Task<LeaveTypeModel> GetLeaveTypeAsync(int leaveTypeId, CancellationToken cancellationToken = default)
    {
        // The translation is loaded before the leave type is fetched, so a missing id still costs
        // a cache lookup.
        var translation = await this._translationCache.GetTranslationAsync(skipCache: false, cancellationToken).ConfigureAwait(false);

        var leaveType = await this._leaveTypeDatabase.GetAsync(leaveTypeId, cancellationToken).ConfigureAwait(false);

        return LeaveTypeModel.Create(leaveType, translation);
    }

    public async Task DeleteLeaveTypeAsync(int leaveTypeId, CancellationToken cancellationToken = default)
    {
        // Authorization is checked before the lookup, so an unauthorized caller fails even when
        // the id does not exist.
        this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);

        var leaveType = await this._leaveTypeDatabase.GetAsync(leaveTypeId, cancellationToken).ConfigureAwait(false);

        // Deleting an id that is not found is a silent no-op rather than an error, so repeating a
        // delete succeeds.
        if (leaveType is null)
        {
            return;
        }

        // Leave types with a SpecialType are built-in and can't be deleted; the caller gets an
        // OperationValidationException instead.
        if (leaveType.SpecialType is not null)
        {
            throw new OperationValidationException($"Cannot delete leave type {leaveTypeId}");
        }

        // Loads every leave with CancellationToken.None, so the caller's token does not cancel
        // this read or the deletions that follow.
        var leaves = await this._leaveService.GetAllAsync(CancellationToken.None).ConfigureAwait(false);

        // The ids are copied into an array first, so the loop below does not enumerate the leave
        // list while leaves are being deleted.
        var leaveToDelete = leaves.Where(a => a.LeaveTypeId == leaveTypeId).Select(a => a.Id).ToArray();

        foreach (var leaveId in leaveToDelete)
        {
            await this._leaveService.DeleteAsync(leaveId, true).ConfigureAwait(false);
        }

        // The type itself is removed only after all of its leaves, so no remaining leave refers to
        // a deleted type.
        await this._leaveTypeDatabase.DeleteAsync(leaveTypeId).ConfigureAwait(false);
    }

    public async Task<LeaveType> CreateLeaveTypeAsync(string name, string color, CancellationToken cancellationToken = default)
    {
        // Empty or null name and color are rejected before anything is saved.
        if (string.IsNullOrEmpty(name))
        {
            throw new ValidationException("Name cannot be empty");
        }

        if (string.IsNullOrEmpty(color))
        {
            throw new ValidationException("Color cannot be empty");
        }

        var result = await this._leaveTypeDatabase.SaveAsync(LeaveType.CreateNew(name, color), cancellationToken).ConfigureAwait(false);

        return result;
    }

    public async Task UpdateLeaveTypeAsync(int leaveTypeId, string name, string color, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ValidationException("Name cannot be empty");
        }

        if (string.IsNullOrEmpty(color))
        {
            throw new ValidationException("Color cannot be empty");
        }

        // The input is checked before the lookup, so an empty name fails with a
        // ValidationException even when the id is unknown.
        var leaveType = await this._leaveTypeDatabase.GetAsync(leaveTypeId, cancellationToken).ConfigureAwait(false);

        if (leaveType is null)
        {
            throw new NotFoundException($"Leave type with ID {leaveTypeId} was not found");
        }

        // Same protection as on delete: leave types with a SpecialType keep their name and color.
        if (leaveType.SpecialType is not null)
        {
            throw new OperationValidationException($"Cannot update leave type {leaveTypeId}");
        }

        // The `with` expression copies the record and replaces only Name and Color; every other
        // field keeps its stored value.
        leaveType = leaveType with
        {
            Name = name,
            Color = color
        };

        await this._leaveTypeDatabase.SaveAsync(leaveType, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetLeaveApprovalRequiredAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeaveApprovalSettings);

        // The updater is obtained for the global scope. The using block disposes it even if
        // CommitAsync throws, and the new value is stored only when the commit completes.
        var updater = await this._appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        using (updater)
        {
            updater.SetLeaveApprovalRequired(enabled);
            await updater.CommitAsync();
        }
    }
}
