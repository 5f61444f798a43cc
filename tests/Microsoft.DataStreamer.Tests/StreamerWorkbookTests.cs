/*
 * Each test gets a fresh TestHost from Import, which writes a CSV file and makes it the active
 * source. The test then drives reading, recording, clearing, settings edits, sheet deletion and
 * disconnect through the workbook. It checks Data In cells, the source status and the recording
 * files written to the test folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Data;
using Xunit;

namespace Microsoft.DataStreamer.Tests
{
    /// <summary>
    /// The streamer workbook's operations, run on an imported data file.
    /// </summary>
    public class StreamerWorkbookTests
    {
        private static async Task<TestHost> Import(int lines = 50)
        {
            var test = await TestHost.Start();
            var file = Path.Combine(test.Folder, "data.csv");
            File.WriteAllLines(file, Enumerable.Range(1, lines).Select(i => $"{i},{i * 2},{i * 3}"));
            // The data delay is set before the import.
            test.Workbook.DataDelay.Value = 20;
            await test.AddIn.ImportFile(file);
            return test;
        }

        [Fact]
        public async Task AnImportedFilePlaysBackIntoDataIn()
        {
            var test = await Import(3);

            await test.Workbook.StartReading();

            // The three lines land in rows 5 to 7; row 7, column 4 holding 9 (3 times 3) shows the
            // last line arrived.
            await TestHost.WaitFor(() => test.Cell("Data In", 7, 4) == "9");
            Assert.Equal(new[] { "1", "2", "3" }, new[] { 5, 6, 7 }.Select(row => test.Cell("Data In", row, 2)));
            // The source takes its display name from the imported file.
            Assert.Equal("data.csv", test.Workbook.ActiveDataSource.DataSource.DisplayName);
        }

        [Fact]
        public async Task ADurationEndsReading_OnlyInTheRunItWasGivenFor()
        {
            var test = await Import(500);

            // The sample count is 0 here, so the 300 ms duration ends the run and the status falls
            // back to Opened.
            await test.Workbook.StartReading(0, TimeSpan.FromMilliseconds(300));

            await TestHost.WaitFor(() => !test.Workbook.IsReading);
            Assert.Equal(DataSourceStatus.Opened, test.Workbook.ActiveDataSource.DataSource.Status);

            // The duration belongs to its own run: after a stop and a plain restart, the old 300
            // ms must not end the new read 600 ms later.
            await test.Workbook.StartReading(0, TimeSpan.FromMilliseconds(300));
            await test.Workbook.StopReading();
            await test.Workbook.StartReading();
            await Task.Delay(600);
            Assert.True(test.Workbook.IsReading);

            await test.Workbook.StartReading(0, TimeSpan.FromMilliseconds(300));
            // Restarting with 1500 ms replaces the 300 ms run, so reading is still on at 600 ms
            // and ends only later.
            await test.Workbook.StartReading(0, TimeSpan.FromMilliseconds(1500));
            await Task.Delay(600);
            Assert.True(test.Workbook.IsReading);
            await TestHost.WaitFor(() => !test.Workbook.IsReading);
        }

        [Fact]
        public async Task RecordingWritesTheRowsToACsvFile_PausingAndStoppingEndTheRowsInIt()
        {
            var test = await Import(500);
            // Data In row 2, column 2 is read as the latest first-column value, and as 0 while
            // empty.
            int Current() => int.Parse(test.Cell("Data In", 2, 2) ?? "0");
            // Files are sorted by name and picked by index, with 0 taken as the first recording
            // and 1 as the second.
            string[] Recorded(int index) => File.ReadAllLines(Directory.GetFiles(test.Folder, "recording-*.csv").OrderBy(f => f).ElementAt(index));
            // The first field of a file's last line is that line's number i.
            int LastRow(string[] lines) => int.Parse(lines.Last().Split(',')[0]);
            await test.Workbook.StartReading();
            await test.Workbook.StartRecording();
            Assert.Equal(DataSourceStatus.Recording, test.Workbook.ActiveDataSource.DataSource.Status);

            await TestHost.WaitFor(() => Current() >= 5);
            await test.Workbook.PauseRecording();
            var paused = Recorded(0);
            await TestHost.WaitFor(() => Current() >= LastRow(paused) + 5);
            await test.Workbook.StopRecording();
            // The file read right after pausing is unchanged after five more rows and a stop, so
            // pausing already ended the rows in it.
            Assert.Equal(paused, Recorded(0));

            // A new start writes a second file.
            await test.Workbook.StartRecording();
            await TestHost.WaitFor(() => Current() >= LastRow(paused) + 10);
            await test.Workbook.StopRecording();
            var stopped = Recorded(1);
            Assert.NotEmpty(stopped);
            // The last recorded line must be whole, i,2i,3i, not cut off.
            Assert.Equal($"{LastRow(stopped)},{LastRow(stopped) * 2},{LastRow(stopped) * 3}", stopped.Last());
            await TestHost.WaitFor(() => Current() >= LastRow(stopped) + 5);
            // Five rows after the stop, the second file is still as it was.
            Assert.Equal(stopped, Recorded(1));
        }

        [Fact]
        public async Task ResetClearsDataIn_AndTheFilePlaysFromTheStart()
        {
            var test = await Import();
            await test.Workbook.StartReading();
            await TestHost.WaitFor(() => test.Cell("Data In", 7, 2) != null);
            await test.Workbook.StopReading();

            // Clearing empties the data rows from 5 and the row 2 cell, and playback restarts, so
            // row 5 gets 1 again.
            await test.Workbook.ClearData();

            Assert.Null(test.Cell("Data In", 5, 2));
            Assert.Null(test.Cell("Data In", 2, 2));
            await test.Workbook.StartReading();
            await TestHost.WaitFor(() => test.Cell("Data In", 5, 2) == "1");
        }

        [Fact]
        public async Task EditingTheSettingsLaysOutDataInAndDataOutAgain()
        {
            var test = await Import();

            // Settings rows 2 to 4 take the channel count, the row count and a value that reads
            // back as 20 after 0 is entered. With two channels, Data In headers end at column 3
            // with Channel 2, and Data Out and Manifest follow.
            await test.Excel.Edit("Settings", 2, 2, "2");
            await test.Excel.Edit("Settings", 3, 2, "4");
            await test.Excel.Edit("Settings", 4, 2, "0");

            Assert.Equal("Channel 2", test.Cell("Data In", 4, 3));
            Assert.Null(test.Cell("Data In", 4, 4));
            Assert.Null(test.Cell("Data Out", 2, 3));
            Assert.Equal(4, test.Workbook.RowCount.Value);
            Assert.Equal("20", test.Cell("Settings", 4, 2));
            Assert.Equal("Channel 2", test.Cell("Manifest", 8, 1));
        }

        [Fact]
        public async Task DeletingDataInDisconnects_OtherSheetsAreOnlyReleased()
        {
            var test = await Import();
            var source = test.Workbook.ActiveDataSource.DataSource;

            await test.Excel.Delete("Data Out");
            // Deleting Data Out leaves the same source connected.
            Assert.Same(source, test.Workbook.ActiveDataSource.DataSource);

            // Deleting Data In disconnects: no active source, status Closed, and the ribbon's last
            // line shows none.
            await test.Excel.Delete("Data In");
            Assert.Null(test.Workbook.ActiveDataSource);
            Assert.Equal(DataSourceStatus.Closed, source.Status);
            Assert.EndsWith("[ribbon] source: none (-), reading: no" + Environment.NewLine, test.Output.ToString());
        }

        [Fact]
        public async Task DisconnectStopsReadingAndClosesTheSource()
        {
            var test = await Import();
            var source = test.Workbook.ActiveDataSource.DataSource;
            await test.Workbook.StartReading();

            // Disconnecting while reading both stops reading and closes the source.
            await test.Workbook.DisconnectAll();

            Assert.False(test.Workbook.IsReading);
            Assert.Null(test.Workbook.ActiveDataSource);
            Assert.Equal(DataSourceStatus.Closed, source.Status);
        }
    }
}
