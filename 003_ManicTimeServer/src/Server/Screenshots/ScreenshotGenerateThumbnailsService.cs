/*
 * Makes sure a thumbnail exists for one screenshot of a document and reports it as a list update.
 * GenerateThumbnailAsync loads the screenshot state for a window that starts and ends at the
 * requested time. EnsureRequestedThumbnailOrDefaultAsync then picks the entry at that exact time
 * and asks the capture file service to create its thumbnail. The result becomes at most one diff.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotGenerateThumbnailsService
{
	private readonly ILogger<ScreenshotGenerateThumbnailsService> _logger;
	private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
	private readonly ScreenshotListUpdateStateReaderService _listUpdateStateReaderService;

	public ScreenshotGenerateThumbnailsService(
		ILogger<ScreenshotGenerateThumbnailsService> logger,
		ScreenshotCaptureFileService screenshotCaptureFileService,
		ScreenshotListUpdateStateReaderService listUpdateStateReaderService)
	{
		_logger = logger;
		_screenshotCaptureFileService = screenshotCaptureFileService;
		_listUpdateStateReaderService = listUpdateStateReaderService;
	}

	/// <summary>
	/// Generate thumbnails
	/// </summary>
	/// <param name="document">Document</param>
	/// <param name="requestedTime">Time is always local</param>
	public async Task<ScreenshotListUpdateDiff[]> GenerateThumbnailAsync(ScreenshotDocument document, DateTimeOffset requestedTime, Func<CaptureFile, string> createFullSizeUrl, Func<CaptureFile, string> createThumbnailUrl, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task($"{nameof(ScreenshotGenerateThumbnailsService)}.{nameof(GenerateThumbnailAsync)}");
		
		// The same DateTime is passed as both start and end, so the window is a single instant,
		// and .DateTime drops the offset.
		var currentState = await _listUpdateStateReaderService.GetCurrentScreenshotStateAsync(document, requestedTime.DateTime, requestedTime.DateTime, createFullSizeUrl, createThumbnailUrl, cancellationToken).ConfigureAwait(false);

		var requestedThumbnail = await EnsureRequestedThumbnailOrDefaultAsync(currentState, requestedTime, createThumbnailUrl, cancellationToken).ConfigureAwait(false);
		
		var result = new List<ScreenshotListUpdateDiff>();

		// A missing entry, a thumbnail that could not be ensured, or a caught exception all leave
		// the array empty.
		if (requestedThumbnail != null)
		{
			result.Add(new ScreenshotListUpdateDiff(requestedThumbnail.Key, requestedThumbnail.ScreenshotFileUrl, requestedThumbnail.ThumbnailUrl));
		}
		
		return result.ToArray();
	}

	private async Task<ScreenshotListUpdateStateEntry?> EnsureRequestedThumbnailOrDefaultAsync(
		Dictionary<long, ScreenshotListUpdateStateEntry> currentState, DateTimeOffset requestedTime,
		Func<CaptureFile, string> getThumbnailUrl, CancellationToken cancellationToken)
	{
		// DateTimeOffset == compares instants, so the offset is checked as well: 10:00+02:00
		// equals 08:00+00:00 under ==, but the differing offsets reject the match.
		var state = currentState.Values.FirstOrDefault(a => a.Key.Time == requestedTime && a.Key.Time.Offset == requestedTime.Offset);
		if (state == null)
			return null;

		var captureFile = new CaptureFile(state.Key);
		try
		{
			var thumbnailExists = await _screenshotCaptureFileService.EnsureThumbnailExistsAsync(captureFile, cancellationToken).ConfigureAwait(false);			
			if (!thumbnailExists)
				return null;
			// Returns a copy of the entry with only ThumbnailUrl replaced, so currentState itself
			// is unchanged.
			return state with { ThumbnailUrl = getThumbnailUrl(captureFile) };
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Error ensuring thumbnail.");
			return null;				
		}
	}
}
