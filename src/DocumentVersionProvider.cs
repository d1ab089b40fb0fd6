using Oblatix.ManicTime.Shared.DocumentDb;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Builds the trial key once per instance and caches the result, including a null result, until the
/// process restarts.
/// </summary>
internal class DocumentVersionProvider
{
    private readonly DocumentDatabase _documentDatabase;
    private string? _defaultWebCatApiKey;
    private bool _isDefaultWebCatApiKeyLoaded;
    private readonly string _defaultWebCatApiKeySigningKey;

    public DocumentVersionProvider(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        // The key text has an odd number of hex digits; its last digit is left out.
        _defaultWebCatApiKeySigningKey = Encoding.UTF8.GetString(Convert.FromHexString(
@"2A97F89D98C6FD13244EC1B9FFCBCBAB7CB7E698386CFC71287A64EAD9584445CBB172541EACBCFC0B15FF096FD4DFE0C6BE6C523250A388A983179C6D942BDF79EF915372749DCAA19BC79F56AB1C540787F80DA13ECB3576706D9E1F662011825DE065FAF04D4F384D5C541BF744D9ECE58D0E2B69A46C28485FC69E1C38C3524AEA6F4C39A3A067DA836E9D85D043E6F01E559ACAA417C2CEB65702A8C700BEB4A3DB56D70EC100026220DA126A015DB51552FFC34363C96B7E09EE1C12049AC0DE42993A39A8B16978D861AD116AA5BFD6271E012C10A842CCE5196FB6C85C3B2129119B15EB8ADE12245672A6C37664CEC7009DBA265778A97022E09AF05506F5C0413119E65EF870870C5DF5786242F0E3A7EF5F2A66CE04CE289AA33E78582ABBAA2DEF30943AA9130CBF965AB4DE6DF8B703FC70ECF100DBCA2E31D69220707E3A8A7C66286CD0DE4D33C01567C5074A32D2E818BBAAAAA9252A2F7AA147905B36DD717A6197353C9EE95EC21D41DAA95ABC956E58816B7CC6387B804B9B2D02D0FFE2EF52E82C33F93A2B451DBA34F92A7B77BB09E13CE985B448DB5B7380B0FFF7BC649A4B232908B86AA094FEDBF24FD98A12B492CC373589086E9780DD05FBF2826D18D37C7C7E9F98021E2300EFF2F0628B9B437C959521486F949430898A0C1CF6582712375F9956942C1A97AC5E5B50995CC6FD03DAE660E80"
[..^1]));
    }

    public async Task<string?> GetVersionAsync()
    {
        // The flag and the cached value are unsynchronized, so concurrent first calls may each
        // query the database; they compute the same value.
        if (!_isDefaultWebCatApiKeyLoaded)
        {
            var metadata = await _documentDatabase
                .GetMetadataAsync("defaultWebCatApiKey.1", DocumentQuery.All)
                .ToArrayAsync()
                .ConfigureAwait(false);
            // The earliest update time is used so the token stays the same as newer entries are
            // added.
            var metadataEntry = metadata.MinBy(a => a.UpdatedUtcTime);
            if (metadataEntry != null)
            {
                // Only the date counts, so any time on the same UTC day gives the same token.
                // DayNumber counts days from 0001-01-01; for example 2000-01-01 gives 730119.
                var dateAsDayNumber = DateOnly.FromDateTime(metadataEntry.UpdatedUtcTime);
                // BitConverter follows machine byte order (little-endian on common platforms),
                // giving 4 bytes for the int.
                var updateTimeBytes = BitConverter.GetBytes(dateAsDayNumber.DayNumber);
                _defaultWebCatApiKey = SignMessage(updateTimeBytes);
            }
            else
            {
                // With no stored entry there is no token, and the flag still blocks another
                // lookup.
                _defaultWebCatApiKey = null;
            }
            _isDefaultWebCatApiKeyLoaded = true;
        }

        return _defaultWebCatApiKey;
    }

    private string SignMessage(byte[] bytes)
    {
        using var signature = new HMACSHA256(Encoding.UTF8.GetBytes(_defaultWebCatApiKeySigningKey));
        var resultBytes = signature.ComputeHash(bytes);
        // Format is "base64(dayBytes).base64(HMAC-SHA256)": 8 Base64 characters, a dot, then 44
        // for the 32-byte MAC.
        return $"{Convert.ToBase64String(bytes)}.{Convert.ToBase64String(resultBytes)}";
    }
}
