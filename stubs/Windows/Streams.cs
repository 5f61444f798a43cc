// Stand-in for the Windows Runtime (Windows.Storage.Streams and Windows.Foundation.Collections).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation.Collections
{
    /// <summary>
    /// A message: string keys, values that are strings, numbers or booleans.
    /// </summary>
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// A readable stream with a content type (here: a file stream).
    /// </summary>
    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        internal Stream Stream { get; }
    }

    /// <summary>
    /// A reference to a file that can be opened for reading.
    /// </summary>
    public class RandomAccessStreamReference
    {
        private readonly string _path;

        internal RandomAccessStreamReference(string path)
        {
            _path = path;
        }

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            return new AsyncOperation<IRandomAccessStreamWithContentType>(
                Task.Run<IRandomAccessStreamWithContentType>(() => new FileRandomAccessStream(File.OpenRead(_path))));
        }
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        private readonly Stream _stream;

        internal FileRandomAccessStream(Stream stream)
        {
            _stream = stream;
        }

        Stream IRandomAccessStreamWithContentType.Stream => _stream;

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
