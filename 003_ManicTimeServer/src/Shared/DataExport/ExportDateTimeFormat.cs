namespace Oblatix.ManicTime.Shared.DataExport;

/// <summary>How exported times are written: in the system's format, in a custom one, or as Unix timestamps.</summary>
public enum ExportDateTimeFormat
{
    System,
    SystemCustom,
    UnixTimestamp
}
