/*
 * Response shape for the license settings page; for a trial only LicenseType and Quantity are set,
 * and LicenseKeyHash carries the license metadata's Edition value.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global", Justification = "Set by Asp.Net to JSON.")]
    public class LicenseViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
        public string LicenseKeyHash { get; set; }
    }
}
