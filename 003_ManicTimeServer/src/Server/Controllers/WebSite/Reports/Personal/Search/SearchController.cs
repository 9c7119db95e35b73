/*
 * Serves the personal search page for the signed-in user. Most actions build a SearchQuery scoped
 * to the current user's id and pass it to SearchService, which does the searching, exporting,
 * deleting and tagging. Client date ranges are widened to whole days by moving the end forward one
 * day, except when Get receives a maxEndTime. Export writes a temporary file and streams it back.
 * Export types and tag modes arrive as strings and are parsed case-insensitively into enums.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Tagging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search
{
    /// <summary>
    /// Class-level [Authorize] applies to every action, and every action passes the current user's
    /// id to the service.
    /// </summary>
    [Authorize]
    [Route("ui-api/personal/search")]
    public class SearchController : Controller
    {
        private readonly IUserAccessor _userAccessor;
        private readonly SearchService _searchService;

        public SearchController(IUserAccessor userAccessor, SearchService searchService)
        {
            _userAccessor = userAccessor;
            _searchService = searchService;
        }

        [HttpGet]
        [Route("get")]
        public async Task<SearchResultDto> Get(string timelineType, string? device, string? filter,
            DateTime from, DateTime to, DateTime? maxEndTime, bool waitForReport, bool onlyUntagged,
            int? maxCount = 100, CancellationToken cancellationToken = default)
        {
            // Without maxEndTime, to is moved one day later so the day it names is included: a to
            // at midnight of one day becomes midnight of the next. With maxEndTime, to is passed
            // unchanged. maxCount defaults to 100 when the client omits it.
            var (activities, nextSearchQuery) = await _searchService.SearchAsync(
                new SearchQuery(_userAccessor.User.UserId, device, timelineType, from, maxEndTime != null ? to : to.AddDays(1),
                    maxEndTime, filter, maxCount, onlyUntagged), waitForReport, cancellationToken).ConfigureAwait(false);

            // Each activity is mapped to its DTO, and the service's next query is returned as is.
            return new SearchResultDto(activities.Select(SearchActivityDto.Create).ToArray(), nextSearchQuery);
        }

        [HttpGet]
        [Route("timelineTypesAndDevices")]
        public async Task<SearchInitDto> GetTypesAndDevices(CancellationToken cancellationToken)
        {
            // The service returns the available timeline types, the devices and whether a server
            // tag timeline exists, all for this user.
            var (types, devices, serverTagsExists) = await _searchService.GetSearchParametersAsync(_userAccessor.User.UserId, cancellationToken)
                .ConfigureAwait(false);

            return new SearchInitDto(types, devices, serverTagsExists);
        }

        [HttpPost]
        [Route("export")]
        public async Task<object> ExportToExcel(string timelineType, string? device, string? filter,
            DateTime from, DateTime to, string fileName, string exportType, bool onlyUntagged, CancellationToken cancellationToken)
        {
            Enum.TryParse(exportType, true, out ExportType parsedExportType);
            // The temp file name is a fresh GUID plus only the extension of the client's file
            // name. GetFileName strips any directory part first, so "reports/a.xlsx" gives
            // "<guid>.xlsx". A null name gives no extension.
            var exportPath = Path.Combine(Path.GetTempPath(),
                Guid.NewGuid().ToString("N") + Path.GetExtension(Path.GetFileName(fileName ?? string.Empty)));
            await _searchService.ExportAsync(
                new SearchQuery(_userAccessor.User.UserId, device, timelineType, from, to.AddDays(1), null, filter, null, onlyUntagged),
                parsedExportType,
                exportPath, cancellationToken).ConfigureAwait(false);
            // DeleteOnClose removes the temp file once the response stream is disposed after
            // sending.
            return File(new FileStream(exportPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose),
                "application/octet-stream");
        }

        [HttpPost]
        [Route("deleteAll")]
        public async Task<IActionResult> DeleteAll(string timelineType, string? device, string? filter,
            DateTime from, DateTime to, bool onlyUntagged, CancellationToken cancellationToken)
        {
            // The end is widened by a whole day as in Get, and no max end time or count is set, so
            // the whole range is covered.
            await _searchService.DeleteAllAsync(
                    new SearchQuery(_userAccessor.User.UserId, device, timelineType, from, to.AddDays(1), null, filter, null, onlyUntagged),
                    1000, cancellationToken)
                .ConfigureAwait(false);
            return Ok();
        }

        [HttpPost]
        [Route("tagAllAs")]
        public async Task<IActionResult> TagAllAs(string timelineType, string? device, string? filter,
            DateTime from, DateTime to, int? activityId, string tagCombination, string notes, bool isBillable, string tagMode, bool onlyUntagged, CancellationToken cancellationToken)
        {
            Enum.TryParse(tagMode, true, out TagMode parsedTagMode);
            await _searchService.TagAllAs(
                new SearchQuery(_userAccessor.User.UserId, device, timelineType, from, to.AddDays(1), null, filter, null, onlyUntagged),
                activityId, notes, tagCombination, isBillable, parsedTagMode, cancellationToken)
            .ConfigureAwait(false);

            return Ok();
        }

        [HttpPost]
        [Route("tagSelectedAs")]
        public async Task<IActionResult> TagSelectedAs([FromBody] TagSelectedAsModel model, CancellationToken cancellationToken)
        {
            // Select is deferred, so the casts to DateTimeOffset run only when the service
            // enumerates the intervals.
            var timeIntervals = model.TimeIntervals
                .Select(a => new Oblatix.ManicTime.Shared.Intervals.Interval<DateTimeOffset>((DateTimeOffset)a.Start, (DateTimeOffset)a.End));

            // Stops before any tagging starts if the request has already been cancelled.
            cancellationToken.ThrowIfCancellationRequested();

            // Enum.Parse throws on unrecognized tag mode text, unlike the TryParse used in the
            // other actions.
            await _searchService.TagSelectedAs(_userAccessor.User.UserId,
                model.ActivityId, model.Notes, model.TagCombination, model.IsBillable, Enum.Parse<TagMode>(model.TagMode, true), timeIntervals, cancellationToken).ConfigureAwait(false);
            return Ok();
        }
    }
}
