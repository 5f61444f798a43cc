// Stand-in for the Windows Runtime (Windows.ApplicationModel): an app from stubs/apps/*.json.
using System;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel
{
    /// <summary>
    /// An installed app that provides an app service.
    /// </summary>
    public class AppInfo
    {
        public string Id { get; internal set; }

        public string PackageFamilyName { get; internal set; }

        public AppDisplayInfo DisplayInfo { get; internal set; }
    }

    /// <summary>
    /// The name and logo of an app.
    /// </summary>
    public class AppDisplayInfo
    {
        internal string LogoPath { get; set; }

        public string DisplayName { get; internal set; }

        public RandomAccessStreamReference GetLogo(Size size)
        {
            if (string.IsNullOrEmpty(LogoPath))
            {
                throw new InvalidOperationException("The app has no logo.");
            }
            return new RandomAccessStreamReference(LogoPath);
        }
    }
}
