/*
 * Writes server console lines through one shared output, which is plain text unless replaced at
 * start; entries marked Error go to standard error.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Out,
    Error,
    Debug,
}

public enum ConsoleLineEnding
{
    Terminated,
    Continue,
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

/// <summary>
/// Console lines of the server; the start chooses the output (plain text, or JSON).
/// </summary>
public static class ConsoleWriter
{
    /// <summary>
    /// Set this before any writing, because Info always goes through whatever output is here at
    /// that moment.
    /// </summary>
    public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

    public static void Info(string entry)
    {
        Output.Write(ConsoleWriterEntryType.Out, entry, ConsoleLineEnding.Terminated);
    }
}

public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
        // Continue leaves the line open so the next entry joins it.
        writer.Write(lineEnding == ConsoleLineEnding.Terminated ? entry + Environment.NewLine : entry);
    }
}
