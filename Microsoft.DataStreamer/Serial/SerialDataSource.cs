/*
 * Presents one serial port as a data source. Create builds the object and then hands it to a
 * polling factory with a 2000 interval, and DoWork is the polling work that watches for a lost
 * device and drains buffered lines. Every incoming line goes to one handler: #MANIFEST lines load
 * a manifest, #COMMAND lines run a command whose JSON result is written back, and other lines are
 * forwarded as data while reading or recording. Writes to the device go through ReceiveData on a
 * background task. Close and lost connections dispose the port and stop the poller, and Open
 * builds a new port from the current options.
 */
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace Microsoft.DataStreamer.Serial
{
    [ExcludeFromCodeCoverage]
    public class SerialDataSource : DataSource, IBackgroundActivity, IActivity, IEventNotification
    {
        /// <summary>
        /// InnerClose runs its teardown through this, and the line handler only dispatches a line
        /// while CanEnter is true.
        /// </summary>
        private readonly EnterOnce _closeLock = new EnterOnce();
        private readonly SerialDataSourceInfo _info;
        private IActivity _connectionPoller;
        private readonly ICommandService _commandService;
        private SerialPortOptions _options;
        /// <summary>
        /// Lines starting with either prefix are routed away from the data stream. The command
        /// prefix is also put in front of command responses written back to the device.
        /// </summary>
        private const string ManifestPrefix = "#MANIFEST";
        private const string CommandPrefix = "#COMMAND";

        /// <summary>
        /// Null before the first CreateSerialPort and after InnerClose replaces it, which is why
        /// most members check it before use.
        /// </summary>
        private SerialPort _serialPort = null;

        /// <summary>
        /// Private, so that construction goes through Create, which also assigns _connectionPoller,
        /// the field used by Open, InnerClose and DisposeAsync.
        /// </summary>
        private SerialDataSource(SerialDataSourceInfo info, IDataSink dataSink, ILogger logger, IPollingActivityFactory pollFactory,
            IUserSettings userSettings, ICommandService commandService)
            : base(dataSink, logger, null)
        {
            Type = "Serial";
            IsReadOnly = false;

            // Options are looked up by the COM port found in the display name. "USB Serial Device
            // (COM3)" becomes "USB Serial Device ()" and then "USB Serial Device" once the port
            // and the empty brackets are removed.
            var comPort = info.DisplayName.ExtractCOMPort();
            _info = info;
            _options = userSettings.GetSerialPortOptions(comPort);
            _commandService = commandService;

            // Remove the COM port from the name.
            this.DisplayName = info.DisplayName.Replace(comPort, "").Replace("()", "").Trim();

            this.Image = info.ConnectImage;
            this.DisconnectImage = info.DisconnectImage;

            // The port must exist before BaudRate or NameSuffix is used; NameSuffix reads
            // PortName without a null check.
            CreateSerialPort();

            this.EventNotify = new DataStreamerEventNotification(this);
        }

        public static async Task<SerialDataSource> Create(SerialDataSourceInfo info, IDataSink dataSink,
            ILogger logger, IPollingActivityFactory pollFactory, IUserSettings userSettings, ICommandService commandService)
        {
            var serial = new SerialDataSource(info, dataSink, logger, pollFactory, userSettings, commandService);

            // The poller has to be assigned before Open is called, because Open starts it without
            // a null check.
            serial._connectionPoller = await pollFactory.Start(serial, 2000, false);

            return serial;
        }

        public int BaudRate
        {
            get
            {
                if (_serialPort == null)
                {
                    // With no port object, for example after a close, the rate comes from the
                    // options, or 9600 if none is set.
                    return _options.BaudRate ?? 9600;
                }
                return _serialPort.BaudRate;
            }
        }

        public override string NameSuffix => " (" + _serialPort.PortName + ")";

        public override string ConnectActivityName => "ConnectDevice";

        public override string ReadActivityName => "StreamDeviceData";

        /// <summary>
        /// Callers get a new instance built from the current options. A change only takes effect
        /// through SetOptions.
        /// </summary>
        public SerialPortOptions Options => new SerialPortOptions(_options);

        /// <summary>
        /// Applying new options restores the earlier state. The status is captured first, the port
        /// is closed and rebuilt with the new settings, and then it is reopened if it was Opened,
        /// or reopened and read again if it was Reading. A closed source just gets a new, unopened
        /// port.
        /// </summary>
        public async Task SetOptions(SerialPortOptions value)
        {
            if (_options != value)
            {
                _options = value;

                var status = Status;

                if (IsOpen)
                {
                    InnerClose();
                }

                CreateSerialPort();

                if (status == DataSourceStatus.Opened || status == DataSourceStatus.Reading)
                {
                    await Open();
                    if (status == DataSourceStatus.Reading)
                    {
                        await StartReading();
                    }
                }
            }
        }

        public override bool IsOpen => _serialPort?.IsOpen ?? false;

        /// <summary>
        /// Opening starts the poller and the base open only after the port reports open.
        /// UnauthorizedAccessException and any other failure set the status to Closed and surface
        /// as the "in use" ApplicationException.
        /// </summary>
        public override async Task Open()
        {
            try
            {
                // Closing disposes the port, so one is made again for a new Open.
                if (_serialPort == null)
                {
                    CreateSerialPort();
                }
                _serialPort.Open();
                if (_serialPort.IsOpen)
                {
                    await _connectionPoller.Start();
                    await base.Open();
                }
                else
                {
                    throw new ApplicationException("DataStreamerSerialDataSourceExceptionNotConnected");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                await UpdateStatus(DataSourceStatus.Closed);
                throw new ApplicationException("DataStreamerSerialDataSourceExceptionConnectInUse", ex);
            }
            catch (ApplicationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                await UpdateStatus(DataSourceStatus.Closed);
                throw new ApplicationException("DataStreamerSerialDataSourceExceptionConnectInUse", ex);
            }
        }

        public override async Task Close()
        {
            // A second Close on a closed source does nothing. Otherwise the port is released
            // before the base close runs.
            if (Status != DataSourceStatus.Closed)
            {
                InnerClose();
                await base.Close();
            }
        }

        public override async Task<bool> StartReading()
        {
            if (!_serialPort.IsOpen)
            {
                throw new ApplicationException("DataStreamerSerialDataSourceExceptionNotConnected");
            }

            // Bytes that arrived before reading began are dropped, so stale lines are not sent as
            // data.
            _serialPort.DiscardInBuffer();

            return await base.StartReading();
        }

        public override async Task DisposeAsync()
        {
            try
            {
                await base.DisposeAsync();
            }
            finally
            {
                await _connectionPoller.SafeStop();
            }
        }

        /// <summary>
        /// Writes the string to the device as one line and returns at once, doing nothing when
        /// read-only. A closed port is opened just for this write and closed again afterwards. The
        /// write is limited to 3000 ms, and its errors are swallowed, so the caller never sees a
        /// failure.
        /// </summary>
        public override Task ReceiveData(string data)
        {
            if (!IsReadOnly)
            {
                Task.Run(async () =>
                {
                    bool isOpen = _serialPort.IsOpen;
                    if (!isOpen)
                    {
                        _serialPort.Open();
                    }

                    try
                    {
                        await ReallyReceiveData(data).WithTimeout(3000);
                    }
                    catch (Exception)
                    {
                    }

                    // Only a port that this call opened is closed, so a port opened by Open stays
                    // open.
                    if (!isOpen)
                    {
                        _serialPort.Close();
                    }
                }).FireAndForget();
            }

            return Task.CompletedTask;
        }

        private async Task ReallyReceiveData(string data)
        {
            // Yielding returns an unfinished task before the blocking WriteLine, so WithTimeout
            // already holds the task when the write starts.
            await Task.Yield();
            try
            {
                _serialPort.WriteLine(data);
            }
            catch (Exception)
            {
            }

            await Task.CompletedTask;
        }

        public int Delay
        {
            get; set;
        }

        /// <summary>
        /// Returns false in every path. A null port means there is nothing to watch. A port that is
        /// no longer open is treated as a lost device: it is closed and the status becomes
        /// ConnectionMissing.
        /// </summary>
        public async Task<bool> DoWork()
        {
            if (_serialPort == null)
            {
                return false;
            }
            else if (!(_serialPort?.IsOpen ?? false))
            {
                try
                {
                    InnerClose();
                    await UpdateStatus(DataSourceStatus.ConnectionMissing);
                    return false;
                }
                catch (Exception ex)
                {
                    // If closing fails, only a warning is logged and the method continues to the
                    // read below.
                    await TrackWarning(ex, "DoWork");
                    // Don't throw, as we don't want the package activity to stop
                }
            }

            // We need to read the serial buffer continuously. Otherwise,
            // the buffer would fill up with unprocessed data.
            try
            {
                var waiting = _serialPort.BytesToRead;
                if (waiting < 0)
                {
                    // A port whose device is gone can answer the count with -1 instead of failing.
                    throw new System.IO.IOException("DataStreamerSerialDataSourceExceptionNotConnected");
                }
                while (waiting > 0)
                {
                    // Lines that the port's events left in the buffer go to the same handler, so
                    // none is lost. A round that reads nothing waits for the next poll.
                    _serialPort_DataReceived(_serialPort, null);
                    var left = _serialPort.BytesToRead;
                    // Example: 40 bytes waiting, a line is read, and 25 remain, so waiting becomes
                    // 25. If the next round still leaves 25, nothing was read and waiting becomes
                    // 0.
                    waiting = left < waiting ? left : 0;
                }
            }
            catch (Exception)
            {
                // A port whose device is gone can still report IsOpen, but reading it fails:
                // that is the same lost connection.
                InnerClose();
                await UpdateStatus(DataSourceStatus.ConnectionMissing);
            }

            return false;
        }

        /// <summary>
        /// The activity members only complete; the port's lifetime is handled by Open, Close and
        /// InnerClose.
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

        /// <summary>
        /// Builds a port on the device's port name. Only options that have a value override the
        /// SerialPort defaults, and then the two handlers are attached.
        /// </summary>
        private void CreateSerialPort()
        {
            _serialPort = new SerialPort(_info.Port);

            if (_options.BaudRate.HasValue)
            {
                _serialPort.BaudRate = _options.BaudRate.Value;
            }
            if (_options.Parity.HasValue)
            {
                _serialPort.Parity = _options.Parity.Value;
            }
            if (_options.DataBits.HasValue)
            {
                _serialPort.DataBits = _options.DataBits.Value;
            }
            if (_options.StopBits.HasValue)
            {
                _serialPort.StopBits = _options.StopBits.Value;
            }
            if (_options.Handshake.HasValue)
            {
                _serialPort.Handshake = _options.Handshake.Value;
            }
            if (_options.RtsEnable.HasValue)
            {
                _serialPort.RtsEnable = _options.RtsEnable.Value;
            }
            if (_options.ReadTimeout.HasValue)
            {
                _serialPort.ReadTimeout = _options.ReadTimeout.Value;
            }
            if (_options.WriteTimeout.HasValue)
            {
                _serialPort.WriteTimeout = _options.WriteTimeout.Value;
            }

            _serialPort.DataReceived += _serialPort_DataReceived;
            _serialPort.ErrorReceived += _serialPort_OnSerialErrorReceived;
        }

        private void InnerClose()
        {
            // The poller is stopped first so DoWork does not poll a port that is being disposed.
            // The handlers are detached before disposal so events from the old port no longer
            // reach this object.
            _closeLock.Enter(() =>
            {
                _connectionPoller?.Stop();
                if (_serialPort != null)
                {
                    _serialPort.DataReceived -= _serialPort_DataReceived;
                    _serialPort.ErrorReceived -= _serialPort_OnSerialErrorReceived;
                    _serialPort = _serialPort.SafeDispose(Logger);
                }
            });
        }

        private async Task TrackError(Exception ex, string methodName)
        {
            await Logger.TrackError(ex, LogCategory.DataSource, nameof(SerialDataSource), methodName);
        }

        private async Task TrackWarning(Exception ex, string methodName)
        {
            await Logger.TrackWarning(ex, LogCategory.DataSource, nameof(SerialDataSource), methodName);
        }

        /// <summary>
        /// async void because it is an event handler, so the logging call cannot be awaited by the
        /// port.
        /// </summary>
        private async void _serialPort_OnSerialErrorReceived(object sender, SerialErrorReceivedEventArgs args)
        {
            await TrackWarning(new Exception(args.ToString()), nameof(_serialPort_OnSerialErrorReceived));
        }

        /// <summary>
        /// Called by the port's DataReceived event and by DoWork with null args, and it reads one
        /// line per call. ReadLine waits for a newline and throws TimeoutException once ReadTimeout
        /// passes, and that exception is ignored below.
        /// </summary>
        private async void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs args)
        {
            try
            {
                var data = _serialPort.ReadLine();

                if (_closeLock.CanEnter)
                {
                    if (data.StartsWith(ManifestPrefix))
                    {
                        // "#MANIFEST abc" becomes "abc": the 9 prefix characters are cut off and
                        // the rest is trimmed.
                        data = data.Substring(ManifestPrefix.Length).Trim();
                        try
                        {
                            DataSourceService.ManifestService.Load(data);
                        }
                        catch (Exception innerException)
                        {
                            await TrackWarning(new Exception("A manifest was received but was not in the right format", innerException), nameof(_serialPort_DataReceived));
                        }
                    }
                    else if (data.StartsWith(CommandPrefix))
                    {
                        data = data.Substring(CommandPrefix.Length).Trim();
                        // A new handler per command, with a client that writes its result back
                        // through this source.
                        var handler = new CommandHandler(new CommandClient(this), _commandService);
                        await handler.Handle("", data);
                    }
                    else if (this.Status == DataSourceStatus.Reading || this.Status == DataSourceStatus.Recording)
                    {
                        await SendDataEvent(data);
                    }
                }
            }
            catch (TimeoutException)
            {
                // Can happen - nothing to do here, we should never throw across an event boundary
            }
            catch (System.Threading.ThreadAbortException)
            {
                // We don't track a thread abort exception, it can happen when the app shuts down
            }
            catch (System.IO.IOException)
            {
                //At some point the serial port closes and this exception is thrown.
            }
            catch (System.InvalidOperationException)
            {
                //At some point the serial port closes and this exception is thrown.
            }
            catch (Exception ex)
            {
                await TrackError(ex, nameof(_serialPort_DataReceived));
            }
        }

        /// <summary>
        /// Serializes a command result to JSON with DataContractJsonSerializer and writes
        /// "#COMMAND" followed by that JSON to the device. It reports true even if the write later
        /// fails, because ReceiveData only queues the write.
        /// </summary>
        private class CommandClient : ICommandClient
        {
            private readonly SerialDataSource _serialDataSource;

            internal CommandClient(SerialDataSource serialDataSource)
            {
                _serialDataSource = serialDataSource;
            }

            public async Task<bool> SendResponse(string command, Core.CommandResult result)
            {
                using (var jsonStream = new System.IO.MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(Core.CommandResult));
                    serializer.WriteObject(jsonStream, result);
                    // The stream is rewound so the reader starts at the JSON that was just
                    // written.
                    jsonStream.Position = 0;
                    using (var reader = new System.IO.StreamReader(jsonStream))
                    {
                        var json = reader.ReadToEnd();
                        await _serialDataSource.ReceiveData(CommandPrefix + json);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Forwards an event to the device only when a manifest exists and is not generated; a null
        /// manifest counts as generated. The line is "#EVENT" plus the name, then a comma and the
        /// parameters when they are not blank, for example "#EVENTStart" when there are no
        /// parameters.
        /// </summary>
        public async Task OnEvent(string eventName, object eventParams = null)
        {
            if (!(Manifest?.IsGenerated ?? true))
            {
                string serialEvent = $"#EVENT{eventName}";

                string commaDelimitedEventParams = eventParams?.ToDictionary()?.ToCommaDelimited();
                if (!string.IsNullOrWhiteSpace(commaDelimitedEventParams))
                {
                    serialEvent += $",{commaDelimitedEventParams}";
                }

                await ReceiveData(serialEvent);
            }
        }
    }
}
