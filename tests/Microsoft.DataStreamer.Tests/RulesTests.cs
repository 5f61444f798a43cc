using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Xunit;

namespace Microsoft.DataStreamer.Tests
{
    public class RulesTests
    {
        private class Client : ICommandClient
        {
            public readonly List<CommandResult> Responses = new List<CommandResult>();

            public Task<bool> SendResponse(string command, CommandResult result)
            {
                Responses.Add(result);
                return Task.FromResult(true);
            }
        }

        [Fact]
        public async Task UnknownAndMalformedCommandsAreAnsweredWithAnError()
        {
            var test = await TestHost.Start();
            var client = new Client();
            var handler = new CommandHandler(client, new CommandService(test.Workbook, null, test.Workbook.Logger, null, null));

            await handler.Handle("", "{\"command\":\"Explode\",\"params\":{\"x\":1}}");
            await handler.Handle("", "{\"command\":");

            Assert.Equal(new[] { false, false }, client.Responses.Select(r => r.Success));
            Assert.Equal("Unknown command 'Explode'", client.Responses[0].Message);
            Assert.StartsWith("Malformed command", client.Responses[1].Message);
        }

        [Fact]
        public async Task AnAppManifestThatDiffersFromTheWorkbooksIsRefusedWhenTheUserSaysNo()
        {
            var test = await TestHost.Start("N\n");
            var file = Path.Combine(test.Folder, "data.csv");
            File.WriteAllText(file, "1\n");
            await test.AddIn.ImportFile(file);
            test.Workbook.ActiveDataSource.ManifestService.Load("{\"id\":\"first\",\"channels\":[{\"name\":\"A\"}]}");
            await test.Workbook.DisconnectAll();

            await test.Connect("Companion Sample");
            await test.Workbook.DisconnectAll();

            Assert.Contains("[prompt]", test.Output.ToString());
            Assert.Equal("1", test.Excel.Find("Manifest").GetRangeValue("Manifest_Generated"));
            Assert.Null(test.Excel.Find("Commands"));
        }

        [Fact]
        public void WithoutASettingsFilePortsKeepTheirDefaults()
        {
            var options = UserSettings.Load("no-such-settings.json").GetSerialPortOptions("COM1");

            Assert.Null(options.BaudRate);
            Assert.Null(options.Parity);
        }

        private class Countdown : IBackgroundActivity
        {
            public int Left = 3;
            public int Delay { get; set; }
            public Task<bool> DoWork() => Task.FromResult(--Left <= 0);
            public Task Start() => Task.CompletedTask;
            public Task Stop() => Task.CompletedTask;
            public Task Pause() => Task.CompletedTask;
        }

        [Fact]
        public async Task PollingEndsWhenTheWorkIsDone()
        {
            var countdown = new Countdown();

            await new PollingActivityFactory(new Logger(TextWriter.Null)).Start(countdown, 10, true);

            await TestHost.WaitFor(() => countdown.Left == 0);
            await Task.Delay(100);
            Assert.Equal(0, countdown.Left);
        }
    }
}
