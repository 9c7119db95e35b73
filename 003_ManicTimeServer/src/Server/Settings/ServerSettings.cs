/*
 * Defines the server-wide settings object and the per-owner work time overrides it carries.
 * ServerSettings gathers display formats, the day start shift, expected work hours, the required
 * presence window, mailing, active time, password rules and screenshot options. Some of its
 * defaults come from the current culture. Its copy constructor rebuilds nested settings through
 * their own copy constructors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Settings
{
	/// <summary>
	/// Per-owner override of required presence and expected work hours; both parts are null until
	/// assigned.
	/// </summary>
	public class CustomWorkTimeSettings
	{
		public int OwnerId { get; set; }
		public NullableRequiredPresenceSettings RequiredPresence { get; set; }
		public NullableExpectedWorkHoursSettings ExpectedWorkHours { get; set; }
		
		public CustomWorkTimeSettings()
		{
			RequiredPresence = null;
			ExpectedWorkHours = null;
		}

		/// <summary>
		/// Shallow copy: the new instance refers to the same RequiredPresence and ExpectedWorkHours
		/// objects, so changing a field inside them also changes the original.
		/// </summary>
		public CustomWorkTimeSettings(CustomWorkTimeSettings orig)
		{
			OwnerId = orig.OwnerId;
			RequiredPresence = orig.RequiredPresence;
			ExpectedWorkHours = orig.ExpectedWorkHours;
		}
	}

	/// <summary>
	/// Flat form of an owner's work time settings, with an owner type and a separate type value for
	/// each of the expected hours and required presence parts.
	/// </summary>
	public class CustomWorkTimeSettingsDto
	{
		public int OwnerId { get; set; }
		public CustomWorkTimeSettingsOwnerType OwnerType { get; set; }
		public CustomWorkTimeSetingsType ExpectedUserWorkHoursType { get; set; }
		public double? ExpectedUserWorkHours { get; set; }
		
		public CustomWorkTimeSetingsType RequiredPresenceType { get; set; }
		public TimeSpan? RequiredPresenceFrom { get; set; }
		public TimeSpan? RequiredPresenceTo { get; set; }
	}

	public class ServerSettings
	{
		public DateTime? MigratedUtcDate { get; set; }
		public string ServerUrl { get; set; }
		public bool SendErrorReports { get; set; }
		public DayStartShift ShiftDayStart { get; set; }
		public DayOfWeek FirstDayOfWeek { get; set; }
		public bool HourFormat24 { get; set; }
		public string DecimalSeparator { get; set; }
		public string DateFormat { get; set; }

		public bool UseDecimalHourFormat { get; set; }

		public bool ExpectedUserWorkHoursEnabled { get; set; }
		public double ExpectedUserWorkHours { get; set; }
		public bool RequiredPresenceEnabled { get; set; }
		public TimeSpan RequiredPresenceFrom { get; set; }
		public TimeSpan RequiredPresenceTo { get; set; }

		public TimeSpan MinRepublishTime { get; set; }
		public int DefaultRoleId { get; set; }
		public ServerMailingSettings MailingSettings { get; set; }
		public ServerActiveTimeSettings ActiveTimeSettings { get; set; }

		public List<CustomWorkTimeSettings> CustomWorkTimeSettings { get; set; }

		/// <summary>
		/// Required presence start in whole seconds, after passing it through TimeShiftHelper with
		/// the day start shift; Convert.ToInt32 rounds the double TotalSeconds to the nearest
		/// integer.
		/// </summary>
		public int RequiredPresenceFromInSeconds => Convert.ToInt32(TimeShiftHelper.AsShiftedStartTime(RequiredPresenceFrom, ShiftDayStart).TotalSeconds);
		public int RequiredPresenceToInSeconds => Convert.ToInt32(TimeShiftHelper.AsShiftedEndTime(RequiredPresenceTo, ShiftDayStart).TotalSeconds);
		/// <summary>
		/// Expected hours in seconds: the default 8 gives 8 × 3600 = 28800, and 7.5 gives 27000.
		/// </summary>
		public int ExpectedUserWorkHoursInSeconds => Convert.ToInt32(TimeSpan.FromHours(ExpectedUserWorkHours).TotalSeconds);

		public string Setup { get; set; }
		public bool CustomCategoriesEnabled { get; set; }
		public int MinPasswordLength { get; set; }
		public int MinPasswordCharacterGroups { get; set; }

		public ServerScreenshotsSettings Screenshots { get; set; }
		public ServerSettings()
		{
			SendErrorReports = true;
			ShiftDayStart = DayStartShift.Zero;
			FirstDayOfWeek = DayOfWeek.Monday;
			// True when the culture's short time pattern uses the 24-hour H specifier, so "HH:mm"
			// gives true and "h:mm tt" gives false. Both this value and the decimal separator
			// depend on the culture of the thread that creates the instance.
			HourFormat24 = DateTimeFormatInfo.CurrentInfo.ShortTimePattern.Contains("H");
			DecimalSeparator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
			UseDecimalHourFormat = true;
			ExpectedUserWorkHoursEnabled = true;
			ExpectedUserWorkHours = 8;
			RequiredPresenceEnabled = true;
			RequiredPresenceFrom = new TimeSpan(09, 30, 00);
			RequiredPresenceTo = new TimeSpan(15, 30, 00);
			MinRepublishTime = TimeSpan.FromHours(12);
			DefaultRoleId = ServerRole.RegularUser.ServerRoleId;
			MailingSettings = new ServerMailingSettings();
			ActiveTimeSettings = new ServerActiveTimeSettings();

			CustomWorkTimeSettings = new List<CustomWorkTimeSettings>();
			
			Setup = null;
			CustomCategoriesEnabled = false;
			MinPasswordLength = 8;
			MinPasswordCharacterGroups = 2;

			Screenshots = new ServerScreenshotsSettings();
		}


		/// <summary>
		/// Mailing, active time and screenshot settings are rebuilt through their copy
		/// constructors, which read the original's members directly, so the original must have
		/// non-null values for all three.
		/// </summary>
		public ServerSettings(ServerSettings orig)
		{
			ServerUrl = orig.ServerUrl;
			SendErrorReports = orig.SendErrorReports;
			ShiftDayStart = orig.ShiftDayStart;
			FirstDayOfWeek = orig.FirstDayOfWeek;
			HourFormat24 = orig.HourFormat24;
			DateFormat = orig.DateFormat;
			DecimalSeparator = orig.DecimalSeparator;
			UseDecimalHourFormat = orig.UseDecimalHourFormat;
			ExpectedUserWorkHoursEnabled = orig.ExpectedUserWorkHoursEnabled;
			ExpectedUserWorkHours = orig.ExpectedUserWorkHours;
			RequiredPresenceEnabled = orig.RequiredPresenceEnabled;
			RequiredPresenceFrom = orig.RequiredPresenceFrom;
			RequiredPresenceTo = orig.RequiredPresenceTo;
			MinRepublishTime = orig.MinRepublishTime;
			DefaultRoleId = orig.DefaultRoleId;
			MailingSettings = new ServerMailingSettings(orig.MailingSettings);
			ActiveTimeSettings = new ServerActiveTimeSettings(orig.ActiveTimeSettings);
			// A null list in the original stays null; otherwise each entry is copied, though those
			// copies still share their inner objects with the original.
			CustomWorkTimeSettings = orig.CustomWorkTimeSettings?.Select(a => new CustomWorkTimeSettings(a))
				.ToList();
			Setup = orig.Setup; 
			CustomCategoriesEnabled = orig.CustomCategoriesEnabled;
			MinPasswordLength = orig.MinPasswordLength;
			MinPasswordCharacterGroups = orig.MinPasswordCharacterGroups;

			Screenshots = new ServerScreenshotsSettings(orig.Screenshots);
		}
	}
}
