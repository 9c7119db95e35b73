/*
 * Builds a screenshot-state dictionary for one document over a time range, for use with
 * ScreenshotListUpdateState. It loads the capture files in ascending order and checks each one for
 * a thumbnail, one after another. Each entry is keyed by the screenshot's sequence number.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotListUpdateStateReaderService
{
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;

    public ScreenshotListUpdateStateReaderService(ScreenshotCaptureFileService screenshotCaptureFileService)
    {
        _screenshotCaptureFileService = screenshotCaptureFileService;
    }

    public async Task<Dictionary<long, ScreenshotListUpdateStateEntry>> GetCurrentScreenshotStateAsync(
        ScreenshotDocument document,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        Func<CaptureFile, string?> createFullSizeUrl,
        Func<CaptureFile, string?> createThumbnailUrl,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(ScreenshotListUpdateStateReaderService) + "." + nameof(GetCurrentScreenshotStateAsync));

        var screenshots = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(
                int.Parse(document.UserId),
                document.StorageId,
                fromTime.DateTime,
                toTime.DateTime.AddMilliseconds(1),
                CaptureFileOrder.Ascending,
                cancellationToken)
            .ConfigureAwait(false);

        var currentState = new Dictionary<long, ScreenshotListUpdateStateEntry>();
        foreach (var screenshot in screenshots)
        {
            var thumbnailExists = await _screenshotCaptureFileService.ThumbnailExistsAsync(screenshot, cancellationToken).ConfigureAwait(false);
            var fullSizeImageUrl = createFullSizeUrl(screenshot);
            // Throws if a screenshot has no sequence number. Dictionary.Add also throws if two
            // screenshots share a sequence number.
            currentState.Add(screenshot.Key.Sequence!.Value, new ScreenshotListUpdateStateEntry(
                screenshot.Key,
                fullSizeImageUrl,
                thumbnailExists ? createThumbnailUrl(screenshot) : null));
        }

        return currentState;
    }
}
