/// <summary>
/// Checks a license name and key; null means the key was not accepted.
/// </summary>
internal interface LicenseClient
{
    LicenseOptions ValidateLicense(string customerKey, string licenseText);
}
