/*
 * Two forms of a required-presence window: fixed start and end times of day, and a nullable form
 * used by per-owner custom work time settings.
 */
using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Settings;

public class RequiredPresenceSettings
{
	public bool Enabled { get; set; }
	public TimeSpan StartTimeOfDay { get; set; }
	public TimeSpan EndTimeOfDay { get; set; }
}

public class NullableRequiredPresenceSettings
{
	public bool Enabled { get; set; }
	public TimeSpan? StartTimeOfDay { get; set; }
	public TimeSpan? EndTimeOfDay { get; set; }

}
