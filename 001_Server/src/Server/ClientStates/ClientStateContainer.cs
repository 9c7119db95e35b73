/*
 * Keeps the latest reported state for each user and client environment in a concurrent dictionary,
 * and each Set overwrites the previous entry. Every read first drops entries that have not been
 * refreshed for over an hour, so reads skip stale states.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ClientStates
{
    public class ClientStateContainer
    {
        readonly ConcurrentDictionary<ClientStateKey, ClientState> _clientStates = new();

        public void Set(int userId, SystemEnvironment environment, StopwatchStateResource? stopwatchState)
        {
            var key = new ClientStateKey(userId, environment.EnvironmentId);
            // Timestamped with the server's UTC clock at the moment it is stored, not with any
            // client time.
            var clientState = new ClientState(userId, environment, stopwatchState, DateTime.UtcNow);
            _clientStates[key] = clientState;
        }

        public void Clear() => _clientStates.Clear();

        public IEnumerable<ClientState> GetAll()
        {
            RemoveOld();
            return _clientStates.Values;
        }

        public ClientState? Get(int ownerId, string environmentId)
        {
            RemoveOld();
            return _clientStates.GetValueOrDefault(new ClientStateKey(ownerId, environmentId));
        }

        void RemoveOld()
        {
            var currentUtcTime = DateTime.UtcNow;
            // Uses strictly more than one hour, so a state updated exactly 60 minutes ago is kept.
            _clientStates.RemoveRange(_clientStates.Where(ct => currentUtcTime - ct.Value.UpdatedUtcTime > TimeSpan.FromHours(1)));
        }
    }
}
