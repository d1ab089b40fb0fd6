using Oblatix.ManicTime.Server.ClientSettings;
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

    /// <summary>
    /// The global vars of a deployment file pass the same check as the licensing entry of the
    /// settings; a missing file or Global passes. Without throwOnError a refused entry gives
    /// false.
    /// </summary>
    public static bool CheckGlobalVars(DeploymentFileDto? deploymentFile, bool throwOnError)
    {
        try
        {
            Check(deploymentFile?.Global == null ? null : new ClientSettings(deploymentFile.Global).DeserializeGlobal()?.Licensing);
            return true;
        }
        catch (InvalidOperationException) when (!throwOnError)
        {
            return false;
        }
    }
}
