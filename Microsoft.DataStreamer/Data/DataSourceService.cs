/*
 * Puts one data source behind the workbook's service interface, mostly by forwarding calls to it.
 * The constructor links both ways: it sets the source's DataSourceService to itself, so the
 * source's Manifest is read from this service's ManifestService, and it adds a private
 * SampleCounter as a sink. While reading with a sample count, the counter counts incoming data and
 * asks the workbook to stop reading when the count runs out. The connect activity wraps the
 * source's Open and Close. DisposeAsync removes the counter before disposing the source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.Data
{
    /// <summary>
    /// Wraps one connected data source for the workbook: its activities, reading with an optional
    /// sample count, recording state, its manifest and sending data to the device.
    /// </summary>
    public class DataSourceService : IDataSourceService
    {
        /// <summary>
        /// Added as a sink in the constructor and removed again in DisposeAsync.
        /// </summary>
        private readonly SampleCounter _counter;

        public DataSourceService(IDataSource dataSource, IStreamerWorkbook workbook)
        {
            DataSource = dataSource;
            ManifestService = new ManifestService(workbook, dataSource);
            _counter = new SampleCounter(workbook);
            // Must be set before anything reads the source's Manifest, which is looked up through
            // this link.
            dataSource.DataSourceService = this;
            dataSource.AddDataSink(_counter);
        }

        public IDataSource DataSource { get; }
        public ManifestService ManifestService { get; }
        public DataSourceManifest Manifest => ManifestService.Manifest;
        public ICommandService CommandService => DataSource.CommandService;
        public string ConnectActivityName => DataSource.ConnectActivityName;

        public int ReadInterval
        {
            get => DataSource.ReadInterval;
            set => DataSource.ReadInterval = value;
        }

        /// <summary>
        /// The connect activity opens the source and closes it when stopped.
        /// </summary>
        public async Task<IActivity> StartActivity(string name)
        {
            // Only the source's own connect activity name is accepted; any other name, the read
            // activity name included, throws.
            if (name != DataSource.ConnectActivityName)
            {
                throw new ArgumentException($"Unknown activity '{name}'", nameof(name));
            }

            // The delegates are bound to this source now, so Stop on the returned activity closes
            // this same source.
            var activity = new SourceActivity(DataSource.Open, DataSource.Close);
            await activity.Start();
            return activity;
        }

        public Task UpdateStatus(DataSourceStatus status) => DataSource.UpdateStatus(status);

        /// <summary>
        /// With a sample count above 0 the workbook stops reading once that many lines arrived; a
        /// restart without a count keeps what is left of it.
        /// </summary>
        public async Task StartReading(int? numSamples = null)
        {
            // A count of 0 or below is stored too and turns counting off. Example:
            // StartReading(3), two lines, StopReading, then StartReading() leaves 1, so the next
            // line stops reading.
            if (numSamples.HasValue)
            {
                _counter.Remaining = numSamples.Value;
            }
            await DataSource.StartReading();
        }

        public Task StopReading() => DataSource.StopReading();

        public Task StartedRecording() => DataSource.StartedRecording();

        public Task StoppedRecording() => DataSource.StoppedRecording();

        public Task DataInReset() => DataSource.Reset();

        public Task OutputData(string data) => DataSource.ReceiveData(data);

        public void AddDataSink(IDataSink sink) => DataSource.AddDataSink(sink);

        public void RemoveDataSink(IDataSink sink) => DataSource.RemoveDataSink(sink);

        public async Task DisposeAsync()
        {
            DataSource.RemoveDataSink(_counter);
            await DataSource.DisposeAsync();
        }

        /// <summary>
        /// ReceiveData and OutputData both hand the text to the source to send to the device.
        /// </summary>
        public Task ReceiveData(string data) => DataSource.ReceiveData(data);

        /// <summary>
        /// The service takes no status or sent-data events itself; these do nothing.
        /// </summary>
        public Task OnStatusChange(DataSourceStatus status) => Task.CompletedTask;

        public Task OnDataSent(string data) => Task.CompletedTask;

        /// <summary>
        /// Pause does the same as Stop, so pausing the connect activity closes the source.
        /// </summary>
        private class SourceActivity : IActivity
        {
            private readonly Func<Task> _start;
            private readonly Func<Task> _stop;

            internal SourceActivity(Func<Task> start, Func<Task> stop)
            {
                _start = start;
                _stop = stop;
            }

            public Task Start() => _start();

            public Task Stop() => _stop();

            public Task Pause() => _stop();
        }

        /// <summary>
        /// A sink that counts lines of data down and asks the workbook to stop reading at the last
        /// line of the requested count.
        /// </summary>
        private class SampleCounter : IDataSink
        {
            private readonly IStreamerWorkbook _workbook;
            private int _remaining;

            internal SampleCounter(IStreamerWorkbook workbook)
            {
                _workbook = workbook;
            }

            internal int Remaining
            {
                // Set atomically, because ReceiveData may be decrementing the count at the same
                // moment.
                set => Interlocked.Exchange(ref _remaining, value);
            }

            public async Task ReceiveData(string data)
            {
                // Nothing is counted while the count is 0 or below. Trace with 2: the first line
                // takes it to 1, the second takes it to 0 and stops reading, and later lines find
                // 0 and pass. Only the decrement that lands exactly on 0 stops, so the workbook is
                // asked once.
                if (_remaining > 0 && Interlocked.Decrement(ref _remaining) == 0)
                {
                    await _workbook.StopReading();
                }
            }

            public Task OnStatusChange(DataSourceStatus status) => Task.CompletedTask;

            public Task OnDataSent(string data) => Task.CompletedTask;
        }
    }
}
