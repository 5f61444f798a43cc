/*
 * Adapts an app service provider to the streamer's DataSource model by wrapping a single
 * ApplicationServiceDevice that the constructor creates. Open connects the device, then starts a
 * polling activity with this object as its work item, and calls base.Open only if the device
 * reports open. Each poll runs DoWork, which closes the source once the device is no longer open.
 * Text passed to WriteData goes to the sink only while reading or recording, and text from
 * ReceiveData goes to the device only while it is open. Close stops polling, disposes the device,
 * logs the event and reports the Closed status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.UWP.AppService
{
    /// <summary>
    /// Provides a data source that interfaces with app service providers
    /// </summary>
    [ExcludeFromCodeCoverage]
    class AppServiceDataSource : DataSource, IBackgroundActivity
    {
        private readonly ILocalizedContent _localization;
        private readonly AppServiceDataSourceInfo _info;
        private readonly IPollingActivityFactory _pollingActivityFactory;
        /// <summary>
        /// Replaced by the result of SafeDispose in Close, which is why IsOpen checks it for null.
        /// </summary>
        private ApplicationServiceDevice _appDevice;
        /// <summary>
        /// The polling activity started in Open; Close stops it and stores whatever SafeStop
        /// returns.
        /// </summary>
        private IActivity _background;

        public AppServiceDataSource(
            AppServiceDataSourceFactory factory,
            AppServiceDataSourceInfo info,
            IDataSink dataSink,
            ILogger logger,
            ICommandService commandService,
            ILocalizedContent localization,
            ISynchronizationContext syncContext,
            IPollingActivityFactory pollingActivityFactory)
            : base(dataSink, logger)
        {
            _info = info;
            _localization = localization;
            _pollingActivityFactory = pollingActivityFactory;
            // The same device instance backs CommandService and the event notification created
            // below.
            _appDevice = new ApplicationServiceDevice(factory, this, _info, commandService, syncContext);
            IsReadOnly = false;
            Type = "AppService";
            DisplayName = info.DisplayName;
            Image = info.ConnectImage;
            // With no disconnect image, the connect image is used for both states.
            DisconnectImage = info.DisconnectImage ?? info.ConnectImage;
            EventNotify = new DataStreamerEventNotification(_appDevice);
        }

        public override string NameSuffix
        {
            get { return String.Empty; }
        }

        public override string ConnectActivityName
        {
            get { return "ConnectDevice"; }
        }

        public override string ReadActivityName
        {
            get { return "StreamDeviceData"; }
        }

        public override ICommandService CommandService
        {
            get { return _appDevice; }
        }

        internal async Task WriteData(string data)
        {
            // Data is forwarded only while reading or recording; in any other state it is
            // dropped without error.
            if (Status == DataSourceStatus.Reading || Status == DataSourceStatus.Recording)
                await SendDataEvent(data);
        }

        public override async Task Open()
        {
            try
            {
                // Polling starts only after the connect succeeds, since a throw here skips the
                // remaining steps.
                await _appDevice.Connect(_info);

                // Passing this makes the poller call DoWork, which watches for the connection
                // dropping.
                _background = await _pollingActivityFactory.Start(this, 2000, true);

                if (IsOpen)
                    await base.Open();
            }
            catch (ApplicationException)
            {
                // Already-built ApplicationExceptions pass through unchanged, without wrapping or
                // a status change.
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                await UpdateStatus(DataSourceStatus.Aborted);
                throw new ApplicationException("DataStreamerSerialDataSourceExceptionConnectInUse", ex);
            }
            catch (Exception ex)
            {
                await UpdateStatus(DataSourceStatus.Aborted);
                // The two listed messages become the localized not-running text with DisplayName
                // filled in. Any other failure is logged and then reported with the in-use key.
                switch (ex.Message)
                {
                    case "SendConnectCommandError":
                    case "OpenAsyncError":
                        throw new ApplicationException(string.Format(_localization["DataStreamerAppServiceAppNotRunning"], DisplayName), ex);
                    default:
                        await TrackError(ex, "Open");
                        throw new ApplicationException("DataStreamerSerialDataSourceExceptionConnectInUse", ex);
                }
            }
        }

        public override bool IsOpen
        {
            get { return _appDevice != null && _appDevice.IsOpen; }
        }

        public override async Task ReceiveData(string data)
        {
            if (IsOpen)
            {
                // While the device is closed, data is dropped without error.
                _appDevice.WriteData(data);
            }
            await Task.CompletedTask;
        }

        public override async Task Close()
        {
            // Polling is stopped before the device is disposed.
            _background = await _background.SafeStop(null);

            _appDevice = _appDevice.SafeDispose(null);

            await TrackEvent("ServiceClosed", "ServiceClosed message received");

            await OnStatusChange(DataSourceStatus.Closed);
            await base.Close();
        }

        internal async Task TrackEvent(string eventName, string msg)
        {
            var props = new Dictionary<string, string> { { "ServiceMessage", msg }, { "DataSourceType", Type } };
            await Logger.TrackEvent(eventName, props);
        }

        internal async Task TrackError(Exception ex, String memberName, object moreProps = null)
        {
            await Logger.TrackError(ex, LogCategory.DataSource, nameof(AppServiceDataSource), memberName);
        }

        internal async Task TrackWarning(Exception ex, String memberName, object moreProps = null)
        {
            await Logger.TrackWarning(ex, LogCategory.DataSource, nameof(AppServiceDataSource), memberName);
        }

        #region IBackgroundActivity implementation

        public int Delay { get; set; }

        /// <summary>
        /// When the device is closed, the source logs a timeout and closes, ignoring any error from
        /// Close. It then sets Closed status either way. It returns false in every case.
        /// </summary>
        public async Task<bool> DoWork()
        {
            if (!IsOpen)
            {
                await TrackEvent("ConnectionTimeout", "AppService connection timed out and was closed");
                try
                {
                    await Close();
                }
                catch
                {
                }
                await UpdateStatus(DataSourceStatus.Closed);
            }
            return false;
        }

        /// <summary>
        /// Start, Stop and Pause do nothing, because all the work is done in DoWork.
        /// </summary>
        public async Task Start()
        {
            await Task.CompletedTask;
        }

        public async Task Stop()
        {
            await Task.CompletedTask;
        }

        public async Task Pause()
        {
            await Task.CompletedTask;
        }

        #endregion IBackgroundActivity implementation
    }
}
