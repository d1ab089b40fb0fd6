using System.Reactive.Disposables;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A read-only view of the settings as they were when it was taken.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// Reads a value by its dotted path, for example "automaticCategoryAssignment.apiKey"; a
    /// missing value gives the type's default.
    /// </summary>
    T? Get<T>(string key);

    string DataDir();
}

/// <summary>
/// A private copy of the settings; nothing is stored until CommitAsync, and disposing it lets the
/// next updater in.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    void Set(string key, object? value);

    Task CommitAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The server's settings, kept as one JSON file in the data folder.
/// </summary>
public class GlobalAppSettings
{
    private readonly string _dataDir;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
    private JObject _values;

    public GlobalAppSettings(string dataDir)
    {
        _dataDir = Path.GetFullPath(dataDir);
        FileName = Path.Combine(_dataDir, "settings.json");
        _values = File.Exists(FileName) ? JObject.Parse(File.ReadAllText(FileName)) : new JObject();
    }

    public string FileName { get; }

    public IGlobalAppSettingsSnapshot GetSnapshot(string? tenantUid = null, bool forceRefresh = false)
    {
        return new Snapshot(_dataDir, _values);
    }

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(string? tenantUid = null, bool forceRefresh = false)
    {
        return GetSnapshot(tenantUid, forceRefresh);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default)
    {
        return GetUpdaterForGlobalScopeAsync(cancellationToken);
    }

    public async Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Updater(this, (JObject)_values.DeepClone());
    }

    /// <summary>
    /// The subscriber is called with the new snapshot after every commit, until the returned
    /// handle is disposed.
    /// </summary>
    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_subscribers)
        {
            _subscribers.Add(onChanged);
        }

        return Disposable.Create(() =>
        {
            lock (_subscribers)
            {
                _subscribers.Remove(onChanged);
            }
        });
    }

    private async Task CommitAsync(JObject values, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_dataDir);
        await File.WriteAllTextAsync(FileName, values.ToString(), cancellationToken).ConfigureAwait(false);
        _values = (JObject)values.DeepClone();
        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_subscribers)
        {
            subscribers = _subscribers.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            subscriber(GetSnapshot());
        }
    }

    private class Snapshot(string dataDir, JObject values) : IGlobalAppSettingsSnapshot
    {
        protected JObject Values => values;

        public T? Get<T>(string key)
        {
            var token = values.SelectToken(key);
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
        }

        public string DataDir() => dataDir;
    }

    private sealed class Updater(GlobalAppSettings settings, JObject values) : Snapshot(settings._dataDir, values), IGlobalAppSettingsUpdater
    {
        private bool _disposed;

        public void Set(string key, object? value)
        {
            var path = key.Split('.');
            var node = Values;
            foreach (var name in path[..^1])
            {
                node = node[name] as JObject ?? (JObject)(node[name] = new JObject());
            }

            node[path[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public Task CommitAsync(CancellationToken cancellationToken = default) => settings.CommitAsync(Values, cancellationToken);

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                settings._updateLock.Release();
            }
        }
    }
}
