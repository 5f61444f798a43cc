// Stand-in for WMI (System.Management): answers WQL queries from the JSON files that
// stubs/serial_device.py writes into $DATASTREAMER_DEVICES (default ./devices).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a query of the form SELECT * FROM Class [WHERE Prop="value" [AND Prop2="value"]]
    /// over the registered devices.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex _select = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*(?:WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex _condition = new Regex(@"(\w+)\s*=\s*""([^""]*)""");

        private readonly string _query;

        /// <summary>
        /// The scope is ignored, and every query runs over the device files.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only the SELECT * FROM Class form is understood. Each Prop="value" pair in the WHERE
            // part must match whatever joins them, OR included, and other queries throw
            // ArgumentException.
            var match = _select.Match(_query ?? "");
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported query: " + _query);
            }

            var conditions = new Dictionary<string, string> { { "Class", match.Groups[1].Value } };
            foreach (Match condition in _condition.Matches(match.Groups[2].Value))
            {
                conditions[condition.Groups[1].Value] = condition.Groups[2].Value;
            }

            var found = new List<ManagementObject>();
            foreach (var device in ReadDevices())
            {
                var matches = true;
                foreach (var condition in conditions)
                {
                    matches &= string.Equals(device[condition.Key]?.ToString(), condition.Value, StringComparison.OrdinalIgnoreCase);
                }
                if (matches)
                {
                    found.Add(device);
                }
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose()
        {
        }

        private static List<ManagementObject> ReadDevices()
        {
            var folder = Environment.GetEnvironmentVariable("DATASTREAMER_DEVICES");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Directory.GetCurrentDirectory(), "devices");
            }

            var devices = new List<ManagementObject>();
            if (!Directory.Exists(folder))
            {
                return devices;
            }

            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    var properties = new Dictionary<string, object>();
                    using (var document = JsonDocument.Parse(File.ReadAllText(file)))
                    {
                        foreach (var property in document.RootElement.EnumerateObject())
                        {
                            // Non-string JSON values stay as text, so numbers and booleans come
                            // back as strings, unlike the typed values WMI returns.
                            properties[property.Name] = property.Value.ValueKind == JsonValueKind.String
                                ? property.Value.GetString()
                                : property.Value.ToString();
                        }
                    }
                    devices.Add(new ManagementObject(properties));
                }
                catch (Exception)
                {
                    // The device may be unplugging: skip it.
                }
            }
            return devices;
        }
    }
}
