/*
 * Checks serial data sources end to end. Each test opens a simulated device on a COM port, starts
 * a TestHost and connects the workbook to the device by its display name. It then checks sheets,
 * cells, status and the lines the device receives. Waits poll until a condition holds, except in
 * the burst test, which sleeps for a fixed time.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using Microsoft.DataStreamer.Serial;
using Xunit;

namespace Microsoft.DataStreamer.Tests
{
    public class SerialDataSourceTests
    {
        [Fact]
        public async Task ListsSerialDevicesWithImagesAndCompanionApps_LeavingOutExcludedDevices()
        {
            using var uno = new SerialDevice("COM41");
            using var other = new SerialDevice("COM42", "Other Board");
            // The excluded name is lower case while the device lists as Other Board, so the
            // exclusion must match regardless of case, port included.
            var test = await TestHost.Start(settings: "{\"ExcludedDevices\":[\"other board (COM42)\"]}");

            var sources = await test.AddIn.GetDataSources();

            Assert.NotNull(sources.Single(s => s.DisplayName == "Arduino Uno (COM41)").ConnectImage);
            Assert.DoesNotContain(sources, s => s.DisplayName.StartsWith("Other Board"));
            Assert.NotNull(sources.Single(s => s.DisplayName == "Companion Sample").ConnectImage);
        }

        [Fact]
        public async Task ConnectingCreatesTheSheetsInTabOrder()
        {
            using var device = new SerialDevice("COM43");
            var test = await TestHost.Start();

            await test.Connect("Arduino Uno (COM43)");

            // The comparison is positional, so the sheets must exist in exactly this tab order.
            Assert.Equal(new[] { "Data In", "Data Out", "Settings", "Manifest" }, test.Excel.Sheets.Select(s => s.Name));
            Assert.True(test.Workbook.ActiveDataSource.DataSource.IsOpen);
            // After connecting, the ribbon names the source Arduino Uno (Connect) rather than by
            // its port.
            Assert.Contains("[ribbon] source: Arduino Uno (Connect)", test.Output.ToString());
        }

        [Fact]
        public async Task ReadingStreamsDeviceLinesIntoDataIn_AndASampleCountEndsIt()
        {
            using var device = new SerialDevice("COM44");
            var test = await TestHost.Start();
            await test.Connect("Arduino Uno (COM44)");

            // A count of 5 ends reading without a stop call, and the status falls back to Opened
            // rather than Reading.
            await test.Workbook.StartReading(5);

            await TestHost.WaitFor(() => !test.Workbook.IsReading);
            Assert.Equal(DataSourceStatus.Opened, test.Workbook.ActiveDataSource.DataSource.Status);
            // Data rows start at row 5, so five samples fill rows 5 to 9: row 9 holds a number and
            // row 10 stays empty.
            Assert.Matches(@"^\d+$", test.Cell("Data In", 9, 2));
            Assert.Null(test.Cell("Data In", 10, 2));

            await test.Workbook.StartReading(20);
            // Editing Settings row 4 during a 20-sample run must not keep the run from ending.
            await test.Excel.Edit("Settings", 4, 2, "200");
            await TestHost.WaitFor(() => !test.Workbook.IsReading);
        }

        [Fact]
        public async Task LinesThatArriveTogetherAreAllRecordedInOrder()
        {
            using var device = new SerialDevice("COM51");
            var test = await TestHost.Start();
            await test.Connect("Arduino Uno (COM51)");
            await test.Workbook.StartReading();
            await test.Workbook.StartRecording();
            // Forty lines, 1001,1,1 through 1040,1,1, are sent in one write; the ,1,1 suffix lets
            // the final filter keep only these lines.
            var burst = Enumerable.Range(1001, 40).Select(i => $"{i},1,1").ToList();

            device.Send(string.Join("\n", burst));
            // The fixed wait gives the burst time to pass through reading into the recording
            // before it stops.
            await Task.Delay(3000);
            await test.Workbook.StopRecording();

            // Single requires exactly one recording file in the test folder.
            var recorded = File.ReadAllLines(Directory.GetFiles(test.Folder, "recording-*.csv").Single());
            // The sequence comparison is element by element, so every line must be present and in
            // the order sent.
            Assert.Equal(burst, recorded.Where(line => line.EndsWith(",1,1")));
        }

        [Fact]
        public async Task DataOutEditsAndRecalculationsReachTheDevice()
        {
            using var device = new SerialDevice("COM45");
            var test = await TestHost.Start();
            await test.Connect("Arduino Uno (COM45)");

            // Setting Data Out row 3, column 1 to 42 sends the row's three columns as one line,
            // with empty columns left blank: 42,,
            await test.Excel.Edit("Data Out", 3, 1, "42");
            await TestHost.WaitFor(() => device.Received.Contains("42,,"));
            await test.Excel.Edit("Data Out", 3, 3, "x");
            await test.Excel.Calculate("Data Out");

            // Two copies are expected: one from the edit to column 3 and one from the
            // recalculation, which resends the row with no edit.
            await TestHost.WaitFor(() => device.Received.Count(line => line == "42,,x") == 2);
        }

        [Fact]
        public async Task AManifestLineNamesTheChannels_AndAMalformedOneIsIgnored()
        {
            using var device = new SerialDevice("COM46");
            var test = await TestHost.Start();
            await test.Connect("Arduino Uno (COM46)");

            // Temp plus Wind with sub-channels Speed and Dir give three channels: Temp, Wind.Speed
            // and Wind.Dir. Their headers sit in Data In row 4, columns 2 to 4, so Wind.Dir
            // appearing in column 4 means the layout is done.
            device.Send("#MANIFEST {\"id\":\"weather-1\",\"name\":\"Weather\",\"dataInterval\":250," +
                "\"channels\":[{\"name\":\"Temp\"},{\"name\":\"Wind\",\"subChannels\":[{\"name\":\"Speed\"},{\"name\":\"Dir\"}]}]}");
            await TestHost.WaitFor(() => test.Cell("Data In", 4, 4) == "Wind.Dir");
            // A truncated manifest only logs a format error; the assertions below show weather-1
            // stays loaded.
            device.Send("#MANIFEST {\"id\":");
            await TestHost.WaitFor(() => test.Log.ToString().Contains("A manifest was received but was not in the right format"));

            Assert.Equal("weather-1", test.Workbook.ActiveDataSource.Manifest.Id);
            Assert.Equal("weather-1", test.Excel.Find("Manifest").GetRangeValue("Manifest_Id"));
            Assert.Equal("0", test.Excel.Find("Manifest").GetRangeValue("Manifest_Generated"));
            Assert.Contains("\"Temp\"", test.Workbook.ExistingManifest);
            // The manifest's dataInterval of 250 becomes the workbook's data delay.
            Assert.Equal(250, test.Workbook.DataDelay.Value);
            Assert.Equal(3, test.Workbook.ChannelCount.Value);
        }

        [Fact]
        public async Task ACommandLineRunsTheWorkbookCommand_AndIsAnsweredOnThePort_UnknownAndMalformedOnesWithAnError()
        {
            using var device = new SerialDevice("COM47");
            var test = await TestHost.Start();
            await test.Connect("Arduino Uno (COM47)");

            device.Send("#COMMAND {\"command\":\"StartData\"}");
            await TestHost.WaitFor(() => test.Workbook.IsReading);
            // The reply is #COMMAND followed directly by JSON with command, message and success;
            // message is null on success.
            await TestHost.WaitFor(() => device.Received.Contains("#COMMAND{\"command\":\"StartData\",\"message\":null,\"success\":true}"));

            device.Send("#COMMAND {\"command\":\"Explode\",\"params\":{\"x\":1}}");
            await TestHost.WaitFor(() => device.Received.Contains("#COMMAND{\"command\":\"Explode\",\"message\":\"Unknown command 'Explode'\",\"success\":false}"));
            // A truncated command has no readable name, so the reply carries an empty command and
            // a message starting with Malformed command.
            device.Send("#COMMAND {\"command\":");
            await TestHost.WaitFor(() => device.Received.Any(line => line.StartsWith("#COMMAND{\"command\":\"\",\"message\":\"Malformed command")));
        }

        [Fact]
        public async Task StatusChangesReachTheDeviceAsEvents_OnlyOnceItsManifestIsLoaded()
        {
            using var device = new SerialDevice("COM48");
            var test = await TestHost.Start();
            await test.Connect("Arduino Uno (COM48)");
            // This start and stop happen before any manifest is loaded and must send no event to
            // the device.
            await test.Workbook.StartReading();
            await test.Workbook.StopReading();

            device.Send("#MANIFEST {\"id\":\"d\",\"name\":\"D\",\"channels\":[{\"name\":\"A\"}]}");
            await TestHost.WaitFor(() => test.Workbook.ActiveDataSource.Manifest.Id == "d");
            await test.Workbook.StartReading();

            await TestHost.WaitFor(() => device.Received.Contains("#EVENTReading"));
            // Exactly one #EVENT line arrives, the Reading one sent after the manifest loaded.
            Assert.Single(device.Received, line => line.StartsWith("#EVENT"));
        }

        [Fact]
        public async Task PortOptionsComeFromTheSettings_AndSetOptionsRestoresReading()
        {
            using var device = new SerialDevice("COM49");
            // Serial port options are keyed by port name in the settings.
            var test = await TestHost.Start(settings: "{\"SerialPorts\":{\"COM49\":{\"BaudRate\":19200}}}");
            await test.Connect("Arduino Uno (COM49)");
            var serial = (SerialDataSource)test.Workbook.ActiveDataSource.DataSource;
            await test.Workbook.StartReading();
            // The simulated device reports the baud rate it was opened with in its printed lines.
            await TestHost.WaitFor(() => device.Printed.Contains("baud: 19200"));

            // Only BaudRate changes on a copy of the current options. Afterwards the device
            // reports 38400, the port is open and reading goes on.
            await serial.SetOptions(new SerialPortOptions(serial.Options) { BaudRate = 38400 });

            await TestHost.WaitFor(() => device.Printed.Contains("baud: 38400"));
            Assert.True(serial.IsOpen);
            Assert.Equal(DataSourceStatus.Reading, serial.Status);
        }

        [Fact]
        public async Task AnUnpluggedDeviceTurnsConnectionMissing()
        {
            // No using block here, because the test disposes the device itself to unplug it.
            var device = new SerialDevice("COM50");
            var test = await TestHost.Start();
            await test.Connect("Arduino Uno (COM50)");

            device.Dispose();

            // Losing the device moves the status to ConnectionMissing and closes the source
            // without any call from the workbook.
            await TestHost.WaitFor(() => test.Workbook.ActiveDataSource.DataSource.Status == DataSourceStatus.ConnectionMissing);
            Assert.False(test.Workbook.ActiveDataSource.DataSource.IsOpen);
        }
    }
}
