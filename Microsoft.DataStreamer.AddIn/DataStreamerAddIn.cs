/*
 * Builds the add-in's shared services once in the constructor and hands them to each workbook the
 * host opens. The logger, localization, synchronization context and polling factory made here are
 * shared by the workbook injectors and both data-source factories, so serial and app-service
 * sources log and poll through the same objects. OpenWorkbook must run before Connect or
 * ImportFile, because both read the Workbook property it sets. Every connection path goes through
 * the private Connect, which wraps the created source in a DataSourceService and, on any failure,
 * disconnects everything and reports the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using Microsoft.DataStreamer.Serial;
using Microsoft.DataStreamer.StreamerUI;
using Microsoft.DataStreamer.UWP.AppService;

namespace Microsoft.DataStreamer.AddIn
{
    /// <summary>
    /// The add-in as the host starts it: it makes the services, the data-source factories and,
    /// for the host's workbook, the streamer workbook and its sheets; it carries the ribbon's
    /// actions that the workbook has no method for.
    /// </summary>
    public class DataStreamerAddIn
    {
        /// <summary>
        /// Given whole to every workbook that OpenWorkbook creates, so all workbooks share one
        /// logger, one notification service and one synchronization context.
        /// </summary>
        private readonly WorkbookInjectors _injectors;
        /// <summary>
        /// GetDataSources reads the factories in list order, so serial sources are listed before
        /// app-service sources.
        /// </summary>
        private readonly IList<IDataSourceFactory> _factories;

        public DataStreamerAddIn(IUserNotification userNotification, IRibbon ribbon, TextWriter log, string settingsPath,
            string recordingFolder)
        {
            var logger = new Logger(log);
            var localization = new LocalizedContent();
            var syncContext = new StreamerSynchronizationContext();
            var pollFactory = new PollingActivityFactory(logger);
            var fileSystem = new FileSystem();
            // Read once here. A missing file gives the defaults, and its ExcludedDevices list goes
            // to the serial factory.
            var settings = UserSettings.Load(settingsPath);

            _injectors = new WorkbookInjectors
            {
                Logger = logger,
                LocalizedContent = localization,
                DisplayFactory = new WorkbookDisplayActivityFactory(),
                RecordingFactory = new RecordingActivityFactory(fileSystem, logger, recordingFolder),
                Ribbon = ribbon,
                UserNotification = userNotification,
                SynchronizationContext = syncContext
            };
            _factories = new List<IDataSourceFactory>
            {
                new SerialDataSourceFactory(pollFactory, logger, settings, fileSystem, null, localization, settings.ExcludedDevices),
                new AppServiceDataSourceFactory(logger, fileSystem, null, localization, syncContext, pollFactory)
            };
        }

        public StreamerWorkbook Workbook { get; private set; }

        public async Task<StreamerWorkbook> OpenWorkbook(IWorkbookImpl impl, IWorkbookProperties properties)
        {
            var worksheetFactory = new StreamerWorksheetFactory(_injectors.LocalizedContent, _injectors.UserNotification,
                _injectors.SynchronizationContext);
            Workbook = new StreamerWorkbook(_injectors, impl, properties, worksheetFactory);
            // The worksheet factory is built before the workbook and gets it only afterwards, so
            // this assignment must come before Activate runs.
            worksheetFactory.Workbook = Workbook;
            await Workbook.Activate();
            // Refreshed after activation so the ribbon reflects the state of the newly opened
            // workbook.
            Workbook.UpdateRibbon();
            return Workbook;
        }

        public async Task<IList<DataSourceInfo>> GetDataSources()
        {
            var sources = new List<DataSourceInfo>();
            // The factories are awaited one after another. An exception from any of them
            // propagates and discards the sources already gathered.
            foreach (var factory in _factories)
            {
                sources.AddRange(await factory.GetDataSources());
            }
            return sources;
        }

        public async Task Connect(DataSourceInfo info)
        {
            // The workbook is passed both as the data sink and as the workbook.
            await Connect(() => info.Factory.Create(info, Workbook, Workbook));
        }

        public async Task ImportFile(string path)
        {
            // A file goes through the same connect path as a device, with the workbook as its
            // sink.
            await Connect(() => Task.FromResult<IDataSource>(new FileDataSource(path, Workbook, _injectors.Logger)));
        }

        /// <summary>
        /// A failed connection leaves nothing connected; its message, a text key or a text, is
        /// shown to the user.
        /// </summary>
        private async Task Connect(Func<Task<IDataSource>> create)
        {
            try
            {
                // create runs inside the try, so a factory that throws while creating the source
                // is handled the same way as a failed connect.
                await Workbook.ConnectDataSource(new DataSourceService(await create(), Workbook));
            }
            catch (Exception ex)
            {
                await _injectors.Logger.TrackError(ex, LogCategory.App, nameof(DataStreamerAddIn), nameof(Connect));
                // Disconnects every source, not only the one that failed, and then refreshes the
                // ribbon so it no longer shows a connection.
                await Workbook.DisconnectAll();
                Workbook.UpdateRibbon();
                _injectors.UserNotification.Error(ex.Message);
            }
        }
    }
}
