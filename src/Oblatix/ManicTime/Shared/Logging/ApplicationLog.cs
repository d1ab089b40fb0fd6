namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log; it writes to the log file that the start sets, and to nothing
/// before that.
/// </summary>
public static class ApplicationLog
{
    public static FileLoggerWriter? Writer { get; set; }

    public static void WriteInfo(string message)
    {
        Writer?.Write("Information", "Application", message);
    }

    public static void WriteInfo(string format, params object[] args)
    {
        WriteInfo(string.Format(format, args));
    }

    public static void WriteInfo(object entry)
    {
        WriteInfo(entry.ToString()!);
    }

    public static void WriteError(Exception e)
    {
        Writer?.Write("Error", "Application", e.ToString());
    }
}
