using Oblatix.ManicTime.Server.ClientSettings.Dto;

internal static class LicenseSettingsChecker
{
    /// <summary>
    /// A blank license entry passes; an entry that LicenseKey.Parse cannot read is refused.
    /// </summary>
    public static void Check(ClientSettingsLicensingDto? licensing)
    {
        if (string.IsNullOrWhiteSpace(licensing?.License))
        {
            return;
        }

        try
        {
            LicenseKey.Parse(licensing.License);
        }
        catch (IndexOutOfRangeException e)
        {
            throw new InvalidOperationException("license-settings-invalid", e);
        }
    }
}
