/*
 * Validates a license key and stores it in the global client settings. Online keys are first
 * checked through the license client, and the method throws if validation returns null. The
 * formatted key is then wrapped in a licensing DTO and passed through the settings checker. It is
 * then written under a fixed key into the global dynamic settings through a scoped updater, and
 * only the final commit applies the change.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseUpdater
{
	private readonly GlobalAppSettings _settings;
	private readonly LicenseClient _licenseClient;

	public LicenseUpdater(GlobalAppSettings settings, LicenseClient licenseClient)
	{
		_settings = settings;
		_licenseClient = licenseClient;
	}

	public async Task UpdateLicenseAsync(LicenseKey license, CancellationToken cancellationToken = default)
	{
		// Only online keys are checked with the license client; any other kind goes straight to
		// being stored.
		if (license.Kind == LicenseKeyKind.Online)
		{
			LicenseOptions options = _licenseClient.ValidateLicense(license.Feature, license.Value);
			if (options == null)
			{
				throw new InvalidOperationException("license-validation-error");
			}
		}
		ClientSettingsLicensingDto licensing = new ClientSettingsLicensingDto();
		licensing.License = license.FormatKey();
		LicenseSettingsChecker.Check(licensing);
		using IGlobalAppSettingsUpdater globalAppSettingsUpdater = await _settings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		var clientSettings = globalAppSettingsUpdater.GetClientSettings();
		globalAppSettingsUpdater.SetClientSettings(clientSettings with
		{
			Global = new DynamicSettings(clientSettings.Global).Update("license-settings-key", licensing).Serialize()
		});
		await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
	}
}
