using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Security;

public enum Operation
{
    Administrate,
    ManageSettings,
    SetupPosting,
    ViewOtherUsersReports,
    Write,
}

/// <summary>
/// The operations the signed-in user may run.
/// </summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    public static readonly AuthorizationToken Empty = new(new HashSet<Operation>());

    public bool IsAuthorized(Operation operation) => operations.Contains(operation);

    /// <summary>
    /// Throws UnauthorizedAccessException, which a request answers with 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
        }
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserAccessor
{
    ServerUser User { get; }
}
