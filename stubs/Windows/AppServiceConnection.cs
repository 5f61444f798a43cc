// Stand-in for the UWP app-service broker (Windows.ApplicationModel.AppService): a connection
// starts the registered app's process and exchanges one JSON object per line over its
// stdin/stdout: {"type":"request"|"response","id":N,"message":{...}}.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// A connection to an app service, served by the app's process.
    /// </summary>
    public sealed class AppServiceConnection : IDisposable
    {
        private readonly object _writeLock = new object();
        private readonly ConcurrentDictionary<long, TaskCompletionSource<AppServiceResponse>> _pending =
            new ConcurrentDictionary<long, TaskCompletionSource<AppServiceResponse>>();
        private Process _process;
        private long _nextId;
        private bool _closed = true;
        private volatile bool _disposed;

        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            return new AsyncOperation<AppServiceConnectionStatus>(Open());
        }

        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            var id = Interlocked.Increment(ref _nextId);
            var pending = new TaskCompletionSource<AppServiceResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = pending;
            if (!WriteMessage("request", id, message) && _pending.TryRemove(id, out _))
            {
                pending.TrySetResult(new AppServiceResponse(AppServiceResponseStatus.Failure, null));
            }
            return new AsyncOperation<AppServiceResponse>(pending.Task);
        }

        public void Dispose()
        {
            _disposed = true;
            var process = _process;
            if (process == null)
            {
                return;
            }

            Close();
            try
            {
                lock (_writeLock)
                {
                    process.StandardInput.Close();
                }
                if (!process.WaitForExit(1000))
                {
                    process.Kill(true);
                }
            }
            catch (Exception)
            {
                // Already gone.
            }
            process.Dispose();
        }

        internal bool WriteMessage(string type, long id, ValueSet message)
        {
            var line = JsonSerializer.Serialize(new { type, id, message = message ?? new ValueSet() });
            lock (_writeLock)
            {
                if (_closed)
                {
                    return false;
                }
                try
                {
                    _process.StandardInput.WriteLine(line);
                    _process.StandardInput.Flush();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        private async Task<AppServiceConnectionStatus> Open()
        {
            var registration = AppServiceCatalog.FindRegistrations(AppServiceName).Find(r =>
                string.Equals(r.PackageFamilyName, PackageFamilyName, StringComparison.OrdinalIgnoreCase));
            if (registration == null)
            {
                return AppServiceConnectionStatus.AppUnavailable;
            }

            // Unlike Windows, which activates the app's packaged service, this stub starts the
            // registration's Command with its Arguments as a process and talks to it over
            // redirected stdin and stdout.
            var startInfo = new ProcessStartInfo(registration.Command ?? "", registration.Arguments ?? "")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
                WorkingDirectory = Directory.GetCurrentDirectory()
            };
            try
            {
                _process = Process.Start(startInfo);
            }
            catch (Exception)
            {
                return AppServiceConnectionStatus.AppNotInstalled;
            }

            // A process that exits within 200 ms counts as a failed open and gives Unknown. A
            // later crash is only seen when the read loop ends and raises ServiceClosed.
            await Task.Delay(200);
            if (_process.HasExited)
            {
                _process.Dispose();
                _process = null;
                return AppServiceConnectionStatus.Unknown;
            }

            _closed = false;
            new Thread(ReadLoop) { IsBackground = true }.Start(_process.StandardOutput);
            return AppServiceConnectionStatus.Success;
        }

        private void ReadLoop(object state)
        {
            var reader = (StreamReader)state;
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Dispatch(line);
                }
            }
            catch (Exception)
            {
                // The stream was closed by Dispose.
            }

            if (Close() && !_disposed)
            {
                ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
            }
        }

        private void Dispatch(string line)
        {
            try
            {
                using (var document = JsonDocument.Parse(line))
                {
                    var root = document.RootElement;
                    var type = root.GetProperty("type").GetString();
                    var id = root.GetProperty("id").GetInt64();
                    var message = root.TryGetProperty("message", out var element) ? ToValueSet(element) : new ValueSet();
                    if (type == "response" && _pending.TryRemove(id, out var pending))
                    {
                        pending.TrySetResult(new AppServiceResponse(AppServiceResponseStatus.Success, message));
                    }
                    else if (type == "request")
                    {
                        var args = new AppServiceRequestReceivedEventArgs(new AppServiceRequest(this, id, message));
                        ThreadPool.QueueUserWorkItem(_ => RequestReceived?.Invoke(this, args));
                    }
                }
            }
            catch (Exception)
            {
                // Not a message: ignored.
            }
        }

        private bool Close()
        {
            lock (_writeLock)
            {
                if (_closed)
                {
                    return false;
                }
                _closed = true;
            }
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var pending))
                {
                    pending.TrySetResult(new AppServiceResponse(AppServiceResponseStatus.Failure, null));
                }
            }
            return true;
        }

        private static ValueSet ToValueSet(JsonElement element)
        {
            var set = new ValueSet();
            foreach (var property in element.EnumerateObject())
            {
                var value = property.Value;
                // Non-string values are stored as their raw JSON text, so numbers and booleans
                // arrive as strings rather than keeping their types as they would through Windows.
                set[property.Name] = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
            }
            return set;
        }
    }
}
