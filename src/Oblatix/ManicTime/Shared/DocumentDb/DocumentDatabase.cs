using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The server's stored data: one SQLite file in the data folder with one table of JSON documents,
/// each keyed by its name and key, with the time it was last written.
/// </summary>
public class DocumentDatabase
{
    private readonly string _connectionString;

    public DocumentDatabase(GlobalAppSettings appSettings)
    {
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(appSettings.GetSnapshot().DataDir(), "Server.db"),
            Pooling = false,
        }.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS Documents (Name TEXT NOT NULL, Key TEXT NOT NULL, Value TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL, PRIMARY KEY (Name, Key))";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }
}
