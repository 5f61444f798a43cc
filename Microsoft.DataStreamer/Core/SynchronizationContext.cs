using System.Threading;

namespace Microsoft.DataStreamer.Core
{
    public interface ISynchronizationContext
    {
        void Synchronize();
    }

    /// <summary>
    /// Keeps the synchronization context of the thread that created it (the host's UI thread) and
    /// makes it current on the thread that calls Synchronize.
    /// </summary>
    public class StreamerSynchronizationContext : ISynchronizationContext
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public void Synchronize()
        {
            if (_context != null)
            {
                SynchronizationContext.SetSynchronizationContext(_context);
            }
        }
    }
}
