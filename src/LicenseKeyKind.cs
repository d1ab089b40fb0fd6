/// <summary>
/// The three kinds a license key can be: standard, unlimited or online.
/// </summary>
internal enum LicenseKeyKind
{
    Standard,
    Unlimited,
    Online,
}
