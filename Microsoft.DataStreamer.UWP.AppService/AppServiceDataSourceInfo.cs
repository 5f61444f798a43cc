/*
 * Adds descriptive string properties to the data source description type. It also holds the shared
 * app service name and the command field keys as constants.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.DataStreamer.Data;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.UWP.AppService
{
    [ExcludeFromCodeCoverage]
    class AppServiceDataSourceInfo : DataSourceInfo
    {
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public string Port { get; set; }
        public string DeviceType { get; set; }
        
    }

    [ExcludeFromCodeCoverage]
    static class ApplicationServiceConnectConstants
    {
        public const string AppServiceDeviceID = "DataStreamerAppService";
        /// <summary>
        /// GetDataSources and the Connection property both use this name, so providers registered
        /// under any other name are not found.
        /// </summary>
        public const string AppServiceConnectionAppServiceName = "com.microsoft.datastreamerconnect";
        public const string DataCommandField = "Data";
        public const string ResultCommandField = "Result";
        public const string CommandCommandField = "Command";
        public const string ReadCommandField = "Read";
        public const string WrittenCommandField = "Written";
        public const string ReadDataCommandField = "ReadData";
    }
}
