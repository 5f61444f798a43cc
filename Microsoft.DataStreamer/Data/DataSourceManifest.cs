using System.Collections.Generic;
using System.Text.Json;

namespace Microsoft.DataStreamer.Data
{
    /// <summary>
    /// Describes a data source: its channels (which may hold sub-channels), the commands it takes
    /// and how often it sends data. Read from and written as JSON.
    /// </summary>
    public class DataSourceManifest
    {
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        public string Id { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
        public bool IsGenerated { get; set; }
        public int DataInterval { get; set; }
        public List<Channel> Channels { get; set; } = new List<Channel>();
        public List<Command> Commands { get; set; } = new List<Command>();

        public class Channel
        {
            public string Name { get; set; }
            public List<Channel> SubChannels { get; set; }
        }

        public class Command
        {
            public string Name { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Throws JsonException when the text is not a manifest.
        /// </summary>
        public static DataSourceManifest Parse(string json)
        {
            var manifest = JsonSerializer.Deserialize<DataSourceManifest>(json, _jsonOptions)
                ?? throw new JsonException("The manifest is empty");
            manifest.Channels ??= new List<Channel>();
            manifest.Commands ??= new List<Command>();
            return manifest;
        }

        public string ToJson()
        {
            return JsonSerializer.Serialize(this, GetType(), _jsonOptions);
        }

        public virtual DataSourceManifest ShallowClone()
        {
            var clone = (DataSourceManifest)MemberwiseClone();
            clone.Channels = new List<Channel>(Channels);
            clone.Commands = new List<Command>(Commands);
            return clone;
        }
    }
}
