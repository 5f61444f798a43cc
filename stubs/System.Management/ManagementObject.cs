// Stand-in for WMI (System.Management): one device registered by stubs/serial_device.py.
using System;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// A WMI object: a bag of named properties.
    /// </summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The property value, or null when the object has no such property.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                return _properties.TryGetValue(propertyName, out var value) ? value : null;
            }
        }
    }
}
