/*
 * Writes console entries to standard output as one JSON object per line, with entryType and entry
 * fields. Only Error and Out entries are kept. Text from Continue calls is buffered and joined to
 * the text of the next Terminated call.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    using System;
    using System.Text;
    using Newtonsoft.Json;

    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Holds text gathered across Continue calls. It is shared by every caller, so it is only
        /// touched under the lock.
        /// </summary>
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (this._syncRoot)
            {
                if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Out)
                {
                    return;
                }

                this._continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.Terminated:
                        // Example: Out "a" with Continue, then Out "b" with Terminated, prints
                        // {"entryType":"Out","entry":"ab"}. The type written is that of the
                        // terminating call.
                        Console.WriteLine(JsonConvert.SerializeObject(new { entryType = entryType.ToString(), entry = this._continueOutputBuffer.ToString() }));
                        this._continueOutputBuffer.Clear();
                        break;

                    case ConsoleLineEnding.Continue:
                        // continue on the same line
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
