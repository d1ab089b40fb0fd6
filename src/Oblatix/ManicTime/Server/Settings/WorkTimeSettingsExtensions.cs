using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// A user's own work time entry; its other values are kept as they are.
/// </summary>
public class CustomWorkTime
{
    public int UserId { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? Values { get; set; }
}

public static class WorkTimeSettingsExtensions
{
    private const string Key = "workTime.customWorkTime";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<List<CustomWorkTime>>(Key) ?? new();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTime) => updater.Set(Key, customWorkTime);
}
