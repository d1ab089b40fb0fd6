/*
 * Reads the license string from the global client settings, parses it and turns it into license
 * information. An unlimited key yields a fixed result. A standard key's feature and value go to
 * the license client for validation and are combined with the options it returns. A null result
 * means there is no key or validation returned nothing.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Helper class for getting license information
/// </summary>
internal class LicenseStatusProvider
{
  private readonly GlobalAppSettings globalAppSettings;
  private readonly LicenseClient licenseReader;

  #region public methods

  public LicenseStatusProvider
  (
    GlobalAppSettings globalAppSettings,
    LicenseClient licenseReader
  )
  {
    this.globalAppSettings = globalAppSettings;
    this.licenseReader = licenseReader;
  }

  /// <summary>
  /// Tries to load license.
  /// </summary>
  public LicenseInfo? GetLicenseStatus()
  {
    // Settings come from the global scope snapshot; if the settings or their licensing section are
    // null, the license text passed to Parse is null, so the method returns null.
    var settings = this.globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
    var licensing = settings?.Licensing;
    LicenseSettingsChecker.Check(licensing);
    LicenseKey? licenseKeyFromSettings = LicenseKey.Parse(licensing?.License);
    if (licenseKeyFromSettings == null)
    {
      return null;
    }

    if (licenseKeyFromSettings.Kind == LicenseKeyKind.Unlimited)
    {
      return LicenseInfo.Unlimited;
    }

    LicenseOptions? licenseOptionsFromLicenseReader = this.licenseReader.ValidateLicense(
      licenseKeyFromSettings.Feature,
      licenseKeyFromSettings.Value);
    if (licenseOptionsFromLicenseReader == null)
    {
      return null;
    }

    return new LicenseInfo(licenseKeyFromSettings, licenseOptionsFromLicenseReader);
  }
  #endregion
}
