using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ExcelStandIn;
using Microsoft.DataStreamer.AddIn;
using Microsoft.DataStreamer.StreamerUI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.DataStreamer.Tests
{
    /// <summary>
    /// The program as the Excel console starts it: the add-in on an in-memory workbook, with the
    /// user's answers to prompts given up front and what the ribbon and message boxes print kept.
    /// </summary>
    internal sealed class TestHost
    {
        public static readonly string Root = FindRoot();
        public readonly StringWriter Output = new StringWriter();
        public readonly InMemoryWorkbook Excel = new InMemoryWorkbook();
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public DataStreamerAddIn AddIn;
        public StreamerWorkbook Workbook;

        [ModuleInitializer]
        internal static void RunFromRoot()
        {
            Directory.SetCurrentDirectory(Root);
        }

        public static async Task<TestHost> Start(string answers = "", string settings = "{}")
        {
            var test = new TestHost();
            File.WriteAllText(Path.Combine(test.Folder, "settings.json"), settings);
            var host = new ConsoleHost(new StringReader(answers), TextWriter.Synchronized(test.Output));
            test.AddIn = new DataStreamerAddIn(host, host, TextWriter.Null, Path.Combine(test.Folder, "settings.json"), test.Folder);
            test.Workbook = await test.AddIn.OpenWorkbook(test.Excel, test.Excel);
            return test;
        }

        public async Task Connect(string name)
        {
            await AddIn.Connect((await AddIn.GetDataSources()).First(s => s.DisplayName.StartsWith(name)));
        }

        public string Cell(string sheet, int row, int column)
        {
            return Excel.Find(sheet)?.GetCellValue(row, column)?.ToString();
        }

        public static async Task WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            for (var waited = 0; !condition() && waited < milliseconds; waited += 50)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        private static string FindRoot()
        {
            var folder = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "DataStreamer.slnx")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }
    }

    /// <summary>
    /// Runs the serial device stand-in on a port, sends lines to it and keeps what it receives.
    /// </summary>
    internal sealed class SerialDevice : IDisposable
    {
        private readonly Process _process;
        private readonly string _registration;
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        public SerialDevice(string port, string description = "Arduino Uno")
        {
            _registration = Path.Combine(TestHost.Root, "devices", port + ".json");
            _process = Process.Start(new ProcessStartInfo("python3", $"stubs/serial_device.py {port} \"{description}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = TestHost.Root
            });
            _process.OutputDataReceived += (sender, args) =>
            {
                if (args.Data?.StartsWith("received: ") == true)
                {
                    Received.Enqueue(args.Data.Substring("received: ".Length));
                }
            };
            _process.BeginOutputReadLine();
            TestHost.WaitFor(() => File.Exists(_registration)).Wait();
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Unplugs the device: it removes its port and registration on SIGTERM.
        /// </summary>
        public void Dispose()
        {
            if (!_process.HasExited)
            {
                kill(_process.Id, 15);
                _process.WaitForExit(5000);
            }
        }

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);
    }
}
