namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user. It is never changed in place: each change gives a changed copy to save.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }

    public string UserType { get; init; } = "";

    public string UserKey { get; init; } = "";

    public string Username { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string? Email { get; init; }

    /// <summary>
    /// An archived user holds no seat.
    /// </summary>
    public bool Archived { get; init; }

    public bool Deleted { get; init; }

    public string? PasswordHash { get; init; }

    public string? Token { get; init; }

    public string? CookieSecret { get; init; }

    /// <summary>
    /// A locked user has a lock secret and cannot sign in until unlocked with it.
    /// </summary>
    public string? LockSecret { get; init; }

    public string? PasswordResetSecret { get; init; }

    public DateTime? PasswordResetDate { get; init; }

    public int? PrimaryTeamId { get; init; }

    public string? MailError { get; init; }

    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string? email)
    {
        return new ServerUser { UserType = userType, UserKey = userKey, Username = username, DisplayName = name, Email = email };
    }

    /// <summary>
    /// A null email keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string name, string userKey, string? email)
    {
        return this with { Username = username, DisplayName = name, UserKey = userKey, Email = email ?? Email };
    }

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser Unlock(string passwordHash, string token, string cookieSecret)
    {
        return this with { LockSecret = null, PasswordHash = passwordHash, Token = token, CookieSecret = cookieSecret };
    }

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
    {
        return this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };
    }

    /// <summary>
    /// The new password, token and cookie secret; the pending reset is cleared.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string? token, string? cookieSecret)
    {
        return RemoveResetPassword() with { PasswordHash = passwordHash, Token = token, CookieSecret = cookieSecret };
    }

    public ServerUser ResetPasswordHard(string passwordHash, string? token, string? cookieSecret) => ResetPassword(passwordHash, token, cookieSecret);

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };
}
