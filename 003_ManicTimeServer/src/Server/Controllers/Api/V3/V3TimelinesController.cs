/*
 * Serves the version 3 timelines API at api/timelines for authenticated callers, listing timelines
 * on GET and creating them on POST. GET loads the matching timelines through the handler helper,
 * then builds three per-key lookups (edit-content permission, server tag status and live lock
 * status) that the resource builder calls for each timeline. POST has two paths: keyless requests
 * become server tag or auto tag timelines, while keyed requests are created as server master
 * timelines under a short per-key lock, with duplicate keys answered by 409 unless a permitted
 * republish deletes the old timeline first. Both POST paths finish by loading the new timeline's
 * environment and returning it as a V3TimelineResource.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientEnvironmentHandling;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

// ReSharper disable ConvertIfStatementToReturnStatement

namespace Oblatix.ManicTime.Server.Controllers.Api.V3
{
    /// <summary>
    /// Every action requires an authorized caller, and each action is limited to API version 3.
    /// </summary>
    [Route("api/timelines")]
    [Authorize]
    public class V3TimelinesController : Controller
    {
        /// <summary>
        /// All dependencies are injected once through the constructor and never reassigned, so the
        /// controller keeps no per-request state in fields.
        /// </summary>
        private readonly TimelinesHandlerHelper            _timelinesHandlerHelper;
        private readonly TimelineLockService               _timelineLockService;
        private readonly ITimelineService                  _timelineService;
        private readonly ServerTagTimelineService          _serverTagTimelineService;
        private readonly ServerAutoTagTimelineService      _serverAutoTagTimelineService;
        private readonly TimelineEnvironmentDatabase       _timelineEnvironmentDatabase;
        private readonly IUris                             _uris;
        private readonly IUserAccessor                     _userAccessor;
        private readonly IAuthorizationTokenAccessor       _authorizationTokenAccessor;
        private readonly TimelineServiceHelper             _timelineServiceHelper;
        private readonly GlobalAppSettings                 _appSettings;

        public V3TimelinesController(TimelinesHandlerHelper            timelinesHandlerHelper,
                                     TimelineLockService               timelineLockService,
                                     ITimelineService                  timelineService,
                                     ServerTagTimelineService          serverTagTimelineService,
                                     ServerAutoTagTimelineService      serverAutoTagTimelineService,
                                     TimelineEnvironmentDatabase       timelineEnvironmentDatabase,
                                     IUris                             uris,
                                     IUserAccessor                     userAccessor,
                                     IAuthorizationTokenAccessor       authorizationTokenAccessor,
                                     TimelineServiceHelper             timelineServiceHelper,
                                     GlobalAppSettings                 appSettings
        )
        {
            _timelinesHandlerHelper          = timelinesHandlerHelper;
            _timelineLockService             = timelineLockService;
            _timelineService                 = timelineService;
            _serverTagTimelineService        = serverTagTimelineService;
            _serverAutoTagTimelineService    = serverAutoTagTimelineService;
            _timelineEnvironmentDatabase     = timelineEnvironmentDatabase;
            _uris                            = uris;
            _userAccessor                    = userAccessor;
            _authorizationTokenAccessor      = authorizationTokenAccessor;
            _timelineServiceHelper           = timelineServiceHelper;
            _appSettings                     = appSettings;
        }

        /// <summary>
        /// Filter arguments are passed through unchanged to the handler helper, which returns the
        /// timelines together with their environments and a user lookup used when building the
        /// resource.
        /// </summary>
        [ApiVersion(3)]
        [HttpGet]
        public async Task<V3TimelinesResource> Get(String timelineKey, Boolean ownedOnly, String[] environmentId, String schemaName, CancellationToken cancellationToken)
        {
            var timelines = await _timelinesHandlerHelper.GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName, true, cancellationToken);

            // Permission is checked once for the whole batch rather than per timeline, and the
            // keys are put into a hash set so each callback below is a constant-time lookup.
            var editableTimelineKeys = await _timelineServiceHelper.GetAuthorizedTimelinesAsync(timelines.Timelines, Operation.EditContent, cancellationToken);
            var timelinesWithEditContentAccess = editableTimelineKeys.Select(a => a.TimelineKey).ToHashSet();

            // Whether a timeline counts as a server tag timeline depends on this device's
            // environment id, read from the current settings snapshot.
            var deviceEnvironmentId = _appSettings.GetSnapshot().GetEnvironmentEnvironmentId();
            var serverTagTimelines = timelines
                                    .Timelines.Where(a => _serverTagTimelineService.IsServerTagTimeline(a, deviceEnvironmentId))
                                    .Select(a                                      => a.TimelineKey)
                                    .ToHashSet();

            // The lambdas are handed to the resource builder instead of precomputed flags; lock
            // status is asked of the lock service at build time, while tag and edit access come
            // from the sets computed above.
            return V3TimelinesResource.Create(_uris                           ,
                                              _userAccessor.User.UserId       ,
                                              timelines.Timelines             ,
                                              timelines.TimelineEnvironments  ,
                                              V3TimelinePropertyResource.CreateDefault,
                                              userId             => timelines.Users[userId],
                                              timelineKey        => _timelineLockService.IsTimelineLocked(timelineKey),
                                              timelineKey        => serverTagTimelines.Contains(timelineKey),
                                              timelineKey        => timelinesWithEditContentAccess.Contains(timelineKey)
                                             );

        }

        [ApiVersion(3)]
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] V3TimelineResource timelineResource)
        {
            // A token authorized for ModifyNotAllowed gets status 200 with a message and no
            // timeline is created, so callers cannot tell this outcome apart from success by
            // status code alone.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                return StatusCode(200, "Anonymous user. Modify not allowed.");
            }

            // Only the Tag branch sets this to true; it is passed to the final resource so the
            // response marks server tag timelines.
            var isServerTagTimeline = false;

            // When the request carries no properties this stays null rather than becoming an empty
            // array, and every supplied property is created with the same final true argument.
            var timelineProperties = timelineResource.Properties?.Select(a => TimelineProperty.Create(a.Name, a.Value, a.ValueHash, true)).ToArray();
            var clientEnvironment  = HttpContext.GetClientEnvironment();

            Timeline timeline;


            // A missing key is allowed only for Tag and AutoTag schemas, whose services create the
            // timeline themselves; any other schema, including a missing one, is rejected with
            // 400.
            if (timelineResource.TimelineKey == null)
            {
                if (timelineResource.Schema?.Name == ChangeLogSchemas.Tag.Type.Name)
                {
                    try
                    {
                        // CancellationToken.None is used because the action takes no token, so
                        // creation continues even if the client disconnects; a
                        // DBConcurrencyException is reported as a 409 conflict.
                        timeline = await _serverTagTimelineService.CreateServerTagTimelineAsync(_userAccessor.User, clientEnvironment, timelineProperties, CancellationToken.None);
                    }
                    catch (DBConcurrencyException ex)
                    {
                        return StatusCode(409, ex.Message);
                    }

                    isServerTagTimeline = true;
                }
                else if (timelineResource.Schema?.Name == ChangeLogSchemas.AutoTag.Type.Name)
                {
                    try
                    {
                        // Same flow as the Tag branch, except isServerTagTimeline stays false for
                        // auto tag timelines.
                        timeline = await _serverAutoTagTimelineService.CreateServerAutoTagTimelineAsync(_userAccessor.User, clientEnvironment, timelineProperties, CancellationToken.None);
                    }
                    catch (DBConcurrencyException ex)
                    {
                        return StatusCode(409, ex.Message);
                    }
                }
                else
                {
                    return StatusCode(400, "TimelineKey can be null only for timelines of schema Tag and AutoTag!");
                }
            }
            else
            {
                // The lock is held until the end of this else block, covering the existence check,
                // any republish delete and the create, so two requests for the same key in this
                // process are serialized; the wait is limited to three seconds.
                using var timelineLock = await _timelineLockService.LockTimelineForUpdateAsync(timelineResource.TimelineKey, TimeSpan.FromSeconds(3));

                try
                {
                    // Both a missing schema and one that CreateSchema cannot build give 422, and
                    // this happens before any database lookup.
                    var schema = timelineResource.Schema?.CreateSchema();
                    if (schema == null)
                    {
                        return StatusCode(422, "Unsupported schema.");
                    }

                    var existingTimeline = await _timelineService.GetTimelineAsync(timelineResource.TimelineKey);
                    if (existingTimeline != null)
                    {
                        // Republish is nullable, so only an explicit true counts; even then the
                        // helper must allow it for this user, otherwise the request is treated as
                        // a duplicate.
                        if (timelineResource.Republish == true &&
                            _timelinesHandlerHelper.CanTimelineBeRepublished(existingTimeline, _userAccessor.User.UserId))
                        {
                            // Deleting under the held lock lets the same key be reused by the
                            // create below without another request slipping in between.
                            await _timelineService.DeleteTimelineAsync(timelineResource.TimelineKey, "Republish", clientEnvironment);
                        }
                        else
                        {
                            // The duplicate is logged with the client environment as JSON plus
                            // user id, username and key so conflicts can be traced to the sending
                            // client.
                            ApplicationLog.WriteInfo($"Duplicate timeline: {clientEnvironment.ToJson()}," +
                                                     $"userId: {_userAccessor.User.UserId}," +
                                                     $"username: {_userAccessor.User.Username}," +
                                                     $"timelineKey: {timelineResource.TimelineKey}");

                            return StatusCode(409, "Timeline with the same key already exist.");
                        }
                    }


                    // The client environment is passed in two argument positions and the second
                    // argument is null; the timeline is owned by the current user.
                    var newTimeline = CreateTimeline.ServerMaster(timelineResource.TimelineKey,
                                                                  null,
                                                                  clientEnvironment,
                                                                  _userAccessor.User.UserId,
                                                                  timelineResource.Name,
                                                                  schema,
                                                                  timelineProperties,
                                                                  clientEnvironment
                                                                 );

                    timeline = await _timelineService.CreateTimelineAsync(newTimeline);
                }

                catch (DBConcurrencyException ex)
                {
                    Profiler.Error(ex, "Duplicate timeline error.");
                    ApplicationLog.WriteError(ex);

                   
                    ApplicationLog.WriteInfo($"Duplicate timeline: {clientEnvironment.ToJson()}," +
                                             $"userId: {_userAccessor.User.UserId}," +
                                             $"username: {_userAccessor.User.Username}," +
                                             $"timelineKey: {timelineResource.TimelineKey}");
                    return StatusCode(409, "Timeline with the same key already exist.");
                }
            }

            // The environment is looked up from the created timeline rather than the request, so
            // server tag and auto tag timelines report whatever environment their services
            // assigned.
            var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId);
            // The response is built with the current user as both id and user object, and the
            // isServerTagTimeline flag set only by the Tag branch.
            var result = V3TimelineResource.Create(_uris,
                                                   _userAccessor.User.UserId,
                                                   _userAccessor.User,
                                                   timeline,
                                                   timelineEnvironment,
                                                   null,
                                                   V3TimelinePropertyResource.CreateDefault,
                                                   null,
                                                   isServerTagTimeline,
                                                   true);

            // ObjectResult without an explicit status code returns the resource with the default
            // 200 status, not 201.
            return new ObjectResult(result);
        }
    }
}
