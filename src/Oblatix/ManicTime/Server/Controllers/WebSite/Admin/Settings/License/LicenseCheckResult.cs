/*
 * Carries the outcome of a license check: either an error text, or on success a free-upgrade
 * expiry date and a seat quantity, with shared instances for the fixed error cases.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseCheckResult
    {
        public string ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }

        public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }
        /// <summary>
        /// All three values are null; the check endpoint returns this when the caller lacks the
        /// Administrate right.
        /// </summary>
        public static LicenseCheckResult Null = new(null, null, null);
        public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);
        public static LicenseCheckResult Expired = new("Expired", null, null);
        public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);
    }
}
