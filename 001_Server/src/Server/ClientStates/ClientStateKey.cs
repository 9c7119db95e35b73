/*
 * Dictionary key that pairs a user id with an environment id and compares by value, so a newly
 * built key finds an existing entry.
 */
namespace Oblatix.ManicTime.Server.ClientStates
{
    public class ClientStateKey
    {
        public int UserId { get; }
        public string? EnvironmentId { get; }

        public ClientStateKey(int userId, string? environmentId)
        {
            UserId = userId;
            EnvironmentId = environmentId;
        }

        public override bool Equals(object obj)
            => Equals(obj as ClientStateKey);

        public override int GetHashCode()
            => UserId * 397 ^ (EnvironmentId?.GetHashCode() ?? 0);

        protected bool Equals(ClientStateKey? other)
            => other != null && UserId == other.UserId && string.Equals(EnvironmentId, other.EnvironmentId);
    }
}
