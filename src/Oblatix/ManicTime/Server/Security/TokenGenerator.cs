namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// A dependency of the user service that none of its members calls.
/// </summary>
public class TokenGenerator
{
}
