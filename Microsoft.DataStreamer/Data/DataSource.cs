/*
 * Keeps a data source's status and fans data and status changes out to a list of sinks. Subclasses
 * call SendDataEvent for each piece of data they read and the base Open, Close, StartReading and
 * StopReading to move the status. Every change goes through UpdateStatus, which sets Status and
 * then awaits each sink in turn and finally EventNotify. StartedRecording only moves Reading to
 * Recording, and StoppedRecording only moves Recording back to Reading. The sink list is locked
 * and copied before each fan-out, so sinks can be added or removed while data is being delivered.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.Data
{
    /// <summary>
    /// Base of every data source. It keeps the status and passes data read from the device, and
    /// each status change, to its sinks; status changes also go to EventNotify.
    /// </summary>
    public abstract class DataSource : IDataSource
    {
        /// <summary>
        /// Sinks in the order they were added, the constructor's sink first when it is not null;
        /// after construction it is only touched under a lock on itself.
        /// </summary>
        private readonly List<IDataSink> _sinks = new List<IDataSink>();

        /// <summary>
        /// A null sink is skipped, so a source can start with no sinks and get them later through
        /// AddDataSink.
        /// </summary>
        protected DataSource(IDataSink dataSink, ILogger logger, ICommandService commandService = null)
        {
            Logger = logger;
            if (dataSink != null)
            {
                _sinks.Add(dataSink);
            }
        }

        public string Type { get; protected set; }
        public bool IsReadOnly { get; protected set; }
        public string DisplayName { get; protected set; }
        public Image Image { get; protected set; }
        public Image DisconnectImage { get; protected set; }
        /// <summary>
        /// Starts as Closed and changes only through UpdateStatus.
        /// </summary>
        public DataSourceStatus Status { get; private set; } = DataSourceStatus.Closed;
        public int ReadInterval { get; set; }
        public ILogger Logger { get; }
        public DataStreamerEventNotification EventNotify { get; protected set; }
        public IDataSourceService DataSourceService { get; set; }
        /// <summary>
        /// Null until a DataSourceService is attached; that service's constructor sets
        /// DataSourceService on this source.
        /// </summary>
        public DataSourceManifest Manifest => DataSourceService?.Manifest;
        public virtual ICommandService CommandService => null;

        public abstract string NameSuffix { get; }
        public abstract string ConnectActivityName { get; }
        public abstract string ReadActivityName { get; }
        public abstract bool IsOpen { get; }

        /// <summary>
        /// Takes data to send to the device.
        /// </summary>
        public abstract Task ReceiveData(string data);

        public virtual async Task Open()
        {
            await UpdateStatus(DataSourceStatus.Opened);
        }

        public virtual async Task Close()
        {
            await UpdateStatus(DataSourceStatus.Closed);
        }

        public virtual async Task<bool> StartReading()
        {
            await UpdateStatus(DataSourceStatus.Reading);
            return true;
        }

        /// <summary>
        /// Reading and Recording both fall back to Opened; from any other status nothing happens,
        /// so a second call changes nothing.
        /// </summary>
        public virtual async Task StopReading()
        {
            if (Status == DataSourceStatus.Reading || Status == DataSourceStatus.Recording)
            {
                await UpdateStatus(DataSourceStatus.Opened);
            }
        }

        public async Task StartedRecording()
        {
            if (Status == DataSourceStatus.Reading)
            {
                await UpdateStatus(DataSourceStatus.Recording);
            }
        }

        public async Task StoppedRecording()
        {
            if (Status == DataSourceStatus.Recording)
            {
                await UpdateStatus(DataSourceStatus.Reading);
            }
        }

        /// <summary>
        /// Called when the workbook's data is cleared; a source that plays back data starts over.
        /// </summary>
        public virtual Task Reset()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Status is set before any sink is told, so a sink that reads Status inside OnStatusChange
        /// already sees the new value.
        /// </summary>
        public async Task UpdateStatus(DataSourceStatus status)
        {
            Status = status;
            await OnStatusChange(status);
        }

        /// <summary>
        /// Sinks are awaited one after another, in the order added, before EventNotify; an
        /// exception from one sink keeps the later ones and EventNotify from being told.
        /// </summary>
        protected async Task OnStatusChange(DataSourceStatus status)
        {
            foreach (var sink in Sinks)
            {
                await sink.OnStatusChange(status);
            }
            if (EventNotify != null)
            {
                await EventNotify.OnStatusChange(status);
            }
        }

        /// <summary>
        /// Each sink gets the data only after the one before it has finished, so one slow sink
        /// delays all the others.
        /// </summary>
        protected async Task SendDataEvent(string data)
        {
            foreach (var sink in Sinks)
            {
                await sink.ReceiveData(data);
            }
        }

        public void AddDataSink(IDataSink sink)
        {
            lock (_sinks)
            {
                _sinks.Add(sink);
            }
        }

        public void RemoveDataSink(IDataSink sink)
        {
            lock (_sinks)
            {
                _sinks.Remove(sink);
            }
        }

        /// <summary>
        /// Disposing only closes the source, which sets Closed and notifies the sinks.
        /// </summary>
        public virtual async Task DisposeAsync()
        {
            await Close();
        }

        /// <summary>
        /// Returns a copy made under the lock, so the loops above walk a snapshot and an
        /// AddDataSink or RemoveDataSink during a fan-out only takes effect from the next one.
        /// </summary>
        private IDataSink[] Sinks
        {
            get
            {
                lock (_sinks)
                {
                    return _sinks.ToArray();
                }
            }
        }
    }
}
