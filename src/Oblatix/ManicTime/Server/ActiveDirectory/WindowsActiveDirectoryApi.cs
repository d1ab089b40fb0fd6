using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

/// <summary>
/// The directory of the Windows domain; the server registers it on Windows only.
/// </summary>
public interface IActiveDirectoryApi
{
}

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
}
