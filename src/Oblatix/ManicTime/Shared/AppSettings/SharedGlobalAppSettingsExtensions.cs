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

    /// <summary>
    /// How users sign in: built-in users (the default), "Windows" or "OpenIdConnect".
    /// </summary>
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<string>("authenticationType") ?? "ManicTime";
    }

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<DateTime?>("minActivityDate");
    }
}
