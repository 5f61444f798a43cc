/*
 * Implements ILogger by writing each call as one timestamped line on the given writer. All three
 * methods finish synchronously and return completed tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.DataStreamer.Core
{
    /// <summary>
    /// Writes one line per event, error or warning to a text writer.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly TextWriter _writer;

        public Logger(TextWriter writer)
        {
            _writer = writer;
        }

        public async Task TrackEvent(string eventName, IDictionary<string, string> properties = null)
        {
            var props = properties == null ? "" : " " + string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            await Write($"event {eventName}{props}");
        }

        public async Task TrackError(Exception ex, LogCategory category, string className, string memberName)
        {
            // An error writes the whole exception, including its stack trace, while a warning
            // writes only the message.
            await Write($"error [{category}] {className}.{memberName}: {ex}");
        }

        public async Task TrackWarning(Exception ex, LogCategory category, string className, string memberName)
        {
            await Write($"warning [{category}] {className}.{memberName}: {ex.Message}");
        }

        private Task Write(string line)
        {
            // Locking on the writer keeps lines from concurrent callers from interleaving, and
            // each line is flushed at once.
            lock (_writer)
            {
                // Local time to the millisecond, for example 14:03:07.250 event Connect.
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
                _writer.Flush();
            }
            return Task.CompletedTask;
        }
    }
}
