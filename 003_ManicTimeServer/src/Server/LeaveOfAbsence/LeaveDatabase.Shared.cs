/*
 * Stores leave entries in a cached document database, limits reads to the current tenant's user
 * id, and guards writes with per-id locks and EditLeave authorization. Configure must run first
 * because it builds the document database that every other method uses. Reads pass stored approval
 * statuses through a transformation chosen from the current app settings. After each successful
 * save, the previous and new leave go to the injected observer once the lock has been released.
 */
using System.Data;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveDatabase : IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	private readonly ITenantAccessor _tenantAccessor;
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly GlobalAppSettings _appSettings;
	/// <summary>
	/// Assigned only in Configure and null until then.
	/// </summary>
	private DocumentDatabaseWithCaching< LeaveDocument, int, LeaveDocument > _documentDatabase = null!;
	private readonly IObserver< LeaveSaved > _leaveSavedObserver;

	private Tenant Tenant => _tenantAccessor.Tenant;
	/// <summary>
	/// Keyed by leave id, so saves and deletes of the same id run one at a time while different ids
	/// run in parallel; every new leave from CreateNew shares the key "0".
	/// </summary>
	private readonly AsyncLockWithKey _updateLock = new( usePool: true );

	public LeaveDatabase
	(
		DocumentDatabaseWithCachingFactory documentDatabaseFactory,
		ITenantAccessor tenantAccessor,
		IUserAccessor userAccessor,
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		GlobalAppSettings appSettings,
		IObserver< LeaveSaved > leaveSavedObserver
	)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
		_tenantAccessor = tenantAccessor;
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_appSettings = appSettings;
		_leaveSavedObserver = leaveSavedObserver;
	}

	public async Task< Leave[] > GetAllAsync( CancellationToken cancellationToken )
	{
		using var _ = Profiler.Task( nameof( LeaveDatabase ) + "." + nameof( GetAllAsync ) );
		// A null user id on the tenant means no filtering; otherwise only documents owned by that
		// user id are returned.
		var tenant = Tenant.UserId;

		var documents = await _documentDatabase.GetAllAsync( cancellationToken ).ConfigureAwait( false );
		var approvalStatusTransformation = GetApprovalStatusTransformation();

		return
		(
			from a in documents
			where tenant == null || a.UserId == tenant
			select a.CreateLeave( approvalStatusTransformation )
		).ToArray();
	}

	public async Task< Leave? > GetAsync( int id, CancellationToken cancellationToken )
	{
		using var _ = Profiler.Task( nameof( LeaveDatabase ) + "." + nameof( GetAsync ) );
		var tenant = Tenant.UserId;

		var document = await _documentDatabase.GetSingleAsync( id, cancellationToken ).ConfigureAwait( false );
		// A document owned by another user id under a scoped tenant is reported as null, the same
		// as a missing one.
		if ( document is null || ( tenant != null && document.UserId != tenant ) ) return null;

		return document.CreateLeave( GetApprovalStatusTransformation() );
	}

	public async Task< Leave > SaveAsync( Leave leave, CancellationToken cancellationToken )
	{
		using var _ = Profiler.Task( nameof( LeaveDatabase ) + "." + nameof( SaveAsync ) );

		// Saving a leave for anyone other than the signed-in user needs EditLeave; with no user in
		// context the check is skipped.
		if ( _userAccessor.HasValue && leave.UserId != _userAccessor.User.UserId )
			_authorizationTokenAccessor.Token.AssertAuthorized( Operation.EditLeave );

		Leave leaveBefore;
		Leave savedLeave;

		// The read and the create or update happen under the lock, so two saves of the same id
		// cannot both see the document as missing.
		using ( await _updateLock.LockAsync( leave.Id.ToString(), cancellationToken ).ConfigureAwait( false ) )
		{
			var tenant = Tenant.UserId;

			var existingDocument = await _documentDatabase.GetSingleAsync( leave.Id, cancellationToken ).ConfigureAwait( false );

			// A missing document means a create, so the observer gets no before state.
			if ( existingDocument == null )
			{
				leaveBefore = null!;
				savedLeave = ( await _documentDatabase.CreateAsync( LeaveDocument.Create( leave ), cancellationToken ).ConfigureAwait( false ) ).CreateLeave();
			}
			else
			{
				if ( existingDocument == null || tenant != null && existingDocument.UserId != tenant )
					throw new DBConcurrencyException( $"Leave {leave.Id} not found" );

				// The stored owner is checked as well, so taking over another user's leave needs
				// EditLeave even when the new owner is the caller.
				if ( _userAccessor.HasValue && existingDocument.UserId != _userAccessor.User.UserId )
					_authorizationTokenAccessor.Token.AssertAuthorized( Operation.EditLeave );

				leaveBefore = existingDocument.CreateLeave( GetApprovalStatusTransformation() );
				savedLeave = ( await _documentDatabase.UpdateAsync( LeaveDocument.Create( leave ), cancellationToken ).ConfigureAwait( false ) ).CreateLeave();
			}
		}

		// Runs outside the lock, and only when the save did not throw.
		_leaveSavedObserver.OnNext( new LeaveSaved( leaveBefore, savedLeave ) );
		return savedLeave;
	}

	public async Task DeleteAsync( int id, CancellationToken cancellationToken )
	{
		using var _ = Profiler.Task( nameof( LeaveDatabase ) + "." + nameof( DeleteAsync ) );

		using ( await _updateLock.LockAsync( id.ToString(), cancellationToken ).ConfigureAwait( false ) )
		{
			var tenant = Tenant.UserId;

			var existingDocument = await _documentDatabase.GetSingleAsync( id, cancellationToken ).ConfigureAwait( false );
			// Missing or foreign documents are ignored without an error, while SaveAsync throws
			// for a foreign one.
			if ( existingDocument is null || ( tenant != null && existingDocument.UserId != tenant ) ) return;

			if ( _userAccessor.HasValue && existingDocument.UserId != _userAccessor.User.UserId )
				_authorizationTokenAccessor.Token.AssertAuthorized( Operation.EditLeave );

			await _documentDatabase.DeleteAsync( existingDocument, cancellationToken ).ConfigureAwait( false );
		}
	}

	// IDocumentDatabase

	public void Configure()
	{
		// UserId and Timestamp are left out of the serialized body: the owner field carries the
		// user id, and the timestamp is computed as the RandomSequence that follows the given one.
		var documentConfiguration = DocumentConfiguration
			.Create< LeaveDocument >()
			.SetDocumentType( nameof( Leave ) )
			.SetId( a=> a.Id, generateWhenNew: false )
			.SetComputedOwner( a => a.UserId.ToString() )
			.DoNotSerialize( u => u.UserId )
			.SetComputedTimestamp
			(
				a => a.Timestamp,
				a => RandomSequence.Parse( a ).Next().Format()
			)
			.SetUpdatedUtcTime( a => a.UpdatedUtcTime, setWhenNew: false )
			.DoNotSerialize( e => e.Timestamp )
			.SetUpdateDocumentMetadata( ( a, documentMetadata ) =>
			{
				// UserId and Timestamp are not serialized, so they are restored here from the
				// metadata owner and timestamp, and the id is parsed back to an int.
				a.Id = Convert.ToInt32( documentMetadata.Id );
				a.UserId = Convert.ToInt32( documentMetadata.Owner );
				a.Timestamp = documentMetadata.Timestamp;
				a.UpdatedUtcTime = a.UpdatedUtcTime;

				return a;
			} );

		// The cached and stored types are both LeaveDocument, so the mappings are identities, and
		// the int key is converted with Convert.ToInt32 and Convert.ToString.
		_documentDatabase= _documentDatabaseFactory.Create
		(
			DocumentDatabaseWithCachingConfiguration.Create<LeaveDocument, int, LeaveDocument>
			(
				documentConfiguration,
				a => a,
				Convert.ToInt32,
				a => a,
				Convert.ToString,
				a => a.Id,
				a => RandomSequence.Parse( a.Timestamp ),
				a => a.UpdatedUtcTime,
				TimeSpan.FromMinutes( 5 )
			)
		);
	}

	/// <summary>
	/// With approval required, a missing or NotRequired status reads as Approved and other statuses
	/// pass through, so a leave stored as NotRequired shows as Approved. With approval off, every
	/// status reads as NotRequired. The settings snapshot is read on each call, so a changed
	/// setting affects the next read.
	/// </summary>
	private Func< LeaveApprovalStatus?, LeaveApprovalStatus > GetApprovalStatusTransformation()
	{
		LeaveApprovalStatus ApprovalRequired( LeaveApprovalStatus? a ) => a is { } approvalStatusValue && approvalStatusValue != LeaveApprovalStatus.NotRequired ? approvalStatusValue : LeaveApprovalStatus.Approved;
		LeaveApprovalStatus ApprovalNotRequired( LeaveApprovalStatus? a ) => LeaveApprovalStatus.NotRequired;

		return _appSettings.GetSnapshot().GetLeaveApprovalRequired() ? ApprovalRequired : ApprovalNotRequired;
	}
}
