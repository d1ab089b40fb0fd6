namespace Oblatix.ManicTime.Shared.Users;

public record UserDetails(string? Name, string? Email);

/// <summary>
/// Where a user comes from: its type and key identify it.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string? Username { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// A built-in user, with what a change of its password or lock needs; its key is its lower-case
/// name.
/// </summary>
public class ManicTimeUser(string username, string? displayName = null, string? password = null,
    string? token = null, string? cookieSecret = null,
    string? lockSecret = null, string? passwordResetSecret = null) : IUserSource
{
    public string UserType => "ManicTime";

    public string UserKey => Username.ToLowerInvariant();

    public string Username { get; } = username;

    public string? DisplayName { get; } = displayName;

    public string? Password { get; } = password;

    public string? Token { get; } = token;

    public string? CookieSecret { get; } = cookieSecret;

    public string? LockSecret { get; } = lockSecret;

    public string? PasswordResetSecret { get; } = passwordResetSecret;

    public DateTime? PasswordResetDate { get; init; }

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult<UserDetails?>(new UserDetails(DisplayName ?? Username, null));
    }
}

public class GetOrCreateUserResult(ServerUser serverUser, bool isUserCreated)
{
    public ServerUser ServerUser { get; } = serverUser;

    public bool IsUserCreated { get; } = isUserCreated;
}

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}

public class UserNotFoundException() : Exception("User not found.");
