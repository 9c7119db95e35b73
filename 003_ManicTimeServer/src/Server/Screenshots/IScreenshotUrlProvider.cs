using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>The addresses a client downloads a screenshot and its thumbnail from.</summary>
public interface IScreenshotUrlProvider
{
    string FullSizeUrl(IUris uris, string environmentId, CaptureFile captureFile);

    string ThumbnailUrl(IUris uris, string environmentId, CaptureFile captureFile);
}
