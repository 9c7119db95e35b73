namespace Oblatix.ManicTime.Server.Resources;

/// <summary>An API v2 timeline type ("ManicTime/Applications") and its generic type ("ManicTime/Generic/Group").</summary>
public class TimelineTypeResource
{
    public string TypeName { get; set; }

    public string GenericTypeName { get; set; }
}
