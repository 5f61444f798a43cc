/*
 * Replays a text file as data, one line per tick. Open reads every line into memory and Close
 * drops them. StartReading starts a background loop that sends each line through SendDataEvent and
 * then waits ReadInterval milliseconds; StopReading cancels that loop. The position in the file
 * survives a stop and start and goes back to 0 only on Reset. Each loop has its own
 * CancellationTokenSource, swapped out atomically, so starting again cancels the earlier loop.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.Data
{
    /// <summary>
    /// Plays the lines of a CSV file, such as a recording, as data: one line every ReadInterval
    /// milliseconds while reading, going on from where it stopped until the data is reset.
    /// </summary>
    public class FileDataSource : DataSource
    {
        private readonly string _path;
        /// <summary>
        /// Null while closed; IsOpen depends on this.
        /// </summary>
        private string[] _lines;
        /// <summary>
        /// Index of the next line to send, kept across StopReading and StartReading.
        /// </summary>
        private int _next;
        private CancellationTokenSource _playing;

        public FileDataSource(string path, IDataSink dataSink, ILogger logger)
            : base(dataSink, logger)
        {
            _path = path;
            DisplayName = Path.GetFileName(path);
        }

        public override string NameSuffix => "";

        public override string ConnectActivityName => "OpenFile";

        public override string ReadActivityName => "ReadFile";

        public override bool IsOpen => _lines != null;

        public override async Task Open()
        {
            _lines = File.ReadAllLines(_path);
            await base.Open();
        }

        public override async Task Close()
        {
            StopPlaying();
            _lines = null;
            await base.Close();
        }

        public override async Task<bool> StartReading()
        {
            StopPlaying();
            // The loop takes its token from this local rather than the field, so it keeps its own
            // token after StopPlaying clears the field.
            var playing = _playing = new CancellationTokenSource();
            await base.StartReading();
            // Play runs in the background and StartReading returns at once, with the status
            // already set to Reading.
            Task.Run(() => Play(playing.Token)).FireAndForget();
            return true;
        }

        public override async Task StopReading()
        {
            StopPlaying();
            await base.StopReading();
        }

        public override Task Reset()
        {
            _next = 0;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A file takes no data.
        /// </summary>
        public override Task ReceiveData(string data)
        {
            return Task.CompletedTask;
        }

        private async Task Play(CancellationToken token)
        {
            // The loop ends after the last line, when cancelled, or at once if the lines were
            // dropped by Close.
            while (!token.IsCancellationRequested && _next < (_lines?.Length ?? 0))
            {
                await SendDataEvent(_lines[_next++]);
                // Waits at least 1 ms, so a ReadInterval of 0 or below still spaces the lines; a
                // cancel during the wait ends the task with an exception rather than through the
                // loop test.
                await Task.Delay(System.Math.Max(ReadInterval, 1), token);
            }
        }

        private void StopPlaying()
        {
            // Takes the current token source out of the field and cancels it; when nothing is
            // playing this does nothing.
            Interlocked.Exchange(ref _playing, null)?.Cancel();
        }
    }
}
