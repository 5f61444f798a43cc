/*
 * Bridges the workbook and a companion app over a Windows app-service connection. Connect must run
 * first: it opens the connection supplied by the factory, hooks the request and close events,
 * sends the Connect verb and loads any JSON manifest the app returns. All outgoing traffic (Write,
 * Run, Event, Close) goes through Send, which puts the verb in the Command field and any payload
 * in the Data field. Incoming requests reach Connection_RequestReceived, which passes data lines
 * to the data source or hands commands to CommandHandler with this device's command service,
 * answering through CommandClient.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace Microsoft.DataStreamer.UWP.AppService
{
    /// <summary>
    /// The link to a companion app over its app-service connection. It sends the app the connect
    /// command, Data Out, events, commands and the close; the app sends data lines and commands,
    /// which run through the workbook's command service and are answered.
    /// </summary>
    class ApplicationServiceDevice : ICommandService, IEventNotification, IDisposable
    {
        private readonly AppServiceDataSourceFactory _factory;
        private readonly AppServiceDataSource _dataSource;
        private readonly ICommandService _commandService;
        private readonly ISynchronizationContext _syncContext;
        /// <summary>
        /// Set only after OpenAsync succeeds. Send reads it, so nothing can be sent before Connect
        /// has opened the connection.
        /// </summary>
        private AppServiceConnection _connection;
        /// <summary>
        /// Set by the ServiceClosed handler as well as by Dispose, so the app closing its side
        /// makes IsOpen false without this side disposing anything.
        /// </summary>
        private bool _closed;

        public ApplicationServiceDevice(AppServiceDataSourceFactory factory, AppServiceDataSource dataSource,
            AppServiceDataSourceInfo info, ICommandService commandService, ISynchronizationContext syncContext)
        {
            _factory = factory;
            _dataSource = dataSource;
            _commandService = commandService;
            _syncContext = syncContext;
        }

        public bool IsOpen => _connection != null && !_closed;

        /// <summary>
        /// Opens the connection and sends the connect command; a manifest in the answer is loaded
        /// as a device's own manifest is.
        /// </summary>
        public async Task Connect(AppServiceDataSourceInfo info)
        {
            var connection = _factory.Connection;
            // The package family name chosen by the caller decides which app the connection opens.
            connection.PackageFamilyName = info.PackageFamilyName;
            connection.RequestReceived += Connection_RequestReceived;
            // Both handlers are attached before OpenAsync, so a request or a close that arrives as
            // soon as the connection opens is still seen.
            connection.ServiceClosed += (sender, args) => _closed = true;
            if (await connection.OpenAsync().AsTask() != AppServiceConnectionStatus.Success)
            {
                // _connection has not been set yet, so this is the only place a connection that
                // failed to open gets disposed.
                connection.Dispose();
                throw new Exception("OpenAsyncError");
            }

            // Stored before the first Send, because Send reads _connection.
            _connection = connection;
            var response = await Send("Connect", null);
            if (response.Status != AppServiceResponseStatus.Success)
            {
                // Dispose sends Close only while IsOpen is true, then marks the device closed and
                // releases the connection.
                Dispose();
                throw new Exception("SendConnectCommandError");
            }

            // The Result field counts as a manifest only if it is a string whose first non-blank
            // character is '{'. Any other answer, such as a plain acknowledgement, is ignored.
            if (response.Message.TryGetValue(ApplicationServiceConnectConstants.ResultCommandField, out var result) &&
                result is string manifest && manifest.TrimStart().StartsWith("{"))
            {
                try
                {
                    _dataSource.DataSourceService.ManifestService.Load(manifest);
                }
                catch (Exception ex)
                {
                    // A manifest that fails to load only logs a warning; the connection stays open
                    // without it.
                    await _dataSource.TrackWarning(new Exception("The app's manifest was not in the right format", ex), nameof(Connect));
                }
            }
        }

        public Task WriteData(string data)
        {
            return Send("Write", data);
        }

        /// <summary>
        /// Runs a command of the app's manifest on the app.
        /// </summary>
        public async Task<CommandResult> ExecuteCommand(string command, string parameters)
        {
            // parameters must already be JSON text, and null becomes an empty object. For example,
            // command Tare with null parameters gives {"command":"Tare","params":{}}.
            var json = $"{{\"command\":\"{command}\",\"params\":{parameters ?? "{}"}}}";
            var response = await Send("Run", json);
            if (response.Status == AppServiceResponseStatus.Success &&
                response.Message.TryGetValue(ApplicationServiceConnectConstants.ResultCommandField, out var result))
            {
                // The app's Result text is read as a CommandResult JSON object with command,
                // success and message fields.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())))
                {
                    return (CommandResult)new DataContractJsonSerializer(typeof(CommandResult)).ReadObject(stream);
                }
            }
            // If the send fails or no Result comes back, the result has Success false and carries
            // the response status as its message.
            return new CommandResult { Command = command, Message = response.Status.ToString() };
        }

        public async Task OnEvent(string eventName, object eventParams = null)
        {
            // Events are dropped without error while the connection is not open.
            if (IsOpen)
            {
                // Any event parameters are joined after the event name with a comma. With no
                // parameters, or when they produce blank text, only the name is sent.
                var delimited = eventParams?.ToDictionary()?.ToCommaDelimited();
                await Send("Event", string.IsNullOrWhiteSpace(delimited) ? eventName : $"{eventName},{delimited}");
            }
        }

        /// <summary>
        /// Tells the app that the connection closes, waiting a second at most, and closes it.
        /// </summary>
        public void Dispose()
        {
            if (IsOpen)
            {
                // Waits at most 1000 ms for the Close to complete. If it times out, closing goes
                // ahead anyway.
                Send("Close", null).Wait(1000);
            }
            // Marked closed before the connection is released, so IsOpen is false from this point
            // on.
            _closed = true;
            _connection = _connection.SafeDispose();
        }

        private async Task<AppServiceResponse> Send(string command, string data)
        {
            // The Data field is added only for a non-null payload, so Connect and Close send the
            // verb alone.
            var message = new ValueSet { { ApplicationServiceConnectConstants.CommandCommandField, command } };
            if (data != null)
            {
                message[ApplicationServiceConnectConstants.DataCommandField] = data;
            }
            return await _connection.SendMessageAsync(message).AsTask();
        }

        /// <summary>
        /// The app sends a data line in the Data field, or a command in the Command field.
        /// </summary>
        private async void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // The deferral keeps the request alive across the awaits below. It is completed in
            // finally whatever happens, so the request is always finished.
            var deferral = args.GetDeferral();
            try
            {
                _syncContext.Synchronize();
                var message = args.Request.Message;
                // A Data field is checked first, so a message that carries both Data and Command
                // is treated as a data line and acknowledged with OK.
                if (message.TryGetValue(ApplicationServiceConnectConstants.DataCommandField, out var data))
                {
                    await _dataSource.WriteData(data.ToString());
                    await new CommandClient(args.Request).Respond("OK");
                }
                else if (message.TryGetValue(ApplicationServiceConnectConstants.CommandCommandField, out var command))
                {
                    // The command name passed is empty, so CommandHandler takes it from the JSON
                    // and replies on this same request.
                    await new CommandHandler(new CommandClient(args.Request), _commandService).Handle("", command.ToString());
                }
            }
            catch (Exception ex)
            {
                // A failure is logged only as a warning, and the app may get no answer; the
                // deferral is still completed.
                await _dataSource.TrackWarning(ex, nameof(Connection_RequestReceived));
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// Answers a single incoming request and lives only as long as that request.
        /// </summary>
        private class CommandClient : ICommandClient
        {
            private readonly AppServiceRequest _request;

            internal CommandClient(AppServiceRequest request)
            {
                _request = request;
            }

            public async Task<bool> SendResponse(string command, CommandResult result)
            {
                using (var stream = new MemoryStream())
                {
                    // Serializes the result to JSON using its data-contract names and sends it in
                    // the Result field.
                    new DataContractJsonSerializer(typeof(CommandResult)).WriteObject(stream, result);
                    return await Respond(Encoding.UTF8.GetString(stream.ToArray()));
                }
            }

            internal async Task<bool> Respond(string result)
            {
                var message = new ValueSet { { ApplicationServiceConnectConstants.ResultCommandField, result } };
                // True only when the app service reports that the response was delivered
                // successfully.
                return await _request.SendResponseAsync(message).AsTask() == AppServiceResponseStatus.Success;
            }
        }
    }
}
