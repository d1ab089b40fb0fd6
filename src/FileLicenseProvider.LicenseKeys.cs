using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

partial class FileLicenseProvider
{
    #region License keys

    /// <summary>
    /// Decodes the key per the current profile's Mode, decrypts it and checks that it was built
    /// for that profile. Gives the license it holds, or null; with returnText the license text is
    /// given in licenseText too.
    /// </summary>
    protected virtual LicenseDetails ValidateLicenseKey(string licenseKey, LicenseUsageMode usageMode, bool returnText, ref string licenseText)
    {
        var profile = _serverLicense;
        if (string.IsNullOrEmpty(licenseKey) || profile == null)
        {
            return null;
        }

        byte[] data;
        try
        {
            data = DecryptToBytes(licenseKey, profile.Mode);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            _logger.LogWarning(e, "License key could not be read");
            return null;
        }

        byte[] keyBytes = DeriveKeyBytes(profile.Description, profile.Level);
        if (data.Length < keyBytes.Length + sizeof(int) || !CryptoHelpers.ArraysEqual(data[..keyBytes.Length], keyBytes))
        {
            return null;
        }

        int quantity = BitConverter.ToInt32(data, keyBytes.Length);
        string text = Encoding.UTF8.GetString(data, keyBytes.Length + sizeof(int), data.Length - keyBytes.Length - sizeof(int));
        if (returnText)
        {
            licenseText = text;
        }

        return new LicenseDetails(licenseKey, quantity, text);
    }

    protected virtual LicenseDetails ValidateLicenseKey(string licenseKey, LicenseContext context, Type type)
    {
        string licenseText = null;
        return ValidateLicenseKey(licenseKey, context.UsageMode, false, ref licenseText);
    }

    /// <summary>
    /// The reverse of ValidateLicenseKey: the profile's key bytes, the quantity and the text,
    /// encrypted and encoded per the profile's Mode.
    /// </summary>
    protected virtual string BuildLicenseKey(ProfileSettings settings, byte[] keyBytes, byte[] textBytes, int length)
    {
        byte[] data = [.. keyBytes, .. BitConverter.GetBytes(length), .. textBytes];
        return EncryptBytes(data, settings.Mode);
    }

    /// <summary>
    /// The profile's key bytes: the first level bytes of the SHA-256 hash of its description.
    /// </summary>
    private static byte[] DeriveKeyBytes(string description, int level)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(description ?? string.Empty)).Take(level).ToArray();
    }

    #endregion // License keys
}
