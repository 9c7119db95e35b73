/*
 * Serves the admin setup API that reads, checks and writes the tracker deployment settings. Get
 * returns the stored deployment content. CheckUser tests whether a client account would
 * authenticate, either against ManicTime server users or, for other authentication types, against
 * Windows credentials through CheckWindowsUser. Post builds a new deployment file from the form,
 * stores it unless the token carries ModifyNotAllowed, and returns it as a downloadable JSON
 * attachment. Every action first asserts the CreateSetup operation on the request token.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
	[Route( "ui-api/setup" )]
	public class SetupController : Controller
	{
		/// <summary>
		/// Settings are read through snapshots and written through a global-scope updater.
		/// </summary>
		readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		readonly GlobalAppSettings _globalAppSettings;
		readonly IUserDatabase _userDatabase;
		readonly ILogger<SetupController> _logger;

		public SetupController(
				IAuthorizationTokenAccessor authorizationTokenAccessor,
				GlobalAppSettings globalAppSettings,
				IUserDatabase userDatabase,
				ILogger<SetupController> logger )
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_globalAppSettings = globalAppSettings;
			_userDatabase = userDatabase;
			_logger = logger;
		}

		[Authorize]
		[HttpGet]
		[Route( "" )]
		public DeploymentFileDto Get()
		{
			this._authorizationTokenAccessor.Token.AssertAuthorized( Operation.CreateSetup );

			var deploymentFile = this._globalAppSettings.GetSnapshot().GetDeploymentContent();
			deploymentFile.LogIfOverridden( true );
			return deploymentFile;
		}

		[Authorize]
		[HttpGet]
		[Route( "checkUser" )]
		public async Task<object?> CheckUser( string clientUsername, string? clientPassword, bool updateClientPassword, CancellationToken cancellationToken )
		{
			this._authorizationTokenAccessor.Token.AssertAuthorized( Operation.CreateSetup );
			// A token with ModifyNotAllowed gets Success at once, without any lookup.
			if ( this._authorizationTokenAccessor.Token.IsAuthorized( Operation.ModifyNotAllowed ) )
			{
				return ClientValidStatus.Success;
			}

			try
			{
				if ( string.IsNullOrEmpty( clientUsername ) )
				{
					return ClientValidStatus.Invalid;
				}

				var globalAppSettings = this._globalAppSettings.GetSnapshot();

				// For ManicTime authentication the lowercased username is looked up by type and
				// key; a user whose LockSecret is set does not count.
				if ( globalAppSettings.AuthenticationType() == "ManicTime" )
				{
					var serverUsers = await this._userDatabase.GetAsync( UserDatabaseQuery.All.WithUserTypeAndKey( "ManicTime", clientUsername.ToLower() ), cancellationToken );
					if ( serverUsers.Length == 0 )
					{
						return ClientValidStatus.Invalid;
					}

					// SingleOrDefault throws if more than one unlocked user matches; the catch
					// below turns that into Invalid.
					return serverUsers.SingleOrDefault( a => a.LockSecret == null ) != null
							? ClientValidStatus.Success
							: ClientValidStatus.NoPermission;
				}

				var split = clientUsername.Split( '\\' );
				if ( split.Length != 2 )
				{
					return ClientValidStatus.Invalid;
				}

				// When the password is not being changed, the one already stored in the deployment
				// file is checked instead, and it may be null.
				if ( !updateClientPassword )
				{
					var deploymentFile = globalAppSettings.GetDeploymentFile();
					deploymentFile.LogIfOverridden();
					clientPassword = deploymentFile?.Server?.Password;
				}

				return this.CheckWindowsUser( split[ 0 ], split[ 1 ], clientPassword )
						? ClientValidStatus.Success
						: ClientValidStatus.Invalid;
			}
			catch ( Exception e )
			{
				// Any failure, lookup errors included, is logged and reported as Invalid rather
				// than thrown.
				this._logger.LogError( e, "Error checking user {user}", clientUsername );
				return ClientValidStatus.Invalid;
			}
		}

		[Authorize]
		[HttpPost]
		[Route( "" )]
		public async Task<object> Post( [FromForm] SetupPostViewModel model, CancellationToken cancellationToken )
		{
			this._authorizationTokenAccessor.Token.AssertAuthorized( Operation.CreateSetup );

			// Starts from an empty DTO, so settings the form leaves out are missing from the
			// result rather than carried over from stored content.
			var deploymentFile = new DeploymentFileDto();

			// A data folder is written only for the "custom" option with a non-empty path.
			if ( model.DataFolderOption == "custom" )
			{
				if ( !string.IsNullOrEmpty( model.DataFolder ) )
				{
					deploymentFile.Paths = new ClientSettingsPathsDto { DataDir = model.DataFolder };
				}
			}

			if ( !string.IsNullOrWhiteSpace( model.ServerUrl ) )
			{
				var dto = new ClientSettingsServerDto { Url = model.ServerUrl.Trim() };

				if ( this._globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime" )
				{
					if ( !string.IsNullOrWhiteSpace( model.ClientUsername ) )
					{
						dto.Username = model.ClientUsername.Trim();
						var serverUsers = await this._userDatabase.GetAsync( UserDatabaseQuery.All.WithUserTypeAndKey( "ManicTime", model.ClientUsername.ToLower() ), CancellationToken.None );
						// The access token comes from the single unlocked matching user; when
						// there is none it stays null.
						var serverUser = serverUsers.SingleOrDefault( a => a.LockSecret == null );
						dto.AccessToken = serverUser == null ? null : serverUser.Token;
					}
				}
				else
				{
					if ( !string.IsNullOrWhiteSpace( model.ClientUsername ) )
					{
						dto.Username = model.ClientUsername.Trim();
						if ( !string.IsNullOrWhiteSpace( dto.Username ) )
						{
							if ( model.UpdateClientPassword )
							{
								dto.Password = model.ClientPassword;
							}
							else
							{
								// Old password
								var database = this._globalAppSettings.GetSnapshot().GetDeploymentContent();
								database.LogIfOverridden();
								dto.Password = database?.Server?.Password;
							}
						}
						else
						{
							dto.Password = null;
						}
					}
				}

				deploymentFile.Server = dto;
			}

			deploymentFile.LogIfOverridden();
			// The override marker is set to "forbid" before the file is stored and returned.
			deploymentFile._override = "forbid";

			// Storing is skipped for ModifyNotAllowed tokens, but the generated file is still sent
			// back.
			if ( !this._authorizationTokenAccessor.Token.IsAuthorized( Operation.ModifyNotAllowed ) )
			{
				// The updater is disposed when the block ends, after the commit.
				using var updater = await this._globalAppSettings.GetUpdaterForGlobalScopeAsync( CancellationToken.None );
				updater.SetDeploymentContent( deploymentFile );
				await updater.CommitAsync( CancellationToken.None );
			}

			this.Response.ContentType = MediaTypes.ApplicationJson;
			this.Response.Headers.Add( "Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json" );
			// Indented, camel-cased JSON that skips nulls, so unset sections such as Paths or
			// Server are left out of the download.
			return this.Json(
					deploymentFile,
					new JsonSerializerSettings
					{
							Formatting = Newtonsoft.Json.Formatting.Indented, NullValueHandling = NullValueHandling.Ignore, ContractResolver = new CamelCasePropertyNamesContractResolver(),
					} );
		}

		[SupportedOSPlatform( "windows" )]
		bool CheckWindowsUser( string domain, string username, string? password )
		{
			// "PC01\alice" on a machine named PC01 is checked against local accounts, while
			// "CORP\alice" is checked against the CORP domain.
			var context = domain.EqualsIgnoringCase( Environment.MachineName ) ? ContextType.Machine : ContextType.Domain;

			try
			{
				using var principalContext = new PrincipalContext( context, domain );
				return principalContext.ValidateCredentials( username, password );
			}
			catch ( Exception e )
			{
				// Errors from creating the context or validating are logged and count as failed
				// validation.
				this._logger.LogError( e, "Error checking Windows user {user}", username );
				return false;
			}
		}
	}
}
