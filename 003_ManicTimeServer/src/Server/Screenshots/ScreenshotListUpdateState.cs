/*
 * Keeps snapshots of which screenshots in a time range have a full-size URL and a thumbnail URL,
 * keyed by a long, and reports what changed between two snapshots. Each snapshot gets a fresh GUID
 * string as its Timestamp. GetUpdates diffs the previous snapshot against the current one and
 * stores the current one in a cache under that Timestamp, so a later call can fetch it again
 * through TryGetState and use it as the next previous snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

public record ScreenshotListUpdateStateEntry(
    ScreenshotKey Key,
    string? ScreenshotFileUrl,
    string? ThumbnailUrl);

public record ScreenshotListUpdateDiff(
    ScreenshotKey Key,
    string? ScreenshotFileUrl,
    string? ThumbnailUrl);

public record ScreenshotListUpdateState(
    Dictionary<long, ScreenshotListUpdateStateEntry> Data,
    string Timestamp,
    string? PreviousTimestamp,
    DateTimeOffset FromTime,
    DateTimeOffset ToTime)
{
    public static ScreenshotListUpdateState Create(Dictionary<long, ScreenshotListUpdateStateEntry> newData, DateTimeOffset fromTime, DateTimeOffset toTime)
        => ScreenshotListUpdateStateHelper.CreateNew(newData, fromTime, toTime);
}

public class ScreenshotListUpdateStateService
{
    public (string Timestamp, ScreenshotListUpdateDiff[] Data) GetUpdates(ScreenshotListUpdateState? previousState, ScreenshotListUpdateState currentState)
    {
        // Before comparing, the entry named by the previous snapshot's PreviousTimestamp is
        // dropped from the cache.
        if (previousState?.PreviousTimestamp != null)
        {
            _stateByTimestamp.Remove(previousState.PreviousTimestamp);
        }

        var diffData = GetDiff(previousState?.Data ?? new Dictionary<long, ScreenshotListUpdateStateEntry>(), currentState.Data);
        // When nothing changed, the previous Timestamp is returned and the current snapshot is not
        // cached. The caller keeps using the snapshot it already has.
        if (diffData.Length == 0 && previousState != null)
        {
            return (previousState.Timestamp, diffData);
        }

        _stateByTimestamp.Add(currentState.Timestamp, currentState);
        return (currentState.Timestamp, diffData);
    }

    /// <summary>
    /// Maps each Timestamp returned by GetUpdates to its snapshot, built with 100 and a 15-minute
    /// span.
    /// </summary>
    private readonly LruCache<string, ScreenshotListUpdateState> _stateByTimestamp
        = new(100, TimeSpan.FromMinutes(15));

    public static ScreenshotListUpdateDiff[] GetDiff(
        Dictionary<long, ScreenshotListUpdateStateEntry>? originalState,
        Dictionary<long, ScreenshotListUpdateStateEntry> updatedState)
    {
        var diffList = new List<ScreenshotListUpdateDiff>();

        var keys = updatedState.Keys.ToArray();
        if (originalState != null)
        {
            // Keys from both dictionaries are taken, so entries that were removed are also
            // checked.
            keys = keys.Union(originalState.Keys).ToArray();
        }

        foreach (var key in keys)
        {
            var originalEntry = originalState?.GetValueOrDefault(key);
            var updatedEntry = updatedState.GetValueOrDefault(key);

            var hadScreenshotFile = originalEntry?.ScreenshotFileUrl != null;
            var hadThumbnailFile = originalEntry?.ThumbnailUrl != null;
            var hasScreenshotFile = updatedEntry?.ScreenshotFileUrl != null;
            var hasThumbnailFile = updatedEntry?.ThumbnailUrl != null;

            // Only a change in whether each URL is present counts, not a change in the URL text.
            // Example: key 5 had a file and a thumbnail and now has only a file, which gives a
            // diff of (5, fileUrl, null). A removed key gives a diff with both URLs null.
            if (hadScreenshotFile != hasScreenshotFile || hadThumbnailFile != hasThumbnailFile)
            {
                diffList.Add(new ScreenshotListUpdateDiff(
                    updatedEntry?.Key ?? originalEntry?.Key!,
                    updatedEntry?.ScreenshotFileUrl,
                    updatedEntry?.ThumbnailUrl));
            }
        }

        return diffList.ToArray();
    }

    public bool TryGetState(string? timestamp, out ScreenshotListUpdateState? state)
    {
        state = null;
        return timestamp != null && _stateByTimestamp.TryGetValue(timestamp, out state);
    }
}

public static class ScreenshotListUpdateStateHelper
{
    /// <summary>
    /// Copies the range and PreviousTimestamp and gives the copy a new Timestamp.
    /// </summary>
    public static ScreenshotListUpdateState CreateFromExisting(this ScreenshotListUpdateState existingState, Dictionary<long, ScreenshotListUpdateStateEntry> newData)
        => existingState with
        {
            Data = newData,
            Timestamp = Guid.NewGuid().ToString()
        };

    public static ScreenshotListUpdateState CreateNew(Dictionary<long, ScreenshotListUpdateStateEntry> newData, DateTimeOffset fromTime, DateTimeOffset toTime)
        => new(newData, Guid.NewGuid().ToString(), null, fromTime, toTime);
}
