/*
 * Carries commands from a device or an app to the workbook and returns their results.
 * CommandHandler parses the JSON into a name and the raw params text, passes them to an
 * ICommandService and always sends the CommandResult back through the client, even for malformed
 * input. CommandService maps a fixed set of names to workbook operations and turns exceptions into
 * failed results. DataStreamerEventNotification forwards status changes as events.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Threading.Tasks;

namespace Microsoft.DataStreamer.Core
{
    public interface ICommandService
    {
        Task<CommandResult> ExecuteCommand(string command, string parameters);
    }

    public interface ICommandClient
    {
        Task<bool> SendResponse(string command, CommandResult result);
    }

    /// <summary>
    /// The data-contract names give the JSON shape {"command":...,"success":...,"message":...} that
    /// the app-service link reads and writes.
    /// </summary>
    [DataContract]
    public class CommandResult
    {
        [DataMember(Name = "command")]
        public string Command { get; set; }

        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Runs the workbook's own operations by name, for commands that come from a device or an app.
    /// </summary>
    public class CommandService : ICommandService
    {
        private readonly IStreamerWorkbook _workbook;
        private readonly ILogger _logger;
        private readonly Dictionary<string, Func<Task>> _commands;

        public CommandService(IStreamerWorkbook workbook, IFileSystem fileSystem, ILogger logger, IAPIInfo apiInfo,
            ILocalizedContent localization)
        {
            _workbook = workbook;
            _logger = logger;
            // Names are matched ignoring case, so startdata runs the same as StartData. None of
            // these operations receives the parameters text.
            _commands = new Dictionary<string, Func<Task>>(StringComparer.OrdinalIgnoreCase)
            {
                { "StartData", () => _workbook.StartReading() },
                { "StopData", () => _workbook.StopReading() },
                { "StartRecording", () => _workbook.StartRecording() },
                { "PauseRecording", () => _workbook.PauseRecording() },
                { "StopRecording", () => _workbook.StopRecording() },
                { "ResetData", () => _workbook.ClearData() }
            };
        }

        public async Task<CommandResult> ExecuteCommand(string command, string parameters)
        {
            var result = new CommandResult { Command = command };
            // A null or unlisted name gives Success false with an Unknown command message. Nothing
            // runs and nothing is logged.
            if (command == null || !_commands.TryGetValue(command, out var run))
            {
                result.Message = $"Unknown command '{command}'";
                return result;
            }

            try
            {
                // StartData calls StartReading with its default arguments.
                await run();
                result.Success = true;
            }
            catch (Exception ex)
            {
                // A failing operation is reported back with its exception message and logged as an
                // error under the command's name.
                result.Message = ex.Message;
                await _logger.TrackError(ex, LogCategory.App, nameof(CommandService), command);
            }
            return result;
        }
    }

    /// <summary>
    /// Reads a command given as JSON {"command": name, "params": {...}}, runs it and sends the
    /// result back through the client.
    /// </summary>
    public class CommandHandler
    {
        private readonly ICommandClient _client;
        private readonly ICommandService _service;

        public CommandHandler(ICommandClient client, ICommandService service)
        {
            _client = client;
            _service = service;
        }

        /// <summary>
        /// An empty command name takes the name from the JSON.
        /// </summary>
        public async Task<CommandResult> Handle(string command, string json)
        {
            string parameters = null;
            try
            {
                // Only top-level properties are read, and any others are ignored. JSON that is not
                // an object makes EnumerateObject throw InvalidOperationException, which is caught
                // below together with parse errors.
                using (var document = JsonDocument.Parse(json))
                {
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        // A name given by the caller takes priority over the one in the JSON.
                        if (string.IsNullOrEmpty(command) && property.NameEquals("command"))
                        {
                            // GetString throws InvalidOperationException when the command value is
                            // not a string, and that is reported as malformed.
                            command = property.Value.GetString();
                        }
                        else if (property.NameEquals("params"))
                        {
                            // params is kept as raw JSON text of any type and handed on unparsed.
                            // If params is absent, parameters stays null.
                            parameters = property.Value.GetRawText();
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                // The error is sent before returning, so the sender always gets an answer. The
                // command may still be empty if parsing failed before the name was read.
                var error = new CommandResult { Command = command, Message = "Malformed command: " + ex.Message };
                await _client.SendResponse(command, error);
                return error;
            }

            // A JSON with no command leaves the name empty or null, which CommandService answers
            // as an unknown command.
            var result = await _service.ExecuteCommand(command, parameters);
            await _client.SendResponse(command, result);
            return result;
        }
    }

    public interface IEventNotification
    {
        Task OnEvent(string eventName, object eventParams = null);
    }

    /// <summary>
    /// Passes a data source's status changes on to its target as events named after the status.
    /// </summary>
    public class DataStreamerEventNotification
    {
        private readonly IEventNotification _target;

        public DataStreamerEventNotification(IEventNotification target)
        {
            _target = target;
        }

        public async Task OnStatusChange(Data.DataSourceStatus status)
        {
            // The event name is the enum member's name; for example, DataSourceStatus.Reading
            // raises the event Reading.
            await _target.OnEvent(status.ToString());
        }
    }
}
