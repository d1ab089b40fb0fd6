/*
 * Reads and writes the client settings kept under the "clientSettings" app setting.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class ClientSettingsAppSettingsExtensions
{
    public static ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        // With nothing stored, readers get settings whose Global is null, never a null result.
        return snapshot.Get<ClientSettings>("clientSettings") ?? new ClientSettings(Global: null);
    }

    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettings clientSettings)
    {
        updater.Set("clientSettings", clientSettings);
    }
}
