// Stand-in for Excel itself: a console where the user does what they would do in Excel with the
// add-in loaded (ribbon buttons, typing in cells, deleting sheets). It reads one command a line
// from stdin, so it can be typed at or piped to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DataStreamer.AddIn;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;

namespace ExcelStandIn
{
    /// <summary>
    /// The ribbon, which prints its state, and the message boxes, which print and read the
    /// answer from the console. One reader at a time takes a line from the input: a line read
    /// for a command while a prompt waits is that prompt's answer.
    /// </summary>
    public class ConsoleHost : IRibbon, IUserNotification, IAdvancedWindowManager
    {
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private readonly ILocalizedContent _localization = new LocalizedContent();
        private readonly SemaphoreSlim _reading = new SemaphoreSlim(1);
        private TaskCompletionSource<string> _answer;

        public ConsoleHost(TextReader input, TextWriter output)
        {
            _input = input;
            _output = output;
        }

        public IStreamerWorkbook ActiveWorkbook { get; set; }

        /// <summary>
        /// Where Excel redraws its ribbon, this stub only writes one line with the active source's
        /// name and status and whether the workbook is reading, using "none" and "-" when no source
        /// is active.
        /// </summary>
        public void UpdateUI(IStreamerWorkbook workbook)
        {
            var source = workbook.ActiveDataSource?.DataSource;
            _output.WriteLine($"[ribbon] source: {source?.DisplayName ?? "none"} ({source?.Status.ToString() ?? "-"})," +
                $" reading: {(workbook.IsReading ? "yes" : "no")}");
        }

        public void Error(string message, params object[] args)
        {
            _output.WriteLine("[error] " + string.Format(_localization[message], args));
        }

        /// <summary>
        /// Where Excel would show a message box, this stub prints the question and takes the next
        /// input line as the answer. It reads that line itself, or, when a command read is already
        /// waiting on the input, gets it through _answer. An answer starting with Y or N (after
        /// trimming, in any case) picks Yes or No, and anything else, including the end of the
        /// input, picks Cancel.
        /// </summary>
        public PromptButtons Prompt(PromptButtons buttons, string message)
        {
            var answer = new TaskCompletionSource<string>();
            lock (_reading)
            {
                _answer = answer;
            }
            _output.WriteLine($"[prompt] {message} ({buttons}; answer Y, N or C)");
            if (_reading.Wait(0))
            {
                lock (_reading)
                {
                    _answer = null;
                }
                answer.SetResult(_input.ReadLine());
                _reading.Release();
            }
            var text = answer.Task.Result?.Trim().ToUpperInvariant() ?? "";
            return text.StartsWith("Y") ? PromptButtons.Yes : text.StartsWith("N") ? PromptButtons.No : PromptButtons.Cancel;
        }

        /// <summary>
        /// The next command line; null at the end of the input.
        /// </summary>
        public async Task<string> ReadLine()
        {
            while (true)
            {
                await _reading.WaitAsync();
                var line = await Task.Run(_input.ReadLine);
                lock (_reading)
                {
                    _reading.Release();
                    if (_answer == null)
                    {
                        return line;
                    }
                    _answer.SetResult(line);
                    _answer = null;
                }
            }
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var host = new ConsoleHost(Console.In, Console.Out);
            var settings = Environment.GetEnvironmentVariable("DATASTREAMER_SETTINGS") ?? "datastreamer.settings.json";
            var addIn = new DataStreamerAddIn(host, host, Console.Error, settings, Directory.GetCurrentDirectory());
            var excel = new InMemoryWorkbook();
            var workbook = await addIn.OpenWorkbook(excel, excel);
            IList<DataSourceInfo> sources = new List<DataSourceInfo>();

            Console.WriteLine("Excel stand-in: devices, connect N, import FILE, start [samples] [seconds], stop, record, pause, " +
                "stoprecord, reset, disconnect, sheets, show SHEET, set SHEET ROW COL VALUE, calc SHEET, delete SHEET, quit");
            string line;
            while ((line = await host.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var rest = string.Join(" ", words.Skip(1));
                try
                {
                    switch (words.FirstOrDefault()?.ToLowerInvariant())
                    {
                        case null:
                            break;
                        case "devices":
                            sources = await addIn.GetDataSources();
                            for (var i = 0; i < sources.Count; i++)
                            {
                                var image = sources[i].ConnectImage;
                                Console.WriteLine($"{i + 1}. {sources[i].DisplayName}" +
                                    (image == null ? " [no image]" : $" [image {image.Width}x{image.Height}]"));
                            }
                            break;
                        case "connect":
                            await addIn.Connect(sources[int.Parse(rest) - 1]);
                            break;
                        case "import":
                            await addIn.ImportFile(rest);
                            break;
                        case "start":
                            var samples = words.Length > 1 ? int.Parse(words[1]) : 0;
                            TimeSpan? duration = words.Length > 2 ? TimeSpan.FromSeconds(double.Parse(words[2])) : null;
                            await workbook.StartReading(samples, duration);
                            workbook.UpdateRibbon();
                            break;
                        case "stop":
                            await workbook.StopReading();
                            workbook.UpdateRibbon();
                            break;
                        case "record":
                            await workbook.StartRecording(host);
                            break;
                        case "pause":
                            await workbook.PauseRecording();
                            break;
                        case "stoprecord":
                            await workbook.StopRecording();
                            break;
                        case "reset":
                            await workbook.ClearData();
                            break;
                        case "disconnect":
                            await workbook.DisconnectAll();
                            workbook.UpdateRibbon();
                            break;
                        case "sheets":
                            Console.WriteLine(string.Join(", ", excel.Sheets.Select(s => s.Name)));
                            break;
                        case "show":
                            Console.Write(excel.Get(rest).Show());
                            break;
                        case "set":
                            var n = words.Length;
                            await excel.Edit(string.Join(" ", words.Skip(1).Take(n - 4)), int.Parse(words[n - 3]), int.Parse(words[n - 2]), words[n - 1]);
                            break;
                        case "calc":
                            await excel.Calculate(rest);
                            break;
                        case "delete":
                            await excel.Delete(rest);
                            break;
                        case "quit":
                            await workbook.DisposeAsync();
                            return;
                        default:
                            Console.WriteLine($"Unknown command '{words[0]}'");
                            break;
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException)
                {
                    Console.WriteLine("[excel] " + ex.Message);
                }
            }
            await workbook.DisposeAsync();
        }
    }
}
