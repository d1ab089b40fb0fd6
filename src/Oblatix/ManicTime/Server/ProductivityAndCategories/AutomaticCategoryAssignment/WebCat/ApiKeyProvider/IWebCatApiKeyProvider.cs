namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// The key for automatic category assignment; null turns it off.
/// </summary>
public interface IWebCatApiKeyProvider
{
    Task<string?> GetApiKeyAsync();
}
