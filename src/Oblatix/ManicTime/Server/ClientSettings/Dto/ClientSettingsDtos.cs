using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings handed to clients; Global is a JSON object of dynamic entries.
/// </summary>
public record ClientSettings(string? Global);

public class ClientSettingsGlobalDto
{
    [JsonProperty("license-settings-key")]
    public ClientSettingsLicensingDto? Licensing { get; set; }
}

public class ClientSettingsLicensingDto
{
    public string? License { get; set; }
}
