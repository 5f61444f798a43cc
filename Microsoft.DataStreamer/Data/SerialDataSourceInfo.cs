/*
 * Data holder for one serial device, which carries its description, manufacturer, COM port and
 * device-type text.
 */
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.Data
{
    public class SerialDataSourceInfo : DataSourceInfo
    {
        public string Description { get; set; }

        public string Manufacturer { get; set; }

        public string Port { get; set; }

        public string DeviceType { get; set; }
    }
}
