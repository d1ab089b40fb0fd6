/*
 * Checks a customer's license text against a customer key and converts it into LicenseOptions.
 * ValidateLicense activates the text through the shared FileLicenseProvider, then parses the
 * license's Owner string with LicenseKeyData. It compares the embedded code with a hash of the
 * customer key and flags expiry against a date from the settings snapshot. A failed validation or
 * a mismatched code returns null.
 */
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;
using System;

internal class LicenseService : LicenseClient
{
    #region Fields

    readonly FileLicenseProvider _licenseProvider;
    readonly GlobalAppSettings _appSettings;

    /// <summary>
    /// Passed as the settings text to ActivateLicense; the caller's license text is validated as
    /// the key.
    /// </summary>
    readonly string _customerLicenseId = "cm";

    #endregion // Fields

    public LicenseService(FileLicenseProvider licenseProvider, GlobalAppSettings appSettings)
    {
        _licenseProvider = licenseProvider;
        _appSettings = appSettings;
    }

    #region Methods

    public LicenseOptions ValidateLicense(string customerKey, string licenseText)
    {
        DateOnly defaultExpiredDate;
        LicenseDetails license;

        // Read before activation; a license that expires before this date gets the first
        // LicenseOptions flag set to true.
        defaultExpiredDate = _appSettings.GetSnapshot(null, false).Get<DateOnly>(StringLookup.xsr(32024));

        license = _licenseProvider.ActivateLicense(_customerLicenseId, licenseText);
        if (license == null)
        {
            return null;
        }

        var keyData = new LicenseKeyData(license.Owner);

        // The customer key hash is left-padded to the width of the fixed first field so that the
        // two strings can be compared directly.
        if (keyData.ProductCode != CryptoHelpers.HashBucket(customerKey).PadLeft(ConstantTable.xsx(20), (char)ConstantTable.xsx(21)))
        {
            return null;
        }

        return new LicenseOptions(
            keyData.ExpiryDate < defaultExpiredDate,
            keyData.ExpiryDate,
            keyData.Seats,
            LicenseKeyHashGenerator.GenerateHash(licenseText));
    }

    #endregion // Methods

    #region Nested types

    /// <summary>
    /// Splits the Owner string into fixed-width fields: a product code prefix, a hex day count, and
    /// an optional hex seat count. Substring throws if the string is shorter than these fields.
    /// </summary>
    private class LicenseKeyData
    {
        readonly string _customerId;
        readonly DateOnly _expiredOn;
        readonly int? _maxUsers;

        public string ProductCode => _customerId;

        public DateOnly ExpiryDate => _expiredOn;

        public int? Seats => _maxUsers;

        public LicenseKeyData(string productKey)
        {
            _customerId = productKey.Substring(0, ConstantTable.xsx(20));

            // The decoded day count is added to January 1 of the configured base year.
            _expiredOn = new DateOnly(ConstantTable.xsx(22), 1, 1).AddDays(GetDaysFromHexValue(productKey.Substring(ConstantTable.xsx(20), ConstantTable.xsx(20))));

            // A seat count is read only when the string has exactly this length; any other length
            // leaves Seats null.
            if (productKey.Length != ConstantTable.xsx(23))
            {
                _maxUsers = null;
            }
            else
            {
                _maxUsers = GetIntFromHexValue(productKey.Substring(ConstantTable.xsx(24), ConstantTable.xsx(19)));
            }
        }

        /// <summary>
        /// Combines the first three decoded bytes positionally with the configured base b; bytes
        /// {1, 2, 3} give b·b + 2b + 3.
        /// </summary>
        private static int GetDaysFromHexValue(string value)
        {
            var bytes = HexDecoder.HexToBytes(value);
            return (bytes[0] * ConstantTable.xsx(3) * ConstantTable.xsx(3)) + (bytes[1] * ConstantTable.xsx(3)) + bytes[2];
        }

        private static int GetIntFromHexValue(string value)
        {
            var bytes = HexDecoder.HexToBytes(value);
            // Uses the same scheme over four bytes, with the last one taken from the index given
            // by the table entry.
            return (bytes[0] * ConstantTable.xsx(3) * ConstantTable.xsx(3) * ConstantTable.xsx(3)) + (bytes[1] * ConstantTable.xsx(3) * ConstantTable.xsx(3)) + (bytes[2] * ConstantTable.xsx(3)) + bytes[ConstantTable.xsx(20)];
        }
    }

    #endregion // Nested types
}
