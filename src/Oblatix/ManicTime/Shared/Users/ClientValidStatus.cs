namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Whether a client's user name and password can sign in.
/// </summary>
public enum ClientValidStatus
{
    Valid,
    Invalid,
    Locked,
}
