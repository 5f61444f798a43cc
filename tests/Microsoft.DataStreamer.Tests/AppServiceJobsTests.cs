using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Data;
using Xunit;

namespace Microsoft.DataStreamer.Tests
{
    public class AppServiceJobsTests
    {
        [Fact]
        public async Task ConnectingAnAppTakesItsManifest_StreamsItsData_AndRunsItsCommands()
        {
            var test = await TestHost.Start();
            await test.Connect("Companion Sample");
            try
            {
                Assert.Equal(new[] { "Data In", "Data Out", "Settings", "Manifest", "Commands" }, test.Excel.Sheets.Select(s => s.Name));
                Assert.Equal("companion-sample-1", test.Excel.Find("Manifest").GetRangeValue("Manifest_Id"));
                Assert.Equal("Blink", test.Cell("Commands", 2, 1));

                await test.Workbook.StartReading();
                await TestHost.WaitFor(() => test.Cell("Data In", 6, 2) != null);
                Assert.Equal("Light", test.Cell("Data In", 4, 2));

                await test.Excel.Edit("Commands", 2, 3, "run");
                Assert.Equal("OK", test.Cell("Commands", 2, 3));
            }
            finally
            {
                await test.Workbook.DisconnectAll();
            }
        }

        [Fact]
        public async Task AnAppThatCannotStartGivesTheLocalizedNotRunningError()
        {
            var apps = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(apps, "broken.json"), File.ReadAllText("stubs/apps/companion.json")
                .Replace("stubs/companion_app.py", "stubs/no_such_app.py"));
            Environment.SetEnvironmentVariable("DATASTREAMER_APPS", apps);
            try
            {
                var test = await TestHost.Start();
                await test.Connect("Companion Sample");

                Assert.Contains("[error] Companion Sample is not running", test.Output.ToString());
                Assert.Null(test.Workbook.ActiveDataSource);
                Assert.Empty(test.Excel.Sheets);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DATASTREAMER_APPS", null);
            }
        }

        [Fact]
        public async Task AnAppThatGoesAwayIsClosedByThePoll()
        {
            var test = await TestHost.Start();
            await test.Connect("Companion Sample");
            var source = test.Workbook.ActiveDataSource.DataSource;

            Process.Start("pkill", "-f stubs/companion_app.py").WaitForExit();

            await TestHost.WaitFor(() => source.Status == DataSourceStatus.Closed);
            Assert.False(source.IsOpen);
        }
    }
}
