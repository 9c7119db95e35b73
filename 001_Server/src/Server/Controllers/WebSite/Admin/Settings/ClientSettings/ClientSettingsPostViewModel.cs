/*
 * Receives the posted form of one client settings group: its Enabled state, Guid, Name and users,
 * followed by the settings themselves as public fields with no logic. Many settings are paired
 * with a boolean whose name adds an Override suffix. Others stand alone, such as the publish flags
 * and the feature switches. Field names and types are what model binding and any later mapping
 * code see, so renaming or retyping one changes what a post must contain.
 */
using System;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.ClientSettings;

public class ClientSettingsPostViewModel
{
    /// <summary>
    /// Nullable, so a post with no Enabled value stays null instead of becoming false.
    /// </summary>
    public bool? Enabled;
    /// <summary>
    /// The null! initializer only silences nullable warnings. The field stays null until a binder
    /// or caller fills it, and the same holds for every string and array set this way below.
    /// </summary>
    public string Guid = null!;
    public string Name = null!;

    /// <summary>
    /// Posted user entries are plain strings; the type enforces no format.
    /// </summary>
    public string[] Users = null!;

    public bool UserCanChangePublishSettings;
    public bool PublishTagTimeline;
    public bool PublishAutoTagTimeline;
    public bool PublishComputerUsageTimeline;
    public bool PublishApplicationsTimeline;
    public bool PublishDocumentsTimeline;
    public bool PublishScreenshotsOverride;
    public bool PublishScreenshots;
    public bool UserCanChangePublishScreenshotsSetting;
    public bool BlurScreenshots;
    public bool PublishLocations;
    public bool PublishPhoneCalls;
    /// <summary>
    /// Tags and PublishInterval are plain strings, so any parsing happens where this model is
    /// consumed.
    /// </summary>
    public string Tags = null!;
    public string PublishInterval = null!;

    public bool AllowSyncPause;
    public bool AllowDeleteTrackedDataAndScreenshots;
    public bool AllowUserSettingsEdit;
    public bool AllowUserOffTheRecord;
    public int AwayWhenInactiveFor;
    public bool ShowAwayView;
    public bool ShowAwayViewOverride;

    public bool EnableScreenshots;
    public bool EnableScreenshotsOverride;

    public bool TrackPrivateBrowsing;
    public bool TrackPrivateBrowsingOverride;

    public bool TrackingScheduleOverride;
    /// <summary>
    /// The schedule fields are nullable and kept as strings, so weekdays and times arrive unparsed
    /// and may be absent.
    /// </summary>
    public string[]? TrackingScheduleWeekdays;
    public string? TrackingScheduleFrom;
    public string? TrackingScheduleTo;

    public bool ApplicationTrackingOverride;
    public string ApplicationTracking = null!;
    public string ApplicationsList = null!;
    public bool WebsiteTrackingOverride;
    public string WebSiteTracking = null!;
    public string WebSitesList = null!;
    public bool DocumentTrackingOverride;
    public string DocumentTracking = null!;
    public string DocumentsList = null!;
    public bool TitleTrackingOverride;
    public string TitleTracking = null!;
    public string TitlesList = null!;

    public bool CheckForNewVersion;
    public bool CheckForNewVersionOverride;
    public bool PasswordOverride;
    /// <summary>
    /// Password is nullable, unlike most strings here, and travels with a separate UpdatePassword
    /// flag and a PasswordOverride flag.
    /// </summary>
    public string? Password;
    public bool UpdatePassword;
    public bool KeepUiRunningWhenClosed;
    public bool KeepUiRunningWhenClosedOverride;
    public bool AlwaysRunMinimized;
    public bool AlwaysRunMinimizedOverride;
    public bool StartWhenWindowsStarts;
    public bool StartWhenWindowsStartsOverride;
    public bool ProcessMonitorEnabled;
    public bool ProcessMonitorEnabledOverride;
    /// <summary>
    /// Uses the System.DayOfWeek enum, while the DayOfWeek field further down is a nullable int.
    /// </summary>
    public DayOfWeek FirstDayOfWeek;
    public bool FirstDayOfWeekOverride;
    public int DayStartShift;
    public bool DayStartShiftOverride;
    public bool TrackAwayWithIdleTimeOverride;
    public bool TrackAwayWithIdleTime;
    public bool TreatSoundAsActive;
    public bool TrackWindowTitles;
    public bool TrackWindowTitlesOverride;
    public int MinActivityDuration;
    public bool MinActivityDurationOverride;
    public bool TrackFavicons;
    public bool TrackFaviconsOverride;
    public bool ShowAwayViewIfStopwatchIsRunning;
    public bool ShowAwayViewIfStopwatchIsRunningOverride;
    public bool ShowAwayViewAlwaysAfterUnlock;
    public bool ShowAwayViewAlwaysAfterUnlockOverride;
    public bool ShowTrayIcon;
    public bool ShowTrayIconOverride;
    public bool LoginRequired;
    public bool LoginRequiredOverride;
    /// <summary>
    /// ReminderInterval, like the other int settings here, carries no unit or range in this type.
    /// </summary>
    public int ReminderInterval;
    public bool ReminderIntervalOverride;
    public TrackOnClose TrackOnClose;
    public bool TrackOnCloseOverride;
    public LockOnClose LockOnClose;
    public bool LockOnCloseOverride;
    public bool TooltipDisplay;
    public bool TooltipDisplayOverride;

    public ClientSettingsScreenCaptureMode CaptureMode;
    public bool CaptureModeOverride;
    public ClientSettingsScreenshotsImageFormat Format;
    public bool FormatOverride;
    public int ResolutionScale;
    public bool ResolutionScaleOverride;
    public int Interval;
    public bool IntervalOverride;
    public int Quality;
    public bool QualityOverride;
    public bool DoNotObserveApplicationChange;
    public bool DoNotObserveApplicationChangeOverride;
    public int MaxEnvironmentDirSize;
    public bool MaxEnvironmentDirSizeOverride;
    public string ScreenshotsDir = null!;
    public bool ScreenshotsDirOverride;
    public int KeepDays;
    public bool KeepDaysOverride;
    public bool ScreenshotsTrackingOverride;
    public string ScreenshotsTracking = null!;
    public string ScreenshotList = null!;

    public bool EnableBackup;
    public bool EnableBackupOverride;

    public bool DailyBackup;
    /// <summary>
    /// This is a nullable int named like the enum type, and null means no day was posted. Type
    /// positions such as FirstDayOfWeek still resolve to System.DayOfWeek.
    /// </summary>
    public int? DayOfWeek;
    /// <summary>
    /// Two separate TimeSpan values are posted alongside DailyBackup and DayOfWeek.
    /// </summary>
    public TimeSpan TimeOfDay;
    public TimeSpan TimeOfWeek;
    public bool BackupScheduleOverride;

    public string FileName = null!;
    public bool FileNameOverride;
    public string Folder = null!;
    public bool FolderOverride;

    public bool BackupFeatureOverride;

    /// <summary>
    /// These feature switches have no matching Override flag.
    /// </summary>
    public bool ReportsDatabaseFeatureEnabled;
    public bool ScreenshotsFeatureEnabled;

    public bool KeepCountOverride;
    /// <summary>
    /// KeepCount is an int posted together with the KeepCountAll flag.
    /// </summary>
    public int KeepCount;
    public bool KeepCountAll;

    public ExportDateTimeFormat ExportDateTimeFormat;
    public bool ExportDateTimeFormatOverride;

    public TimeSpanFormat DaySummaryTimeSpanFormat;
    public bool DaySummaryTimeSpanFormatOverride;
    public TimeSpanFormat StatisticsTimeSpanFormat;
    public bool StatisticsTimeSpanFormatOverride;
    public bool ShowOvernightInactivityOverride;
    public bool ShowOvernightInactivity;
    public bool SnapPeriodOverride;
    public int SnapPeriod;
    public bool ThemeOverride;
    public Themes Theme;
    public bool RememberZoomRangeOverride;
    public bool RememberZoomRange;
    public bool ProxyAuthenticationOverride;

    public bool ProxyAuthenticationEnable;
    public string? ProxyAuthenticationUsername;
    /// <summary>
    /// Like Password, the proxy password is nullable and comes with its own update flag.
    /// </summary>
    public string? ProxyAuthenticationPassword;
    public bool UpdateProxyAuthenticationPassword;
    public bool ShowNotesOnSummaryOverride;
    public bool ShowNotesOnSummary;
    public bool StopStopwatchOnAppExitOverride;
    public bool StopStopwatchOnAppExit;
    public bool DefaultBillableOverride;
    public bool DefaultBillable;
    public bool RecentTagsCountOverride;
    public int RecentTagsCount;
    public bool ShowNotesOnRecentTagsOverride;
    public bool ShowNotesOnRecentTags;
    public bool TagConflictStrategyOverride;
    public TagConflictStrategy TagConflictStrategy;
}
