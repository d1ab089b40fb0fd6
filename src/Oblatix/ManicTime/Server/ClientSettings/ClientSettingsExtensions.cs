using Newtonsoft.Json;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.ClientSettings;

public static class ClientSettingsExtensions
{
    /// <summary>
    /// The dynamic entries of Global, or null when there are none.
    /// </summary>
    public static ClientSettingsGlobalDto? DeserializeGlobal(this Dto.ClientSettings clientSettings)
    {
        return clientSettings.Global == null ? null : JsonConvert.DeserializeObject<ClientSettingsGlobalDto>(clientSettings.Global);
    }
}
