namespace Oblatix.ManicTime.Server.Security;

/// <summary>The operations a request may do.</summary>
public class AuthorizationToken
{
    public static readonly AuthorizationToken NotSet = new(Array.Empty<Operation>());

    private readonly HashSet<Operation> _operations;

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        _operations = operations.ToHashSet();
    }

    public bool IsAuthorized(Operation operation) => _operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException("Not allowed: " + operation);
    }
}
