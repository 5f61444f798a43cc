/*
 * Loads the user's settings from a JSON file and serves serial-port options by port name. Load is
 * called once with the file path. GetSerialPortOptions then returns a fresh copy for the requested
 * port, or an all-null set, so callers can change the result without touching the stored settings.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.DataStreamer.Core
{
    public interface IUserSettings
    {
        SerialPortOptions GetSerialPortOptions(string comPort);
    }

    /// <summary>
    /// Serial port settings; an option left null keeps the port's own default.
    /// </summary>
    public class SerialPortOptions
    {
        public SerialPortOptions()
        {
        }

        /// <summary>
        /// Copies every option, so changes a caller makes never reach the stored entry.
        /// </summary>
        public SerialPortOptions(SerialPortOptions other)
        {
            BaudRate = other.BaudRate;
            Parity = other.Parity;
            DataBits = other.DataBits;
            StopBits = other.StopBits;
            Handshake = other.Handshake;
            RtsEnable = other.RtsEnable;
            ReadTimeout = other.ReadTimeout;
            WriteTimeout = other.WriteTimeout;
        }

        public int? BaudRate { get; set; }
        public Parity? Parity { get; set; }
        public int? DataBits { get; set; }
        public StopBits? StopBits { get; set; }
        public Handshake? Handshake { get; set; }
        public bool? RtsEnable { get; set; }
        public int? ReadTimeout { get; set; }
        public int? WriteTimeout { get; set; }
    }

    /// <summary>
    /// The user's settings from a JSON file: devices to leave out of the list and options per COM
    /// port. A missing file gives the defaults.
    /// </summary>
    public class UserSettings : IUserSettings
    {
        /// <summary>
        /// Property names match regardless of case, and enums such as Parity are read from their
        /// names, as in "Parity": "Even".
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public List<string> ExcludedDevices { get; set; } = new List<string>();

        public Dictionary<string, SerialPortOptions> SerialPorts { get; set; } = new Dictionary<string, SerialPortOptions>();

        public static UserSettings Load(string path)
        {
            // A missing file gives no excluded devices and no port options rather than an error. A
            // file that exists but is not valid JSON makes Deserialize throw.
            if (!File.Exists(path))
            {
                return new UserSettings();
            }
            return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path), _jsonOptions);
        }

        public SerialPortOptions GetSerialPortOptions(string comPort)
        {
            // Port names are looked up with the dictionary's default case-sensitive comparison. An
            // unknown port gets all options null, so the port keeps its own defaults.
            return SerialPorts.TryGetValue(comPort, out var options) ? new SerialPortOptions(options) : new SerialPortOptions();
        }
    }
}
