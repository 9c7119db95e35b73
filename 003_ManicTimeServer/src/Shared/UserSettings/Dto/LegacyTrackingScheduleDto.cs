using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class LegacyTrackingScheduleDto
{
    [XmlArrayItem("Day")]
    public LegacyDay[] ScheduledDays { get; set; }
}

public class LegacyDay
{
    public DayOfWeek DayOfWeek { get; set; }

    [XmlArrayItem("Period")]
    public LegacyTrackingEnabledDto[] TrackingEnabled { get; set; }
}

public class LegacyTrackingEnabledDto
{
    [XmlIgnore]
    public TimeSpan From { get; set; }

    [XmlIgnore]
    public TimeSpan To { get; set; }

    [XmlElement("From")]
    public string FromText { get => From.ToString(); set => From = TimeSpan.Parse(value); }

    [XmlElement("To")]
    public string ToText { get => To.ToString(); set => To = TimeSpan.Parse(value); }
}
