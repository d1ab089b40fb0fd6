namespace Oblatix.ManicTime.Shared.AppSettings;

public static class SharedGlobalAppSettingsExtensions
{
    /// <summary>
    /// A "Logs" folder in the data folder unless the settings name another.
    /// </summary>
    public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("logsDir") ?? Path.Combine(snapshot.DataDir(), "Logs");
    }

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<DateTime?>("minActivityDate");
    }
}
