using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The folder that the server's files are served from: "fileServer.dir" in the settings, else a
/// "Files" folder in the data folder.
/// </summary>
public static class FileServer
{
    public static string? RootDir { get; private set; }

    public static void Initialize(GlobalAppSettings appSettings)
    {
        var snapshot = appSettings.GetSnapshot();
        RootDir = snapshot.Get<string>("fileServer.dir") ?? Path.Combine(snapshot.DataDir(), "Files");
    }
}
