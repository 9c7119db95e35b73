namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>What a desktop client's screenshot shows.</summary>
public enum ClientSettingsScreenCaptureMode
{
    ActiveWindow,
    ActiveMonitor,
    AllMonitors
}
