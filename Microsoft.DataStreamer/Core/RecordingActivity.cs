using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.Core
{
    public interface IRecordingActivityFactory
    {
        Task<IActivity> Create(IStreamerWorkbook workbook, IUserNotification userNotification);
    }

    /// <summary>
    /// A data sink on the workbook's sources that appends each row it receives to a CSV file.
    /// Pausing takes the sink off and keeps the file; stopping takes it off and closes the file.
    /// </summary>
    public class RecordingActivity : IActivity, IDataSink
    {
        private readonly IStreamerWorkbook _workbook;
        private TextWriter _writer;

        public RecordingActivity(IStreamerWorkbook workbook, TextWriter writer)
        {
            _workbook = workbook;
            _writer = writer;
        }

        public Task Start()
        {
            _workbook.AddDataSink(this);
            return Task.CompletedTask;
        }

        public async Task Pause()
        {
            _workbook.RemoveDataSink(this);
            await _writer.FlushAsync();
        }

        public Task Stop()
        {
            _workbook.RemoveDataSink(this);
            lock (this)
            {
                _writer = _writer.SafeDispose();
            }
            return Task.CompletedTask;
        }

        public Task ReceiveData(string data)
        {
            lock (this)
            {
                _writer?.WriteLine(data);
            }
            return Task.CompletedTask;
        }

        public Task OnStatusChange(DataSourceStatus status)
        {
            return Task.CompletedTask;
        }

        public Task OnDataSent(string data)
        {
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Starts recordings into new files named by their start time in the given folder.
    /// </summary>
    public class RecordingActivityFactory : IRecordingActivityFactory
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogger _logger;
        private readonly string _folder;

        public RecordingActivityFactory(IFileSystem fileSystem, ILogger logger, string folder)
        {
            _fileSystem = fileSystem;
            _logger = logger;
            _folder = folder;
        }

        public async Task<IActivity> Create(IStreamerWorkbook workbook, IUserNotification userNotification)
        {
            var path = Path.Combine(_folder, $"recording-{DateTime.Now:yyyyMMdd-HHmmss-fff}.csv");
            var recording = new RecordingActivity(workbook, _fileSystem.CreateText(path));
            await recording.Start();
            await _logger.TrackEvent("RecordingStarted", new System.Collections.Generic.Dictionary<string, string> { { "File", path } });
            return recording;
        }
    }
}
