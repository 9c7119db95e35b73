/*
 * Builds the flat settings object the web UI receives for the current user. Its values come from
 * one snapshot of the global app settings, combined with per-user facts and feature names that the
 * caller computes. The constructor does all the work. Several raw settings are turned into
 * UI-ready forms here: booleans for the clock format, decimal hours, license presence and theme,
 * and seconds for the required-presence window.
 */
using System;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General
{
    /// <summary>
    /// The controller serializes and hashes an instance of this class for its ETag, so any property
    /// added here also takes part in client cache validation.
    /// </summary>
    public class GeneralSettings
    {
        public GeneralSettings(GlobalAppSettings globalAppSettings, bool isOwnTrackerConnected, bool isOwnTagsTimeline, bool isAnyDataToShow,
                               ServerUser user, string[] features, IMultitenancySettings multitenancySettings)
        {
            // Every setting below is read from this one snapshot rather than from
            // globalAppSettings directly.
            var settings = globalAppSettings.GetSnapshot();
            var requiredPresenceSettings = settings.GetWorkTimeRequiredPresence();
            var expectedWorkHoursSettings = settings.GetWorkTimeExpectedWorkHours();
            var dayStartShift = settings.GetDayStartShift();

            ShiftDayStart = dayStartShift;
            FirstDayOfWeek = settings.GetGeneralFirstDayOfWeek();
            // True only for Format24; any other hour format becomes false.
            HourFormat24 = settings.GetDisplayHourFormat() == DisplayHourFormat.Format24;
            DecimalSeparator = settings.GetDisplayDecimalSeparator();
            DateFormat = settings.GetDisplayDateFormat();
            // True only when statistics time spans use the Decimal format.
            UseDecimalHourFormat = settings.GetDisplayStatisticsTimeSpanFormat() == TimeSpanFormat.Decimal;

            ExpectedUserWorkHoursEnabled = expectedWorkHoursSettings.Enabled;
            ExpectedUserWorkHours = expectedWorkHoursSettings.Hours;

            RequiredPresenceEnabled = requiredPresenceSettings.Enabled;
            RequiredPresenceFrom = requiredPresenceSettings.StartTimeOfDay;
            RequiredPresenceTo = requiredPresenceSettings.EndTimeOfDay;
            // Converts the presence window bounds to seconds with the day start shift applied,
            // using separate helpers for the start bound and the end bound.
            RequiredPresenceFromInSeconds = RequiredPresenceFrom.StartTimeSpanToSecondsWithDayStartShift(dayStartShift);
            RequiredPresenceToInSeconds = RequiredPresenceTo.EndTimeSpanToSecondsWithDayStartShift(dayStartShift);

            CustomCategoriesEnabled = settings.GetGeneralCustomCategoriesEnabled();
            IsOwnTrackerConnected = isOwnTrackerConnected;
            IsOwnTagsTimeline = isOwnTagsTimeline;
            IsAnyDataToShow = isAnyDataToShow;
            NoDataModalClosed = settings.GetNoDataModalClosed();
            // Multitenancy comes from its own settings object, not from the app settings snapshot.
            MultitenancyEnabled = multitenancySettings.Enabled;
            Screenshots = new GeneralScreenshotsSettings(settings.GetScreenshotsSettings().Enabled);

            IsDemoMode = settings.DemoEnabled();
            AuthenticationType = settings.AuthenticationType();
            UserDisplayName = user.DisplayName;
            Username = user.Username;
            UserId = user.UserId;
            // Counts as licensed when the deserialized global client settings hold a non-null
            // Licensing.License; a missing Licensing section yields false through the
            // null-conditional.
            IsLicense = settings.GetClientSettings().DeserializeGlobal().Licensing?.License != null;
            Language = settings.GetDisplayLanguage();
            CsvDelimiter = settings.GetExportCsvDelimiter();
            ExportDateFormat = settings.GetExportDateTimeFormat().ToString();
            // Three-state value: null when no theme is stored, true for Dark, and false for any
            // other stored theme.
            DarkTheme = settings.GetTheme().HasValue ? settings.GetTheme() == Themes.Dark : null;
            // When no day view settings are stored, this falls back to untagged timeline selection
            // with a one-minute snap.
            DayViewSettings = settings.GetDayViewSettings() ?? new DayViewSettings { TimelineSelectionType = TimelineSelectionType.Untagged, TimeSnapInMinutes = 1 };
            IsLeaveApprovalRequired = settings.GetLeaveApprovalRequired();

            TimeZone = settings.GetGeneralTimeZoneId();
            AnnualLeaveAllowanceEnabled = settings.GetAnnualLeaveAllowanceEnabled();
            
            Features = features;
        }
        public bool ExpectedUserWorkHoursEnabled { get; }
        public double ExpectedUserWorkHours { get; }
        public bool RequiredPresenceEnabled { get; }
        public TimeSpan RequiredPresenceFrom { get; }
        public TimeSpan RequiredPresenceTo { get; }
        public int RequiredPresenceFromInSeconds { get; }
        public int RequiredPresenceToInSeconds { get; }
        public bool HourFormat24 { get; }
        public string DecimalSeparator { get;  }
        public string DateFormat { get; }
        public bool UseDecimalHourFormat { get; }
        public bool CustomCategoriesEnabled { get; }
        public GeneralScreenshotsSettings Screenshots { get; }
        public bool IsOwnTrackerConnected { get; }
        public bool IsOwnTagsTimeline { get; }
        public bool IsAnyDataToShow { get; }
        public bool MultitenancyEnabled { get; }
        public bool IsDemoMode { get; }
        public string AuthenticationType { get; }
        public string ChangeEmailUrl { get; }
        public string ChangePasswordUrl { get; }
        /// <summary>
        /// Language and the properties after it have public setters, so they can still be changed
        /// after construction; the earlier properties are get-only.
        /// </summary>
        public string Language { get; set; }
        public string UserDisplayName { get; }
        public string Username { get; }
        public int UserId { get; }
        public string CsvDelimiter { get; set; }
        public string ExportDateFormat { get; set; }
        public bool? DarkTheme { get; set; }
        public bool NoDataModalClosed { get; set; }
        public DayViewSettings DayViewSettings { get; set; }
        public bool IsLeaveApprovalRequired { get; set; }
        public string TimeZone { get; set; }
        public bool AnnualLeaveAllowanceEnabled { get; set; }
        public string[] Features { get; set; }
        public DayStartShift ShiftDayStart { get; }
        public DayOfWeek FirstDayOfWeek { get; }
        public bool IsLicense { get; }
    }
}
