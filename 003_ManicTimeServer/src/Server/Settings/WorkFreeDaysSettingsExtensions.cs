/*
 * Turns each stored work-free day setting into a WorkFreeDay through WorkFreeDay.Create, keeping
 * their order; no settings give an empty array.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using System.Linq;

namespace Oblatix.ManicTime.Server.Settings;

public static class WorkFreeDaysSettingsExtensions
{
    public static WorkFreeDay[] GetWorkFreeDays(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.GetWorkFreeDaysSettings()
            .Select(WorkFreeDay.Create)
            .ToArray();
    }
}
