/*
 * Appends timestamped log lines to Server.log and acts as an ILoggerProvider whose loggers write
 * through this same writer. A lock makes each write from any thread land whole, one line after
 * another.
 */
namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to Server.log in the logs folder; it is also the logger provider of the web
/// host and the container.
/// </summary>
public class FileLoggerWriter : ILoggerProvider
{
    private readonly object _syncRoot = new();

    public FileLoggerWriter(string logsDir)
    {
        FileName = Path.Combine(logsDir, "Server.log");
    }

    public string FileName { get; }

    public void Write(string level, string category, string message)
    {
        lock (_syncRoot)
        {
            // Creating the folder on every write lets logging go on after the folder is removed.
            Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
            File.AppendAllText(FileName, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level} {category}: {message}{Environment.NewLine}");
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Nothing to release, because each write opens and closes the file itself.
    /// </summary>
    public void Dispose()
    {
    }

    private sealed class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Trace and Debug are dropped; Information and above are written.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                // An exception is written on the line after the formatted message.
                writer.Write(logLevel.ToString(), category, exception == null ? formatter(state, null) : formatter(state, exception) + Environment.NewLine + exception);
            }
        }
    }
}
