using System.Drawing;

namespace Microsoft.DataStreamer.Data
{
    /// <summary>
    /// A data source as listed to the user, with the factory that creates it.
    /// </summary>
    public class DataSourceInfo
    {
        public string DisplayName { get; set; }
        public string DeviceID { get; set; }
        public string PackageFamilyName { get; set; }
        public IDataSourceFactory Factory { get; set; }
        public Image ConnectImage { get; set; }
        public Image DisconnectImage { get; set; }
    }
}
