using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings.Snapshots;

public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// The client deployment content kept in the settings; null when there is none.
    /// </summary>
    public static DeploymentFileDto? GetDeploymentContent(IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<DeploymentFileDto>("deploymentContent");
    }
}
