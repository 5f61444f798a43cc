/*
 * Converts a WMI ManagementObject for a serial device into a SerialDataSourceInfo. GetAttribute
 * reads a property as trimmed text and substitutes a default when it is missing or blank. GetPort
 * uses it to pull the COM port name out of the device's Name.
 */
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Text.RegularExpressions;

namespace Microsoft.DataStreamer.Serial
{
    [ExcludeFromCodeCoverage]
    internal static class ManagementObjectExtensions
    {
        internal static SerialDataSourceInfo ToSerialDataSourceInfo(this ManagementObject device)
        {
            // DeviceType is filled from the Description property, the same value as Description,
            // so both fall back to "Unknown" together.
            return new SerialDataSourceInfo()
            {
                DisplayName = device.GetAttribute("Name", "Unknown"),
                Description = device.GetAttribute("Description", "Unknown"),
                Manufacturer = device.GetAttribute("Manufacturer", ""),
                DeviceID = device.GetAttribute("DeviceID", ""),
                DeviceType = device.GetAttribute("Description", "Unknown"),
                Port = device.GetPort()
            };
        }

        internal static string GetAttribute(this ManagementObject device, string name, string defaultVal = "")
        {
            // The indexer's value can be null, so it is stringified and trimmed with null checks,
            // and a value of only spaces ends up empty.
            var val = device[name]?.ToString()?.Trim();

            if (string.IsNullOrEmpty(val))
            {
                return defaultVal;
            }

            return val;
        }

        internal static string GetPort(this ManagementObject device)
        {
            var attribute = device.GetAttribute("Name", "");

            // The pattern matches "(COM" plus digits, followed either by ")" at the end (trailing
            // spaces allowed) or by "-" when a ")" still ends the text later. "USB Serial Device
            // (COM3)" gives COM3, and "Board (COM12-Port)" gives COM12.
            var reg = new Regex(@"\((COM\d+)((-(?=.*\)\s*$))|(\)\s*$))", RegexOptions.IgnoreCase);

            var match = reg.Match(attribute);

            // On a failed match, group 1's Value is an empty string, so text without a COM port
            // yields "".
            if (match.Groups.Count > 0)
            {
                return match.Groups[1].Value;
            }

            return "";
        }
    }
}
