/*
 * At server start, saves the document with the current UTC time, but only when no stored version
 * of it exists yet. Later starts therefore leave the first recorded time unchanged. The startup
 * service has no work to do on stop.
 */
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Writes the document whose first write time DocumentVersionProvider signs, once, at the
/// server's first start.
/// </summary>
internal class DefaultWebCatApiKeyStartupService(DocumentDatabase documentDatabase) : IStartupService
{
    public const string DocumentName = "defaultWebCatApiKey.1";

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Any metadata under the document name counts as existing, so the save below happens at
        // most once per database.
        if (!await documentDatabase.GetMetadataAsync(DocumentName, DocumentQuery.All, cancellationToken).AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            // "1" is the document's id under DocumentName.
            await documentDatabase.SaveAsync(DocumentName, "1", new { CreatedUtcTime = DateTime.UtcNow }, cancellationToken).ConfigureAwait(false);
        }

        return StartupServiceStartResult.Completed;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
