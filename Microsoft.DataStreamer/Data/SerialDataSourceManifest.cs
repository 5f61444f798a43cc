/*
 * Serial flavour of a data source manifest, which adds a baud rate and can make a shallow copy of
 * itself.
 */
using System.Collections.Generic;

namespace Microsoft.DataStreamer.Data
{
    public class SerialDataSourceManifest : DataSourceManifest
    {
        public int BaudRate { get; set; }

        /// <summary>
        /// Scalar fields are copied across, while the channel and command lists become new List
        /// instances over the same items, so adding to or removing from the copy's lists leaves
        /// this manifest's lists alone.
        /// </summary>
        public override DataSourceManifest ShallowClone()
        {
            return new SerialDataSourceManifest()
            {
                Id = this.Id,
                Version = this.Version,
                Name = this.Name,
                BaudRate = this.BaudRate,
                IsGenerated = this.IsGenerated,
                DataInterval = this.DataInterval,
                Channels = new List<Channel>(Channels),
                Commands = new List<Command>(Commands)
            };
        }
    }
}
