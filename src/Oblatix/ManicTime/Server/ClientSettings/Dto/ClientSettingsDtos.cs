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

/// <summary>
/// The settings file handed to clients at deployment; Global holds dynamic entries as the
/// client settings' Global does.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    public string? Global { get; set; }

    /// <summary>
    /// "forbid": the client keeps the hidden settings it has, such as the password.
    /// </summary>
    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }
}
