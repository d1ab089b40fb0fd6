using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public const string ServiceName = "ServerService";

    /// <summary>
    /// A service starts in the system folder; relative paths are taken from the program's folder
    /// instead.
    /// </summary>
    public static void Initialize(GlobalAppSettings appSettings)
    {
        if (!Environment.UserInteractive)
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }
    }
}
