namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>How a client treats tags that the server does not offer.</summary>
public enum ApproveServerTagsType
{
    None,
    Warn,
    Strict
}
