/*
 * Finds the app service providers registered under the shared connection name and lists each one
 * as an AppServiceDataSourceInfo. Each entry carries the app's display name, package family name,
 * id and logo. Create then builds an AppServiceDataSource for a chosen info, with a new
 * CommandService bound to the given workbook. Logo loading and the provider lookup both block on
 * their async calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Storage.Streams;

namespace Microsoft.DataStreamer.UWP.AppService
{

    [ExcludeFromCodeCoverage]
    public class AppServiceDataSourceFactory : IDataSourceFactory
    {
        private readonly ILogger _logger;
        private readonly IFileSystem _fileSystem;
        private AppServiceConnection _connection;
        private readonly IAPIInfo _apiInfo;
        private readonly ILocalizedContent _localization;
        private readonly ISynchronizationContext _syncContext;
        private readonly IPollingActivityFactory _pollingActivityFactory;

        public AppServiceDataSourceFactory(
            ILogger logger,
            IFileSystem fileSystem,
            IAPIInfo apiInfo,
            ILocalizedContent localization,
            ISynchronizationContext syncContext,
            IPollingActivityFactory pollingActivityFactory
            )
        {
            _logger = logger;
            _fileSystem = fileSystem;
            _apiInfo = apiInfo;
            _localization = localization;
            _syncContext = syncContext;
            _pollingActivityFactory = pollingActivityFactory;
        }

        public async Task<IDataSource> Create(DataSourceInfo info, IDataSink dataSink, IStreamerWorkbook workbook)
        {
            // The info must be an AppServiceDataSourceInfo. The as-cast gives null for any other
            // type, and the constructor reads its properties.
            return await Task.FromResult(
                new AppServiceDataSource(this, info as AppServiceDataSourceInfo, dataSink, _logger,
                    new CommandService(workbook, _fileSystem, _logger, _apiInfo, _localization),
                    _localization, _syncContext, _pollingActivityFactory)
                );
        }


        public async Task<IList<DataSourceInfo>> GetDataSources()
        {
            var availableDataSources = new List<DataSourceInfo>();
            // Blocks on the lookup; the name must match the service the companion apps register.
            var result = AppServiceCatalog.FindAppServiceProvidersAsync(ApplicationServiceConnectConstants.AppServiceConnectionAppServiceName).AsTask().Result;

            // If the lookup returns null, an empty list is returned.
            if (result != null)
            {
                // Because the try wraps the whole loop, an exception partway through is logged and
                // the entries already added are still returned.
                try
                {
                    foreach (var app in result)
                    {
                        // One image object serves as both the connect and the disconnect image.
                        var img = GetImage(app);
                        var info = new AppServiceDataSourceInfo
                        {
                            Factory = this,
                            PackageFamilyName = app.PackageFamilyName,
                            DisplayName = app.DisplayInfo.DisplayName,
                            ConnectImage = img,
                            DisconnectImage = img,
                            DeviceID = app.Id
                        };
                        availableDataSources.Add(info);
                    }
                }
                catch (Exception ex)
                {
                    await _logger.TrackError(ex, LogCategory.DataSourceFactory, nameof(AppServiceDataSourceFactory), "GetDataSources");
                }
            }

            return availableDataSources;
        }

        /// <summary>
        /// Each read creates a new connection and overwrites _connection, so two reads give two
        /// different objects.
        /// </summary>
        internal AppServiceConnection Connection => _connection = new AppServiceConnection { AppServiceName = ApplicationServiceConnectConstants.AppServiceConnectionAppServiceName };

        /// <summary>
        /// Loads the app's logo at 64 by 64. It returns null when the app or its display info is
        /// null, or when loading fails for any reason.
        /// </summary>
        private static Image GetImage(AppInfo app)
        {
            if (app?.DisplayInfo == null)
            {
                return null;
            }

            try
            {
                using (var openLogo = app.DisplayInfo.GetLogo(new Windows.Foundation.Size(64.0, 64.0)).OpenReadAsync().AsTask())
                {
                    // Blocks until the logo stream opens.
                    openLogo.Wait();
                    using (Stream s = openLogo.Result.AsStream())
                    using (var logo = new Bitmap(s))
                    {
                        // The stream is disposed on exit, so a copy that does not read from it
                        // is returned.
                        return new Bitmap(logo);
                    }
                }
            }
            catch (Exception) //ignore im-loading-failed errors
            {
                return null;
            }
        }
    }
}
