/*
 * Tests that the container wires the license services together, and how license keys are saved and
 * hashed.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class LicenseTests
{
    [Fact]
    public void Container_joins_the_license_services_and_no_stored_license_gives_no_status()
    {
        using var container = TestContainer.Create();
        // LicenseClient is expected to resolve to LicenseService.
        Assert.IsType<LicenseService>(container.GetRequiredService<LicenseClient>());
        Assert.NotNull(container.GetRequiredService<FileLicenseProvider>());
        Assert.NotNull(container.GetRequiredService<LicenseUpdater>());

        // With no stored license, the status is null.
        Assert.Null(container.GetRequiredService<LicenseStatusProvider>().GetLicenseStatus());
    }

    [Fact]
    public async Task Saving_the_trial_key_stops_at_the_hidden_string_table_and_leaves_the_settings()
    {
        using var container = TestContainer.Create();
        var settings = container.GetRequiredService<GlobalAppSettings>();
        using (var updater = await settings.GetUpdaterAsync())
        {
            // Committing a setting first makes settings.json exist, so its text can be compared
            // afterward.
            updater.Set("authenticationType", "ManicTime");
            await updater.CommitAsync();
        }

        var settingsFile = Path.Combine(settings.GetSnapshot().DataDir(), "settings.json");
        var before = File.ReadAllText(settingsFile);

        var error = await Assert.ThrowsAsync<NotSupportedException>(
            () => container.GetRequiredService<LicenseUpdater>().UpdateLicenseAsync(LicenseKey.Empty));

        // The exception message is expected to contain this exact text.
        Assert.Contains("31465", error.Message);
        // The failed save must leave the text of settings.json unchanged.
        Assert.Equal(before, File.ReadAllText(settingsFile));
    }

    [Fact]
    public void License_key_hash_is_stable_for_a_key_and_differs_between_keys()
    {
        var hash = LicenseKeyHashGenerator.GenerateHash("key-1");

        Assert.Equal(hash, LicenseKeyHashGenerator.GenerateHash("key-1"));
        Assert.NotEqual(hash, LicenseKeyHashGenerator.GenerateHash("key-2"));
        // The hash is Base64 text of 16 bytes.
        Assert.Equal(16, Convert.FromBase64String(hash).Length);
    }
}
