namespace Oblatix.ManicTime.Server.Settings;

/// <summary>Which tags count as active time: all, or only those listed.</summary>
public enum ActiveTagsType
{
    All,
    Selected
}
