namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;

/// <summary>What the web UI needs of the screenshots settings: whether screenshots are on.</summary>
public record GeneralScreenshotsSettings(bool Enabled);
