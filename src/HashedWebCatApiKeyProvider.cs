using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class HashedWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseStatusProvider _licenseStatusProvider;
    private readonly DocumentVersionProvider _documentVersionProvider;
    /// <summary>
    /// One hash instance is shared by every call, and nothing here serializes access to it.
    /// </summary>
    private readonly HashAlgorithm _hashAlgorithm = MD5.Create();

    public HashedWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseStatusProvider = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        _documentVersionProvider = serviceProvider.GetRequiredService<DocumentVersionProvider>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var licenseInfo = _licenseStatusProvider.GetLicenseStatus();
        // No licence or an expired one yields no key, which turns categorization off.
        if (licenseInfo == null || licenseInfo.Metadata.IsEnabled)
        {
            return null;
        }

        // Paid licences get a key that stays stable for the licence, the Base64 MD5 of its UTF-8
        // key string; trials fall back to the stored-document token.
        if (licenseInfo.License.Kind != LicenseKeyKind.Unlimited)
        {
            return Convert.ToBase64String(_hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseInfo.License.FormatKey())));
        }

        return await _documentVersionProvider.GetVersionAsync();
    }
}
