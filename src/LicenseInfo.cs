/// <summary>
/// A stored license key with what the license service read from it.
/// </summary>
internal record LicenseInfo(LicenseKey License, LicenseOptions Metadata)
{
    /// <summary>
    /// The trial: the empty key, not expired, with no date and no seat count.
    /// </summary>
    public static readonly LicenseInfo Unlimited = new(LicenseKey.Empty, new LicenseOptions(false, null, null, string.Empty));
}
