/*
 * Looks up Windows accounts by user name or by security identifier, on Windows only.
 */
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
    [SupportedOSPlatform("windows")]
    WindowsUser? Find(string username);

    [SupportedOSPlatform("windows")]
    WindowsUser? FindBySecurityId(string securityIdentifier);
}
