using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Where and how long screenshots are kept: a null Dir is the default folder, a null storage
/// provider the default provider, a null KeepDays no limit. IsCustomized tells that an
/// administrator saved them.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? StorageProviderName, int? KeepDays, bool IsCustomized);

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<ScreenshotsSettings>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);
    }

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings screenshotsSettings)
    {
        updater.Set(Key, screenshotsSettings);
    }

    /// <summary>
    /// Changes only whether screenshots are taken; the rest is kept.
    /// </summary>
    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled)
    {
        updater.SetScreenshotsSettings(updater.GetScreenshotsSettings() with { Enabled = enabled });
    }
}
