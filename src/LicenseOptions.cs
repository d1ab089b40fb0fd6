/// <summary>
/// Options that license validation returns: an enabled flag, an expiry date, a seat count and an
/// edition.
/// </summary>
internal record LicenseOptions(bool IsEnabled, DateOnly? ExpiryDate, int? Seats, string Edition);
