// Stand-in for the UWP app-service broker (Windows.ApplicationModel.AppService): messages,
// event arguments and statuses.
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// The result of opening a connection.
    /// </summary>
    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled,
        AppUnavailable,
        Unknown
    }

    /// <summary>
    /// The result of sending a message.
    /// </summary>
    public enum AppServiceResponseStatus
    {
        Success,
        Failure
    }

    /// <summary>
    /// The answer to a message sent to the app.
    /// </summary>
    public class AppServiceResponse
    {
        internal AppServiceResponse(AppServiceResponseStatus status, ValueSet message)
        {
            Status = status;
            Message = message;
        }

        public AppServiceResponseStatus Status { get; }

        public ValueSet Message { get; }
    }

    /// <summary>
    /// A message the app sent, to be answered with SendResponseAsync.
    /// </summary>
    public class AppServiceRequest
    {
        private readonly AppServiceConnection _connection;
        private readonly long _id;

        internal AppServiceRequest(AppServiceConnection connection, long id, ValueSet message)
        {
            _connection = connection;
            _id = id;
            Message = message;
        }

        public ValueSet Message { get; }

        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            return new AsyncOperation<AppServiceResponseStatus>(Task.FromResult(
                _connection.WriteMessage("response", _id, message) ? AppServiceResponseStatus.Success : AppServiceResponseStatus.Failure));
        }
    }

    /// <summary>
    /// Lets a handler answer after it returned; here it has nothing to hold back.
    /// </summary>
    public class AppServiceDeferral
    {
        public void Complete()
        {
        }
    }

    /// <summary>
    /// The arguments of AppServiceConnection.RequestReceived.
    /// </summary>
    public class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }

        public AppServiceDeferral GetDeferral()
        {
            return new AppServiceDeferral();
        }
    }

    /// <summary>
    /// The arguments of AppServiceConnection.ServiceClosed.
    /// </summary>
    public class AppServiceClosedEventArgs
    {
    }
}
