/*
 * Ties data source services, factory-made worksheets, a display activity and a recording activity
 * together for one workbook. Connecting adds a source to a bag, pushes its connect activity on a
 * stack, creates the worksheets and makes the source the sink for Data Out. Start, stop and
 * recording calls fan out to every source in parallel through IterateDataSources, which logs each
 * source's errors. An optional timer ends reading after a set duration. Disconnecting replaces the
 * bag, stops the connect activities newest first and disposes the worksheets. The constructor
 * routes sheet calculate and before-delete events to the handlers at the end of the class.
 */
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using Microsoft.DataStreamer.Views;
using Microsoft.DataStreamer.Workbook;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace Microsoft.DataStreamer.StreamerUI
{
    public class StreamerWorkbook : Workbook.Workbook, IStreamerWorkbook
    {
        private readonly ILocalizedContent _localization;
        private readonly IWorkbookDisplayActivityFactory _displayFactory;
        private readonly IRecordingActivityFactory _recordingFactory;
        private readonly IRibbon _ribbon;
        private readonly IStreamerWorksheetFactory _worksheetFactory;

        /// <summary>
        /// All connected sources. ActiveDataSource is whichever the bag yields first, and
        /// ConcurrentBag does not tie that to insertion order. Disconnect and DisconnectAll replace
        /// the whole bag rather than clearing it.
        /// </summary>
        private ConcurrentBag<IDataSourceService> _dataSources = new ConcurrentBag<IDataSourceService>();
        /// <summary>
        /// A stack, so the disconnect loops stop connect activities newest first.
        /// </summary>
        private readonly Stack<IActivity> _connectActivities = new Stack<IActivity>();

        /// <summary>
        /// Created only when StartReading gets a duration under 1000 hours; its Elapsed handler
        /// stops reading.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Non-null while reading, which is exactly what IsReading reports.
        /// </summary>
        private IBackgroundActivity _displayActivity;
        /// <summary>
        /// Takes whatever the factory, SafePause or SafeStop returns, and later pause or stop calls
        /// act on that value.
        /// </summary>
        private IActivity _recording;
        /// <summary>
        /// The Data In and manifest sheets, refilled by OnInitializeWorksheets, that get the
        /// "ClearGhostChannels" message.
        /// </summary>
        private readonly IList<IWorksheet> _manifestWorksheets = new List<IWorksheet>();

        /// <summary>
        /// Rows and channels from the last RangeSetup. OnDimensionsChange compares them with
        /// RowCount and ChannelCount to decide whether setup must run again.
        /// </summary>
        private int _currentRows;
        private int _currentChannels;
        private IDataDisplay _dataDisplay;

        /// <summary>
        /// Set on the first DisposeAsync, so later calls do nothing.
        /// </summary>
        private bool _disposed;

        public StreamerWorkbook(WorkbookInjectors injectors, IWorkbookImpl impl, IWorkbookProperties properties, IStreamerWorksheetFactory worksheetFactory) : base(injectors, impl, properties)
        {
            _worksheetFactory = worksheetFactory;

            _localization = injectors.LocalizedContent;
            _displayFactory = injectors.DisplayFactory;
            _recordingFactory = injectors.RecordingFactory;
            _ribbon = injectors.Ribbon;

            // The calculate event pushes Data Out values, and before-delete disposes the factory's
            // copy of the sheet.
            _impl.OnSheetCalculate = worksheet_Calculate;
            _impl.OnSheetBeforeDelete = worksheet_SheetBeforeDelete;
        }

        #region Public State Members
        public IDataSourceService ActiveDataSource => _dataSources.FirstOrDefault();

        public bool IsReading => _displayActivity != null;

        public IDataWorksheet DataInWorksheet => _worksheetFactory.DataInWorksheet;

        public IDataWorksheet DataOutWorksheet => _worksheetFactory.DataOutWorksheet;

        public ISettingsWorksheet SettingsWorksheet => _worksheetFactory.SettingsWorksheet;

        public IWorksheet ManifestWorksheet => _worksheetFactory.ManifestWorksheet;

        public IWorksheet CommandsWorksheet => _worksheetFactory.CommandsWorksheet;

        protected bool HaveSettingsWorksheet => _worksheetFactory.HaveSettingsWorksheet;
        #endregion /Public State Members

        internal IWorkbookImpl Implementation => _impl;

        #region State Settings
        public override void SetChannelCount(int count)
        {
            base.SetChannelCount(count);
            // The settings sheet is optional, so the count reaches it only when the factory has
            // one.
            if (HaveSettingsWorksheet)
                SettingsWorksheet.DataChannels = count;
        }

        public async override Task<bool> Activate()
        {
            // The explicit cast requires the injected UserNotification to also implement
            // IAdvancedWindowManager.
            if (await base.Activate())
            {
                ((IAdvancedWindowManager)_injectors.UserNotification).ActiveWorkbook = this;
                return true;
            }

            return false;
        }

        public override void UpdateRibbon()
        {
            _ribbon.UpdateUI(this);
        }

        /// <summary>
        /// Records the current dimensions, sets up both data sheets, and re-renders the manifest
        /// sheet only when the channel count moved. For example, channels going from 4 to 6
        /// re-render it, while rows going from 100 to 200 alone do not.
        /// </summary>
        public void RangeSetup()
        {
            // rows is handled via _currentRows everywhere else in this class, so only worry about chanels
            var channelsChanged = _currentChannels != ChannelCount.Value;
            _currentRows = RowCount.Value;
            _currentChannels = ChannelCount.Value;

            DataInWorksheet.RangeSetup();
            DataOutWorksheet.RangeSetup();

            if (channelsChanged)
            {
                // ManifestWorksheet can be null, in which case the re-render is skipped.
                ManifestWorksheet?.ReRender();
            }
        }

        public void UpdateDisplay()
        {
            // _dataDisplay is assigned only in OnInitializeWorksheets, so this must come after
            // that call.
            _dataDisplay.UpdateDisplay();
        }
        #endregion /State Settings

        #region Data Source Handling
        public async Task OutputData(string dataOut)
        {
            // Sources are sent the data one after another, each awaited in turn, not in parallel
            // as IterateDataSources does.
            foreach (var dataSource in _dataSources)
                await dataSource.OutputData(dataOut);
        }

        public async Task ConnectDataSource(IDataSourceService dataSource)
        {
            // Peek at the manifest prior to starting the data source
            if (!dataSource.ManifestService.CheckMismatched()) return;

            PendingClose = false;
            _dataSources.Add(dataSource);

            // The connect activity goes on the stack so that Disconnect and DisconnectAll stop it
            // later.
            _connectActivities.Push(await dataSource.StartActivity(dataSource.ConnectActivityName));
            ShowWorksheets();

            ClearGhostChannels();

           // Each connect replaces the sink, so Data Out writes to the most recently connected
           // source.
           DataOutWorksheet.DataSink = dataSource;

            SetMetadata();

            await dataSource.UpdateStatus(DataSourceStatus.Connect);

            UpdateRibbon();
        }

        public void AddDataSink(IDataSink sink)
        {
            foreach (var ds in _dataSources) ds.AddDataSink(sink);
        }

        public void RemoveDataSink(IDataSink sink)
        {
            foreach (var ds in _dataSources) ds.RemoveDataSink(sink);
        }

        /// <summary>
        /// Unlike Disconnect, this stops reading and disposes every source before dropping them.
        /// </summary>
        public async Task DisconnectAll()
        {
            await StopReading();

            await IterateDataSources(async ds => await ds.SafeDisposeAsync(), nameof(DisconnectAll));
            _dataSources = new ConcurrentBag<IDataSourceService>();

            while (_connectActivities.Count > 0) await _connectActivities.Pop().SafeStop(Logger);

            _worksheetFactory.DisposeWorksheets();
        }

        public async Task Disconnect()
        {
            // Only drops references. Sources are neither stopped nor disposed here, and
            // OnStatusChange calls this on Fail.
            _dataSources = new ConcurrentBag<IDataSourceService>();

            while (_connectActivities.Count > 0) await _connectActivities.Pop().SafeStop(Logger);

            _worksheetFactory.DisposeWorksheets();
        }

        public void ShowWorksheets()
        {
            _worksheetFactory.InitializeWorksheets();
        }
        #endregion /Data Source Handling

        #region Reading Activities
        /// <summary>
        /// numSamples defaults to 0 and goes to each source unchanged. Any earlier display activity
        /// is stopped before a new one starts with the current DataDelay.
        /// </summary>
        public async Task StartReading(int numSamples = 0, TimeSpan? duration = null)
        {
            // Wrap in awaiter to support calling simultaneously from multiple sources
            _displayActivity = await _displayActivity.SafeStop();
            _displayActivity = await _displayFactory.CreateDisplayActivity(this, Logger, DataDelay.Value);
            // A timer left from an earlier run would end this one at its own time.
            _timer = _timer.SafeDispose();

            // Durations of 1000 hours or more are treated as unlimited and get no timer.
            if (duration.HasValue && duration.Value.TotalHours < 1000)
            {
                // The interval is the duration in milliseconds, so 30 minutes gives 1,800,000.
                _timer = new System.Timers.Timer(duration.Value.TotalMilliseconds);
                _timer.Elapsed += Timer_Elapsed;
            }

            await IterateDataSources(async dataSource =>
            {
                // Each source reads at the same interval as the display activity just created.
                dataSource.ReadInterval = DataDelay.Value;
                await dataSource.StartReading(numSamples);
            }, nameof(StartReading));

            // The timer starts only after every source has been started, so the duration counts
            // from the start of reading.
            if (_timer != null)
            {
                _timer.Enabled = true;
            }
        }

        public async Task StopReading()
        {
            // Recording is stopped first so that it ends before its input does.
            await StopRecording();

            await Task.WhenAll(new List<Task>
            {
                Task.Run(async () => _displayActivity = await _displayActivity.SafeStop()),
                IterateDataSources(async dataSource => await dataSource.StopReading(), nameof(StopReading))
            });
        }
        #endregion /Reading Activities

        #region Recording Activities
        public async Task StartRecording(IUserNotification userNotification = null)
        {
            // Failures are tracked, not thrown. If Create throws, no source is told recording
            // started.
            try
            {
                _recording = await _recordingFactory.Create(this, userNotification);

                await IterateDataSources(async dataSource =>
                {
                    await dataSource.StartedRecording();
                }, nameof(StartRecording));
            }
            catch (Exception ex)
            {
                await TrackError(ex, nameof(StartRecording));
            }
        }

        public async Task PauseRecording()
        {
            // With no recording in progress nothing happens and no source is notified.
            if (_recording != null)
            {
                _recording = await _recording.SafePause(Logger);

                await IterateDataSources(async dataSource =>
                {
                    await dataSource.StoppedRecording();
                }, nameof(PauseRecording));
            }
        }

        public async Task StopRecording()
        {
            if (_recording != null)
            {
                // StopReading calls this, so stopping reading always ends a recording.
                _recording = await _recording.SafeStop(Logger);

                await IterateDataSources(async dataSource =>
                {
                    await dataSource.StoppedRecording();
                }, nameof(StopRecording));
            }
        }

        public async Task ClearData()
        {
            // The local sheet is cleared first, and then every source is told to reset its input.
            DataInWorksheet.ClearData();

            await IterateDataSources(async dataSource =>
            {
                await dataSource.DataInReset();
            }, nameof(ClearData));
        }
        #endregion /Recording Activities

        #region Manifest Workflow
        public void OnUpdateChannel(DataSourceManifest.Channel channel, int index, string propName)
        {
            DataInWorksheet.OnUpdateChannel(channel, index, propName);
        }

        public void OnUpdateManifest(string propName)
        {
            DataInWorksheet.OnUpdateManifest(propName);
        }

        public async Task SetManifest(string manifestJson)
        {
            if (ActiveDataSource != null)
            {
                // Nothing happens when no source is connected.
                await ActiveDataSource?.ManifestService.SetManifest(manifestJson);
            }
        }

        public void ReRenderManifestWorksheets()
        {
            ManifestWorksheet.ReRender();
            DataInWorksheet.ReRender();
        }

        public string ExistingManifest
        {
            get
            {
                // The manifest JSON is read from row 1 at ManifestView.JsonColumn of the manifest
                // sheet.
                return GetCellValue(StreamerWorksheetFactory.ManifestWorksheetInfo, 1, ManifestView.JsonColumn);
            }
        }

        public string GetExistingId(out bool isGenerated)
        {
            var manifestWorksheetImpl = _impl.FindWorksheet(StreamerWorksheetFactory.ManifestWorksheetInfo);
            // True unless the "Manifest_Generated" range reads "0". With no manifest sheet, null
            // differs from "0", so this gives true while the returned id is null.
            isGenerated = manifestWorksheetImpl?.GetRangeValue("Manifest_Generated") != "0";
            return manifestWorksheetImpl?.GetRangeValue("Manifest_Id");
        }

        /// <summary>
        /// Returns null when there is no Data In sheet. Otherwise it returns one entry per channel
        /// from the header row, starting at column 2: channel 0 comes from column 2 and channel 1
        /// from column 3. Empty cells give null entries, and 0 channels gives an empty list.
        /// </summary>
        public IList<string> GetChannelNames(int numChannels)
        {
            var worksheet = _impl.FindWorksheet(StreamerWorksheetFactory.DataInWorksheetInfo);
            if (worksheet == null) return null;

            var channels = new List<string>();
            for (var c = 0; c < numChannels; c++)
            {
                var cell = worksheet.GetCellValue(DataInView.HeaderRow, c + 2)?.ToString();
                channels.Add(cell);
            }

            return channels;
        }

        public bool PromptMismatched()
        {
            var result = _injectors.UserNotification.Prompt(PromptButtons.YesNoCancel, _localization["MessageBox_MismatchedDataSources"]);

            // Only Yes gives true; No and Cancel both give false.
            return result == PromptButtons.Yes;
        }

        public async Task ReceiveData(string data)
        {
            await DataInWorksheet.ReceiveData(data);
        }
        #endregion /Manifest Workflow

        #region IDataDisplay
        public async Task OnStatusChange(DataSourceStatus status)
        {
            // Disconnect stops reading but keeps the sources, while Fail drops every source and
            // worksheet. The ribbon is refreshed for every status.
            switch (status)
            {
                case DataSourceStatus.Disconnect:
                    await StopReading();
                    break;
                case DataSourceStatus.Fail:
                    await Disconnect();
                    break;
            }

            UpdateRibbon();
        }

        public async Task OnDataSent(string data)
        {
            await Task.CompletedTask;
        }

        public void OnSettingsChange(IStreamerWorkbook workbook)
        {
            OnSettingsChange(workbook, true);
        }

        public void OnDimensionsChange(IStreamerWorkbook workbook)
        {
            var reset = true;
            // When dimensions moved, RangeSetup runs here and reset is passed as false. Otherwise
            // OnSettingsChange runs it. Either way it runs exactly once.
            if (_currentRows != RowCount.Value || _currentChannels != ChannelCount.Value)
            {
                RangeSetup();
                reset = false;
            }
            OnSettingsChange(workbook, reset);
        }
        #endregion /IDataDisplay

        #region IMessageSink
        public virtual void SendMessage(string msg)
        {
            // Any other message is ignored, and errors are tracked rather than thrown.
            if (msg == "ClearGhostChannels")
            {
                try
                {
                    ClearGhostChannels();
                    TrackEvent("GhostChannelsCleared").FireAndForget();
                }
                catch (Exception ex)
                {
                    TrackError(ex, nameof(ClearGhostChannels)).FireAndForget();
                }
            }
        }
        #endregion /IMessageSink

        #region Workbook Event Handlers
        private void OnSettingsChange(IStreamerWorkbook workbook, bool resetDimensions)
        {
            // Measured before RangeSetup. With no display activity the old delay counts as 0, but
            // nothing is applied then.
            var delayChanged = (_displayActivity?.Delay ?? 0) != workbook.DataDelay.Value;
            if (resetDimensions)
            {
                RangeSetup();
            }
            if (_displayActivity != null && delayChanged)
            {
                _displayActivity.Delay = workbook.DataDelay.Value;

                foreach (var ds in _dataSources)
                {
                    ds.ReadInterval = workbook.DataDelay.Value;
                    // Each source restarts at the new interval without being awaited. Only a
                    // faulted start is tracked, by the continuation.
                    ds.StartReading().ContinueWith(t => TrackError(t.Exception, nameof(OnSettingsChange)),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        /// <summary>
        /// Runs fnEach for every source at once on the thread pool. Each failure is tracked inside
        /// its own task, so one source's error neither stops the others nor makes WhenAll throw. An
        /// empty bag completes at once.
        /// </summary>
        private async Task IterateDataSources(Func<IDataSourceService, Task> fnEach, string methodName)
        {
            var tasks = new List<Task>();

            foreach (var dataSource in _dataSources)
            {
                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        await fnEach(dataSource);
                    }
                    catch (Exception ex)
                    {
                        await TrackError(ex, methodName);
                    }
                }));
            }

            await Task.WhenAll(tasks);
        }

        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _injectors.SynchronizationContext.Synchronize();
            await StopReading();
            // The timer is disposed after reading stops, so each timer ends one reading at most.
            _timer = _timer.SafeDispose();
        }

        private async Task worksheet_SheetBeforeDelete(string name)
        {
            try
            {
                await _worksheetFactory.DisposeWorksheet(name);
            }
            catch (Exception ex)
            {
                // Errors are tracked as critical and not passed back to the sheet event.
                await TrackCritical(ex, nameof(worksheet_SheetBeforeDelete));
            }
        }

        private async Task worksheet_Calculate(string name)
        {
            // Trigger fires when Excel marks for calculation but hasn't refreshed at runtime
            // Used here to force .Value2 refresh for DataOutWorksheet cells
            if (_worksheetFactory.HaveDataOutWorksheet(out var dataOut) && dataOut.Name == name)
                await dataOut.SendDataOut();
        }

        public void OnInitializeWorksheets(IDictionary<string, IWorksheet> worksheets, IDataDisplay dataDisplay, bool dataInCreated)
        {
            _dataDisplay = dataDisplay;

            // The dictionary must contain both "DataInWorksheet" and "ManifestWorksheet" keys.
            var dataInWorksheet = worksheets["DataInWorksheet"];

            // Cleared first so that repeated initialization does not add the sheets twice.
            _manifestWorksheets.Clear();
            _manifestWorksheets.Add(dataInWorksheet);
            _manifestWorksheets.Add(worksheets["ManifestWorksheet"]);

            // Activate the DataInWorksheet when it is first created; avoids showing an empty table otherwise
            if (dataInCreated)
            {
                dataInWorksheet.Activate();
            }
        }

        protected virtual void ClearGhostChannels()
        {
            // The manifest service drops ghost channels first, and then both manifest sheets are
            // told to do the same.
            ActiveDataSource?.ManifestService?.ClearGhostChannels();
            _manifestWorksheets.SendMessage("ClearGhostChannels");
        }
        #endregion /Workbook Event Handlers
        #region Disposal
        public async override Task DisposeAsync()
        {
            if (!_disposed)
            {
                // Set before awaiting, so a second call made during disposal returns at once.
                _disposed = true;
                // end any in-progress background tasks
                await DisconnectAll();

                await base.DisposeAsync();
            }
        }
        #endregion /Disposal
    }
}
