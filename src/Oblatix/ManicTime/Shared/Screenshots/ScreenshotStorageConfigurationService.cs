/*
 * Process-wide name of the screenshot storage provider, "LocalDisk" until changed.
 */
namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    public static string DefaultProviderName { get; set; } = "LocalDisk";
}
