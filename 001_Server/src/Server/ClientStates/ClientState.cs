/*
 * Immutable snapshot of what one user's client environment last reported, including optional
 * stopwatch state. UpdatedUtcTime records when it was stored, and the container uses it to discard
 * entries older than an hour.
 */
using System;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ClientStates
{
    public class ClientState
    {
        public int UserId { get; private set; }
        public SystemEnvironment Environment { get; private set; }
        public StopwatchStateResource? StopwatchState { get; private set; }

        public DateTime UpdatedUtcTime { get; private set; }

        public ClientState(int userId, SystemEnvironment environment, StopwatchStateResource? stopwatchState, DateTime updatedUtcTime)
        {
            UserId = userId;
            Environment = environment;
            StopwatchState = stopwatchState;
            UpdatedUtcTime = updatedUtcTime;
        }
    }
}
