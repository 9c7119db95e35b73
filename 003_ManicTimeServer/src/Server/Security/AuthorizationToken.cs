namespace Oblatix.ManicTime.Server.Security;

/// <summary>The operations a request may do, on the server and on each team.</summary>
public class AuthorizationToken
{
    /// <summary>No user's rights apply: work the server does on its own, such as removing a deleted user's data.</summary>
    public static readonly AuthorizationToken NotSet = new(Enum.GetValues<Operation>().Where(o => o != Operation.ModifyNotAllowed));

    /// <summary>A request without a user.</summary>
    public static readonly AuthorizationToken None = new(Array.Empty<Operation>());

    private readonly HashSet<Operation> _operations;
    private readonly ILookup<Operation, int> _teamIdsByOperation;

    public AuthorizationToken(IEnumerable<Operation> operations, ILookup<Operation, int> teamIdsByOperation = null)
    {
        _operations = operations.ToHashSet();
        _teamIdsByOperation = teamIdsByOperation ?? Array.Empty<int>().ToLookup(_ => default(Operation));
    }

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException("Not allowed: " + operation);
    }

    /// <summary>The teams on which the operation is allowed.</summary>
    public int[] GetAuthorizedTeamIds(Operation operation) => _teamIdsByOperation[operation].ToArray();
}
