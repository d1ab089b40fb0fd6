using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Opens the document database at start, so its file and table exist before any request.
/// </summary>
public class StorageConfigurationStartupService(DocumentDatabase documentDatabase) : IStartupService
{
    public static string DefaultProviderName { get; set; } = "SQLite";

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        await documentDatabase.InitializeAsync(cancellationToken).ConfigureAwait(false);
        return StartupServiceStartResult.Completed;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
