using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
    /// The program as the Excel console starts it: the add-in on an in-memory workbook, with what
    /// the ribbon, the message boxes and the log print kept.
    /// </summary>
    internal sealed class TestHost
    {
        public static readonly string Root = FindRoot();
        public readonly StringWriter Output = new StringWriter();
        public readonly StringWriter Log = new StringWriter();
        public readonly InMemoryWorkbook Excel = new InMemoryWorkbook();
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public DataStreamerAddIn AddIn;
        public StreamerWorkbook Workbook;

        [ModuleInitializer]
        internal static void RunFromRoot()
        {
            Directory.SetCurrentDirectory(Root);
        }

        public static async Task<TestHost> Start(string settings = "{}")
        {
            var test = new TestHost();
            File.WriteAllText(Path.Combine(test.Folder, "settings.json"), settings);
            var host = new ConsoleHost(TextReader.Null, TextWriter.Synchronized(test.Output));
            test.AddIn = new DataStreamerAddIn(host, host, TextWriter.Synchronized(test.Log), Path.Combine(test.Folder, "settings.json"), test.Folder);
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

        /// <summary>
        /// The ids of the processes that this test process started with the command line.
        /// </summary>
        public static IList<int> Children(string commandLine)
        {
            var children = new List<int>();
            foreach (var folder in Directory.GetDirectories("/proc").Where(f => int.TryParse(Path.GetFileName(f), out _)))
            {
                try
                {
                    var stat = File.ReadAllText(Path.Combine(folder, "stat"));
                    if (stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == Environment.ProcessId.ToString() &&
                        File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(commandLine))
                    {
                        children.Add(int.Parse(Path.GetFileName(folder)));
                    }
                }
                catch (IOException)
                {
                    // The process has just ended.
                }
            }
            return children;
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
        public readonly ConcurrentQueue<string> Printed = new ConcurrentQueue<string>();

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
            _process.OutputDataReceived += (sender, args) => Printed.Enqueue(args.Data);
            _process.BeginOutputReadLine();
            TestHost.WaitFor(() => File.Exists(_registration)).Wait();
        }

        /// <summary>
        /// The lines the device received on its port.
        /// </summary>
        public IEnumerable<string> Received => Printed.Where(line => line?.StartsWith("received: ") == true)
            .Select(line => line.Substring("received: ".Length));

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

    /// <summary>
    /// Runs the Excel console as a user does: it types lines into it and keeps what it and the
    /// apps it starts print.
    /// </summary>
    internal sealed class ExcelConsole : IDisposable
    {
        private readonly Process _process;
        public readonly ConcurrentQueue<string> Printed = new ConcurrentQueue<string>();

        public ExcelConsole(string companionCommand = null)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ExcelStandIn.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = TestHost.Root
            };
            start.Environment["DATASTREAMER_SETTINGS"] = "no-settings.json";
            start.Environment["COMPANION_SEND_COMMAND"] = companionCommand ?? "";
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, args) => Printed.Enqueue(args.Data);
            _process.ErrorDataReceived += (sender, args) => Printed.Enqueue(args.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits until the console has printed the text the given number of times.
        /// </summary>
        public Task WaitFor(string text, int times = 1)
        {
            return TestHost.WaitFor(() => Printed.Count(line => line?.Contains(text) == true) >= times, 10000);
        }

        /// <summary>
        /// Types the command again until what it prints holds the text, as a user looks again.
        /// </summary>
        public async Task TypeUntil(string command, string text)
        {
            for (var waited = 0; waited < 10000; waited += 200)
            {
                var from = Printed.Count;
                Type(command);
                await Task.Delay(200);
                if (Printed.Skip(from).Any(line => line?.Contains(text) == true))
                {
                    return;
                }
            }
            Assert.Fail($"'{command}' did not show '{text}'");
        }

        /// <summary>
        /// Lists the sources and connects the one whose name starts with the given one.
        /// </summary>
        public async Task Connect(string name)
        {
            Type("devices");
            await WaitFor(". " + name);
            Type("connect " + Printed.Last(line => line?.Contains(". " + name) == true).Split('.')[0]);
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                Type("quit");
            }
            if (!_process.WaitForExit(10000))
            {
                _process.Kill(true);
            }
        }
    }
}
