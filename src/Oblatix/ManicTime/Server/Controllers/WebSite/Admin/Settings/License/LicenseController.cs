/*
 * Serves the admin license settings API under ui-api/license. GET returns the stored license as a
 * view model. GET check validates a candidate name and key without saving them. POST either stores
 * a license key or reverts to trial. Each action first checks the caller's token for the
 * Administrate operation: the two reads return null or an empty result when that check fails,
 * while POST asserts it. Stored status comes from LicenseStatusProvider, validation from
 * LicenseClient, and writes go through LicenseUpdater.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController
        : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly LicenseClient _licenseDataProvider;
        private readonly LicenseStatusProvider _licenseReader;
        private readonly LicenseUpdater _licenseWriter;

        /// <summary>
        /// The three license services are resolved from serviceProvider rather than taken as
        /// constructor parameters; GetRequiredService throws if one is not registered.
        /// </summary>
        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseClient>();
            _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
            _licenseWriter = serviceProvider.GetRequiredService<LicenseUpdater>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public LicenseViewModel Get()
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.Administrate))
            {
                return null;
            }

            // With no stored status the response body is null rather than an error.
            var licenseData = _licenseReader.GetLicenseStatus();
            if (licenseData == null)
            {
                return null;
            }
            // An Unlimited key kind is shown as a trial with only the seat count filled in, so
            // name, key, date and hash stay null.
            if (licenseData.License.Kind == LicenseKeyKind.Unlimited)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = licenseData.Metadata.Seats
                };
            }

            // ExpiryDate is converted to midnight of that day, so a date D becomes D at 00:00 as a
            // DateTime; the metadata's Edition is exposed as LicenseKeyHash.
            var result = new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = licenseData.License.Feature,
                LicenseKey = licenseData.License.Value,
                FreeUpgradeExpirationDate = licenseData.Metadata.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = licenseData.Metadata.Seats,
                LicenseKeyHash = licenseData.Metadata.Edition,
            };

            return result;
        }

        [Authorize]
        [HttpGet]
        [Route("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.Administrate))
            {
                return LicenseCheckResult.Null;
            }

            try
            {
                // Both inputs are trimmed so surrounding whitespace does not fail validation; a
                // null name or key is passed on as null.
                var result = _licenseDataProvider.ValidateLicense(licenseName?.Trim(), licenseKey?.Trim());
                // A null validation result means the name and key were not recognised.
                if (result is null)
                {
                    return LicenseCheckResult.InvalidLicenseKey;
                }
                if (result.IsEnabled)
                {
                    return LicenseCheckResult.Expired;
                }

                // On success the error message is null, and the expiry date becomes midnight of
                // that day alongside the seat count.
                return new LicenseCheckResult(null, result.ExpiryDate?.ToDateTime(TimeOnly.MinValue), result.Seats);
            }
            catch (SHA1EncryptionNotSupportedException)
            {
                // This exception type from validation maps to a fixed result instead of failing
                // the request.
                return LicenseCheckResult.SHA1NotSupported;
            }
        }

        [Authorize]
        [HttpPost]
        [SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "Set by Asp.Net from JSON received by server.")]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.Administrate);

            LicenseKey data;
            // Only the exact, case-sensitive strings "license" and "trial" are handled; a null
            // type falls to default.
            switch (viewModel.LicenseType)
            {
                case "license":
                    data = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;

                case "trial":
                    // Trial stores LicenseKey.Empty and ignores any name or key sent.
                    data = LicenseKey.Empty;
                    break;

                default:
                    // Any other type completes without saving anything.
                    return;
            }
            // The chosen key is saved through LicenseUpdater, and the request's cancellation token
            // is passed on.
            await _licenseWriter.UpdateLicenseAsync(data, cancellationToken).ConfigureAwait(false);
        }
    }
}
