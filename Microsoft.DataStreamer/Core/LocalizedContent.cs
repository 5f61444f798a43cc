using System.Globalization;
using System.Resources;

namespace Microsoft.DataStreamer.Core
{
    public interface ILocalizedContent
    {
        string this[string key] { get; }
    }

    /// <summary>
    /// Looks texts up in the Strings resources; a key with no text gives the key itself.
    /// </summary>
    public class LocalizedContent : ILocalizedContent
    {
        private static readonly ResourceManager _resources = new ResourceManager("Microsoft.DataStreamer.Core.Strings", typeof(LocalizedContent).Assembly);

        public string this[string key] => (key == null ? null : _resources.GetString(key, CultureInfo.CurrentUICulture)) ?? key;
    }
}
