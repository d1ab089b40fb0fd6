/*
 * Subclasses System.ComponentModel.License to hold a license key, seat count and owner name;
 * Dispose has nothing to release.
 */
using ComponentLicense = System.ComponentModel.License;

// ReSharper disable once CheckNamespace
internal class LicenseDetails : ComponentLicense
{
    public LicenseDetails(string key, int quantity, string nameSurname)
    {
        LicenseKey = key;
        SeatCount = quantity;
        Owner = nameSurname;
    }

    public override string LicenseKey { get; }
    public string Owner { get; }
    public int SeatCount { get; }

    public override void Dispose()
    {
    }
}
