/*
 * Serves one timeline's change log under API version 3. GET returns the changes after a given
 * change id, and POST adds a batch of changes. Both calls go straight to TimelineHandlerHelper,
 * which builds the HTTP result itself.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Resources.V3;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

/// <summary>One timeline's change log, API v3.</summary>
[Route("api/timelines/{timelineKey}"), Authorize]
public class V3TimelineController : Controller
{
    private readonly TimelineHandlerHelper _timelineHandlerHelper;

    public V3TimelineController(TimelineHandlerHelper timelineHandlerHelper)
    {
        _timelineHandlerHelper = timelineHandlerHelper;
    }

    /// <summary>
    /// afterChangeId is where the caller's last read ended; it is passed to the helper unchanged.
    /// </summary>
    [HttpGet("changes"), ApiVersion(3)]
    public Task<IActionResult> GetChanges(string timelineKey, string afterChangeId, CancellationToken cancellationToken) =>
        _timelineHandlerHelper.GetChangesAsync(timelineKey, afterChangeId, cancellationToken);

    [HttpPost("changes"), ApiVersion(3)]
    public Task<IActionResult> PostChanges(string timelineKey, [FromBody] V3ChangesResource changes, CancellationToken cancellationToken) =>
        _timelineHandlerHelper.AddChangesAsync(timelineKey, changes, cancellationToken);
}
