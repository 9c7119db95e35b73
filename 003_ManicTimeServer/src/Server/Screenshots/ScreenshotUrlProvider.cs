using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>Screenshots and thumbnails are downloaded from api/screenshots/{environmentId}/{file name}; the file name as it is, as the web UI reads it back.</summary>
public class ScreenshotUrlProvider : IScreenshotUrlProvider
{
    public string FullSizeUrl(IUris uris, string environmentId, CaptureFile captureFile) => GetUrl(uris, environmentId, captureFile.FileName);

    public string ThumbnailUrl(IUris uris, string environmentId, CaptureFile captureFile) => GetUrl(uris, environmentId, CaptureFileHelper.GetThumbnailFileName(captureFile.FileName));

    private static string GetUrl(IUris uris, string environmentId, string fileName) =>
        uris.Get($"api/screenshots/{Uri.EscapeDataString(environmentId)}/{fileName}");
}
