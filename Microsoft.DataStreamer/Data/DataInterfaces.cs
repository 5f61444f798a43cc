/*
 * Declares the data path from a source to the workbook. A factory lists and creates sources, and a
 * source reads data and reports its status to its sinks. A data-source service wraps one source
 * for the workbook and adds its manifest, command service and activities. DataSourceStatus names
 * each stage of that life cycle.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.Data
{
    /// <summary>
    /// Member names are sent beyond the enum: status changes become events named by ToString, so
    /// renaming a member changes what a companion app receives.
    /// </summary>
    public enum DataSourceStatus
    {
        Closed,
        Opened,
        Connect,
        Reading,
        Recording,
        Disconnect,
        ConnectionMissing,
        Aborted,
        Fail
    }

    /// <summary>
    /// Receives what a data source reads and the changes of its status.
    /// </summary>
    public interface IDataSink
    {
        Task ReceiveData(string data);
        Task OnStatusChange(DataSourceStatus status);
        Task OnDataSent(string data);
    }

    public interface IDataSource
    {
        string DisplayName { get; }
        DataSourceStatus Status { get; }
        bool IsOpen { get; }
        int ReadInterval { get; set; }
        string ConnectActivityName { get; }
        ICommandService CommandService { get; }
        IDataSourceService DataSourceService { get; set; }
        Task Open();
        Task Close();
        Task<bool> StartReading();
        Task StopReading();
        Task StartedRecording();
        Task StoppedRecording();
        Task Reset();
        Task ReceiveData(string data);
        Task UpdateStatus(DataSourceStatus status);
        void AddDataSink(IDataSink sink);
        void RemoveDataSink(IDataSink sink);
        Task DisposeAsync();
    }

    public interface IDataSourceFactory
    {
        /// <summary>
        /// When connecting, the add-in passes its workbook as both dataSink and workbook.
        /// </summary>
        Task<IDataSource> Create(DataSourceInfo info, IDataSink dataSink, IStreamerWorkbook workbook);
        /// <summary>
        /// The add-in calls this on every factory in turn and joins the lists into one.
        /// </summary>
        Task<IList<DataSourceInfo>> GetDataSources();
    }

    /// <summary>
    /// What the workbook holds of one connected source. As a data sink it passes data on to the
    /// device.
    /// </summary>
    public interface IDataSourceService : IDataSink
    {
        /// <summary>
        /// The source this service wraps, created by a factory and handed to the service when the
        /// workbook connects it.
        /// </summary>
        IDataSource DataSource { get; }
        ManifestService ManifestService { get; }
        DataSourceManifest Manifest { get; }
        ICommandService CommandService { get; }
        string ConnectActivityName { get; }
        int ReadInterval { get; set; }
        Task<IActivity> StartActivity(string name);
        Task UpdateStatus(DataSourceStatus status);
        Task StartReading(int? numSamples = null);
        Task StopReading();
        Task StartedRecording();
        Task StoppedRecording();
        Task DataInReset();
        Task OutputData(string data);
        void AddDataSink(IDataSink sink);
        void RemoveDataSink(IDataSink sink);
        Task DisposeAsync();
    }
}
