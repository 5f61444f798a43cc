// Stand-in for the Windows Runtime (Windows.Foundation and the System.* AsTask/AsStream extensions).
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>
    /// A width and a height; the stand-in's logos come in one size, so it keeps neither.
    /// </summary>
    public struct Size
    {
        public Size(double width, double height)
        {
        }
    }

    /// <summary>
    /// An asynchronous operation with a result; await it through AsTask().
    /// </summary>
    public interface IAsyncOperation<T>
    {
        internal Task<T> Task { get; }
    }

    /// <summary>
    /// An event handler that gets its sender typed.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal sealed class AsyncOperation<T> : IAsyncOperation<T>
    {
        private readonly Task<T> _task;

        internal AsyncOperation(Task<T> task)
        {
            _task = task;
        }

        Task<T> IAsyncOperation<T>.Task => _task;
    }
}

namespace System
{
    /// <summary>
    /// Turns Windows Runtime operations into tasks.
    /// </summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this IAsyncOperation<T> op)
        {
            return op.Task;
        }
    }
}

namespace System.IO
{
    /// <summary>
    /// Turns Windows Runtime streams into .NET streams.
    /// </summary>
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this IRandomAccessStreamWithContentType s)
        {
            return s.Stream;
        }
    }
}
