// Stand-in for the UWP app-service broker (Windows.ApplicationModel.AppService): the catalog of
// apps registered as JSON files in $DATASTREAMER_APPS (default ./stubs/apps).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// Finds the apps that provide an app service.
    /// </summary>
    public static class AppServiceCatalog
    {
        /// <summary>
        /// Instead of searching installed packages as Windows does, this stub lists the JSON files
        /// in the folder whose AppServiceName matches, ignoring case. A file that fails to read or
        /// parse lists no app.
        /// </summary>
        public static IAsyncOperation<IReadOnlyList<AppInfo>> FindAppServiceProvidersAsync(string appServiceName)
        {
            return new AsyncOperation<IReadOnlyList<AppInfo>>(Task.Run<IReadOnlyList<AppInfo>>(() =>
            {
                var apps = new List<AppInfo>();
                foreach (var registration in FindRegistrations(appServiceName))
                {
                    apps.Add(new AppInfo
                    {
                        Id = registration.Id,
                        PackageFamilyName = registration.PackageFamilyName,
                        DisplayInfo = new AppDisplayInfo { DisplayName = registration.DisplayName, LogoPath = registration.Logo }
                    });
                }
                return apps;
            }));
        }

        internal static List<AppRegistration> FindRegistrations(string appServiceName)
        {
            var folder = Environment.GetEnvironmentVariable("DATASTREAMER_APPS");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Directory.GetCurrentDirectory(), "stubs", "apps");
            }

            var found = new List<AppRegistration>();
            if (!Directory.Exists(folder))
            {
                return found;
            }

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    var registration = JsonSerializer.Deserialize<AppRegistration>(File.ReadAllText(file), options);
                    if (string.Equals(registration?.AppServiceName, appServiceName, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(registration);
                    }
                }
                catch (Exception)
                {
                    // An unreadable registration lists no app.
                }
            }
            return found;
        }
    }

    internal sealed class AppRegistration
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string PackageFamilyName { get; set; }

        public string AppServiceName { get; set; }

        public string Command { get; set; }

        public string Arguments { get; set; }

        public string Logo { get; set; }
    }
}
