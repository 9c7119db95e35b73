namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The image format of a desktop client's screenshots.</summary>
public enum ClientSettingsScreenshotsImageFormat
{
    Jpeg,
    Png
}
