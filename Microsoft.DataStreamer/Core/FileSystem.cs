using System.IO;

namespace Microsoft.DataStreamer.Core
{
    public interface IFileSystem
    {
        TextWriter CreateText(string path);
    }

    /// <summary>
    /// Describes the add-in's programming interface to the commands it runs.
    /// </summary>
    public interface IAPIInfo
    {
    }

    public class FileSystem : IFileSystem
    {
        public TextWriter CreateText(string path)
        {
            return File.CreateText(path);
        }
    }
}
