/*
 * Lists serial devices through WMI and builds SerialDataSource objects for them. GetDataSources
 * runs a PnP query, turns each match into a SerialDataSourceInfo, skips excluded names, then sets
 * the factory and images on each one it keeps. Create later turns such an info into a connected
 * source, passing along the shared settings and poller factory. Images come from a static table
 * keyed by device type, with "unknown" as the fallback.
 */
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using Microsoft.DataStreamer.Serial.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Management;
using System.Threading.Tasks;

namespace Microsoft.DataStreamer.Serial
{
    [ExcludeFromCodeCoverage]
    public class SerialDataSourceFactory : IDataSourceFactory
    {
        private readonly ILogger _logger;
        private readonly IPollingActivityFactory _pollFactory;
        private readonly IUserSettings _userSettings;
        private readonly IFileSystem _fileSystem;
        private readonly IAPIInfo _apiInfo;
        private readonly ILocalizedContent _localization;
        private readonly IList<string> _exclusionList;

        public SerialDataSourceFactory(IPollingActivityFactory pollFactory, ILogger logger,
            IUserSettings userSettings,
            IFileSystem fileSystem, IAPIInfo apiInfo, ILocalizedContent localization, IList<string> exclusionList )
        {
            _logger = logger;
            _pollFactory = pollFactory;
            _userSettings = userSettings;
            _fileSystem = fileSystem;
            _apiInfo = apiInfo;
            _localization = localization;

            _exclusionList = exclusionList;
        }

        /// <summary>
        /// Each source gets its own CommandService, built over the workbook passed in here.
        /// </summary>
        public async Task<IDataSource> Create( DataSourceInfo info, IDataSink dataSink, IStreamerWorkbook workbook )
        {
            // If info is not a SerialDataSourceInfo the cast gives null and construction fails on
            // the null info.
            return await SerialDataSource.Create(info as SerialDataSourceInfo, dataSink, _logger, _pollFactory, _userSettings,
                new CommandService(workbook, _fileSystem, _logger, _apiInfo, _localization));
        }

        public async Task<IList<DataSourceInfo>> GetDataSources()
        {
            var devices = new List<DataSourceInfo>();

            // Lists the PnP devices whose setup class GUID is the one given in the query.
            using (var managementSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""))
            {
                using (var deviceCollection = managementSearcher.Get())
                {
                    foreach (var device in deviceCollection)
                    {
                        // Each WMI object becomes an info before filtering, so the exclusion check
                        // sees the same display name the user is shown.
                        var info = (device as ManagementObject).ToSerialDataSourceInfo();

                        // The exclusion check compares display names that still include the COM
                        // port. A null list excludes nothing.
                        if (!_exclusionList?.Contains(info.DisplayName, true) ?? true)
                        {
                            info.Factory = this;
                            // Images are resolved before the info is added, so every returned
                            // device has both a connect and a disconnect image.
                            ResolveImages(info);
                            devices.Add(info);
                        }
                    }
                }
            }

            // The WMI query runs synchronously, and the list is only wrapped in a completed task.
            return await Task.FromResult(devices);
        }

        /// <summary>
        /// Keys must equal DeviceType exactly; every other type falls back to the "unknown" entry.
        /// </summary>
        private static readonly Dictionary< string, (Image, Image) > _images = new Dictionary<string, (Image, Image)>()
        {
            { SerialDeviceType.AdafruitCircuitPlayground, ( Resources.Device_AdafruitCircuitPlayground, Resources.Device_AdafruitCircuitPlayground_Disconnect ) },
            { SerialDeviceType.ArduinoUno, ( Resources.Device_ArduinoUno, Resources.Device_ArduinoUno_Disconnect ) },
            { SerialDeviceType.BBCMicroBit, ( Resources.Device_Microbit, Resources.Device_Microbit_Disconnect ) },
            { "unknown", (Resources.Device_Unknown, Resources.Device_Unknown_Disconnect ) }
        };

        private static void ResolveImages( SerialDataSourceInfo info )
        {
            var key = info.DeviceType;

            // For example, a DeviceType of "USB mbed serial port" is not a key but contains the
            // substring, so it gets the micro:bit images. "USB Serial Device" falls to "unknown".
            // string.Contains is case-sensitive, so "MBED Serial Port" also falls to "unknown".
            if ( !_images.ContainsKey( key ) )
            {
                // Descriptions containing "mbed serial port" get the micro:bit images.
                key = key.Contains( "mbed serial port" ) ? SerialDeviceType.BBCMicroBit : "unknown";
            }

            // Both images come from the same entry, so the connect and disconnect images always
            // belong to one device type.
            info.ConnectImage = _images[ key ].Item1;
            info.DisconnectImage = _images[ key ].Item2;
        }
    }
}
