/*
 * Stores JSON documents in one SQLite table keyed by name and key. Every public method opens its
 * own connection through OpenAsync, which creates the table the first time in this instance. It
 * then runs one parameterized statement built by CreateCommand and disposes the connection when
 * done. Saves serialize with Newtonsoft.Json and stamp the current UTC time, and reads deserialize
 * in insertion order. TimelineService and UserDatabase build on it, each under its own document
 * name.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The server's stored data: one SQLite file in the data folder with one table of JSON documents,
/// each keyed by its name and key, with the time it was last written.
/// </summary>
public class DocumentDatabase
{
    private readonly string _connectionString;
    /// <summary>
    /// Set after the first CREATE TABLE so later opens skip it; the statement is IF NOT EXISTS, so
    /// running it again changes nothing.
    /// </summary>
    private bool _tableCreated;

    public DocumentDatabase(GlobalAppSettings appSettings)
    {
        // With pooling off, each disposed connection really closes the file instead of being kept
        // in a pool.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(appSettings.GetSnapshot().DataDir(), "Server.db"),
            Pooling = false,
        }.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Opening once creates the file and table up front, and the connection is then disposed
        // right away.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The documents of one name, in the order they were first written.
    /// </summary>
    public async Task<T[]> GetAllAsync<T>(string name, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // rowid order is first-write order because an upsert updates the existing row and keeps
        // its rowid.
        await using var command = CreateCommand(connection, "SELECT Value FROM Documents WHERE Name = $name ORDER BY rowid", ("$name", name));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var documents = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            documents.Add(JsonConvert.DeserializeObject<T>(reader.GetString(0))!);
        }

        return documents.ToArray();
    }

    /// <summary>
    /// Writes the document under its name and key, replacing one that is there.
    /// </summary>
    public Task SaveAsync<T>(string name, string key, T document, CancellationToken cancellationToken = default)
    {
        // The upsert relies on the (Name, Key) primary key that OpenAsync declares; without it, ON
        // CONFLICT has nothing to match.
        return ExecuteAsync(
            "INSERT INTO Documents (Name, Key, Value, UpdatedUtcTime) VALUES ($name, $key, $value, $updated) " +
            "ON CONFLICT (Name, Key) DO UPDATE SET Value = excluded.Value, UpdatedUtcTime = excluded.UpdatedUtcTime",
            cancellationToken,
            ("$name", name),
            ("$key", key),
            ("$value", JsonConvert.SerializeObject(document)),
            ("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The key and last write time of each document of one name.
    /// </summary>
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string name, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The connection stays open while the caller enumerates and closes when enumeration ends
        // or is disposed; a token given through WithCancellation reaches this method through
        // EnumeratorCancellation.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, "SELECT Key, UpdatedUtcTime FROM Documents WHERE Name = $name ORDER BY rowid", ("$name", name));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return new DocumentMetadata(reader.GetString(0), DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }
    }

    public Task DeleteAsync(string name, string key, CancellationToken cancellationToken = default)
    {
        // Deleting a key that is not stored affects no rows and does not throw.
        return ExecuteAsync("DELETE FROM Documents WHERE Name = $name AND Key = $key", cancellationToken, ("$name", name), ("$key", key));
    }

    /// <summary>
    /// One more than the largest numeric key of the name, 1 for the first document.
    /// </summary>
    public async Task<int> GetNextIdAsync(string name, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Keys are TEXT, so MAX alone would rank "9" above "10"; the cast compares numbers, so
        // keys "9" and "10" give 11, and no rows give COALESCE(NULL, 0) + 1 = 1.
        await using var command = CreateCommand(connection, "SELECT COALESCE(MAX(CAST(Key AS INTEGER)), 0) + 1 FROM Documents WHERE Name = $name", ("$name", name));
        // SQLite returns the value as a 64-bit integer, which is converted here to int.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Parameter names carry the $ prefix used in the SQL text, so each value binds to its
        // placeholder.
        foreach (var (parameterName, value) in parameters)
        {
            command.Parameters.AddWithValue(parameterName, value);
        }

        return command;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (!_tableCreated)
        {
            await using var command = CreateCommand(connection, "CREATE TABLE IF NOT EXISTS Documents (Name TEXT NOT NULL, Key TEXT NOT NULL, Value TEXT NOT NULL, UpdatedUtcTime TEXT NOT NULL, PRIMARY KEY (Name, Key))");
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            _tableCreated = true;
        }

        return connection;
    }
}

public record DocumentMetadata(string Key, DateTime UpdatedUtcTime);

/// <summary>
/// Which documents of a name a read gives: All gives every one.
/// </summary>
public record DocumentQuery
{
    /// <summary>
    /// One shared instance; the record has no members, so every new query equals it.
    /// </summary>
    public static DocumentQuery All { get; } = new();
}
