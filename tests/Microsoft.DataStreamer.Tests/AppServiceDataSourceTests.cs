/*
 * Tests connecting a companion app stub as a data source: the full path through a console host, an
 * app whose program cannot start, and an app process killed while connected. The first test drives
 * the host by typing commands and waiting for lines of output; the others check the workbook's
 * state directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Data;
using Xunit;

namespace Microsoft.DataStreamer.Tests
{
    public class AppServiceDataSourceTests
    {
        [Fact]
        public async Task ConnectingAnAppTakesItsManifest_StreamsItsData_RunsCommandsBothWays_AndSendsItEvents()
        {
            using var excel = new ExcelConsole("{\"command\":\"StartData\"}");
            await excel.Connect("Companion Sample");

            await excel.TypeUntil("sheets", "Data In, Data Out, Settings, Manifest, Commands");
            await excel.TypeUntil("show Manifest", "Id | companion-sample-1");
            await excel.WaitFor("reading: yes");
            // The answer to the StartData command arrives as a JSON string inside the Result
            // field, so its quotes are escaped twice.
            await excel.WaitFor("host answered command: {\"Result\": \"{\\\"command\\\":\\\"StartData\\\",\\\"message\\\":null,\\\"success\\\":true}\"}");
            await excel.WaitFor("request {\"Command\": \"Event\", \"Data\": \"Reading\"}");
            await excel.TypeUntil("show Data In", "   6: ");
            await excel.TypeUntil("show Data In", "Time | Light | Sound | Motion");

            excel.Type("set Data Out 3 1 7");
            // The Write request carries 7 followed by two empty fields.
            await excel.WaitFor("request {\"Command\": \"Write\", \"Data\": \"7,,\"}");
            // Row 2 is the first command row under the header, and any edit there runs the
            // command, so the typed text need not be a command name.
            excel.Type("set Commands 2 3 run");
            await excel.TypeUntil("show Commands", "2: Blink | Blink the light | OK");
        }

        [Fact]
        public async Task AnAppThatCannotStartGivesTheLocalizedNotRunningError()
        {
            // A fresh temporary folder holds a copy of the companion app entry whose script path
            // points at a file that does not exist.
            var apps = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(apps, "broken.json"), File.ReadAllText("stubs/apps/companion.json")
                .Replace("stubs/companion_app.py", "stubs/no_such_app.py"));
            // DATASTREAMER_APPS points at that folder, and the finally block clears it so later
            // tests are not affected.
            Environment.SetEnvironmentVariable("DATASTREAMER_APPS", apps);
            try
            {
                var test = await TestHost.Start();
                await test.Connect("Companion Sample");

                Assert.Contains("[error] Companion Sample is not running", test.Output.ToString());
                // A failed start leaves no active source and no sheets.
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
            // The stub processes already running before Connect, so the one it starts can be told
            // apart.
            var running = TestHost.Children("stubs/companion_app.py");
            await test.Connect("Companion Sample");
            var source = test.Workbook.ActiveDataSource.DataSource;

            // Kills the one new stub process; Single fails the test unless there is exactly one.
            Process.GetProcessById(TestHost.Children("stubs/companion_app.py").Except(running).Single()).Kill();

            // Waits for the poll to close the source, then checks that it is no longer open.
            await TestHost.WaitFor(() => source.Status == DataSourceStatus.Closed);
            Assert.False(source.IsOpen);
        }
    }
}
