using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Salted password hashes, by ASP.NET Core Identity's hasher.
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(this, password);

    public bool VerifyPassword(string passwordHash, string password)
    {
        return _hasher.VerifyHashedPassword(this, passwordHash, password) != PasswordVerificationResult.Failed;
    }
}
