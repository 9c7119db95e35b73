/*
 * Describes, for XmlSerializer, the desktop client's XML deployment file whose root element is
 * ManicTimeSettings. Each class maps one element, and its properties map the child elements of the
 * same names.
 */
using System.Xml.Serialization;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>The desktop client's legacy XML deployment file.</summary>
[XmlRoot("ManicTimeSettings")]
public class ManicTimeSettings
{
    public ManicTimeSettingsUpgrade Upgrade { get; set; }

    /// <summary>
    /// Password and License each carry their text in a Value child element rather than as the
    /// element's own text.
    /// </summary>
    public ManicTimeSettingsValue Password { get; set; }

    public ManicTimeSettingsValue License { get; set; }

    public UserSettingsDto UserSettings { get; set; }

    public ManicTimeSettingsDataDirectory DataDirectory { get; set; }

    public ManicTimeSettingsTrayIcon TrayIcon { get; set; }

    /// <summary>
    /// Each server is written as a Server element inside the Servers element.
    /// </summary>
    [XmlArrayItem("Server")]
    public ManicTimeSettingsServer[] Servers { get; set; }

    public ManicTimeSettingsTimelinePublisher TimelinePublisher { get; set; }
}

public class ManicTimeSettingsUpgrade
{
    /// <summary>
    /// Nullable settings stay null when the file leaves the element out, so an absent setting can
    /// be told apart from one set to false or zero.
    /// </summary>
    public bool? Check { get; set; }
}

public class ManicTimeSettingsValue
{
    public string Value { get; set; }
}

public class ManicTimeSettingsDataDirectory
{
    public string Path { get; set; }
}

public class ManicTimeSettingsTrayIcon
{
    public bool? Show { get; set; }
}

public class ManicTimeSettingsTimelinePublisher
{
    public int? PublishInterval { get; set; }
}

public class UserSettingsDto
{
    public bool? AllowEdit { get; set; }

    public bool? AllowExit { get; set; }

    public bool? ComingFromAwayNotification { get; set; }

    public bool? EnableScreenshots { get; set; }

    public bool? AllowOffTheRecord { get; set; }

    public int? AwayWhenInactiveFor { get; set; }

    public bool? TrackPrivateBrowsing { get; set; }

    public TrackingListsDto TrackingLists { get; set; }

    public LegacyTrackingScheduleDto TrackingSchedule { get; set; }
}
