/*
 * Gives the paths of a screenshot's image file, taken from its key, and of its thumbnail in the
 * same folder.
 */
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

/// <summary>A screenshot's image file, and the thumbnail file beside it.</summary>
public class CaptureFile
{
    public CaptureFile(ScreenshotKey key)
    {
        Key = key;
    }

    public ScreenshotKey Key { get; }

    public string Path => Key.Path;

    public string FileName => System.IO.Path.GetFileName(Key.Path);

    /// <summary>
    /// The thumbnail's name is derived from the image's file name.
    /// </summary>
    public string ThumbnailPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Key.Path)!, CaptureFileHelper.GetThumbnailFileName(FileName));
}
