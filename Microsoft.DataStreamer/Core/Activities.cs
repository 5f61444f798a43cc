/*
 * Runs repeated background work. A PollingActivity wraps an IBackgroundActivity and calls its
 * DoWork on a thread-pool task until it is stopped or DoWork reports that the work is done.
 * PollingActivityFactory sets the delay and can start the poller at once. WorkbookDisplayActivity
 * owns its own poller, redraws the workbook on every round and draws once more when stopped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.DataStreamer.Core
{
    public interface IActivity
    {
        Task Start();
        Task Stop();
        Task Pause();
    }

    /// <summary>
    /// Work that a poller runs every Delay milliseconds; DoWork returns true when the work is done
    /// and polling should end.
    /// </summary>
    public interface IBackgroundActivity : IActivity
    {
        int Delay { get; set; }
        Task<bool> DoWork();
    }

    public interface IPollingActivityFactory
    {
        Task<IActivity> Start(IBackgroundActivity activity, int delay, bool start);
    }

    public interface IWorkbookDisplayActivityFactory
    {
        Task<IBackgroundActivity> CreateDisplayActivity(IStreamerWorkbook workbook, ILogger logger, int delay);
    }

    /// <summary>
    /// Calls the activity's DoWork on a background task, waiting the activity's Delay before each
    /// call, so a changed Delay takes effect on the next round.
    /// </summary>
    public class PollingActivity : IActivity
    {
        private readonly IBackgroundActivity _activity;
        private readonly ILogger _logger;
        /// <summary>
        /// Non-null while a poll loop runs. Each loop owns its own token source, which Start and
        /// Stop swap atomically.
        /// </summary>
        private CancellationTokenSource _cancel;

        public PollingActivity(IBackgroundActivity activity, ILogger logger)
        {
            _activity = activity;
            _logger = logger;
        }

        public Task Start()
        {
            var cancel = new CancellationTokenSource();
            // Only the call that swaps null for a new source starts a loop, so calling Start while
            // a loop is already running does nothing.
            if (Interlocked.CompareExchange(ref _cancel, cancel, null) == null)
            {
                // Start returns before the first DoWork call. The loop runs on the thread pool and
                // its task is not awaited.
                Task.Run(() => Poll(cancel.Token)).FireAndForget();
            }
            return Task.CompletedTask;
        }

        public Task Stop()
        {
            // Exchange takes the source and clears the field in one step, so concurrent Stop calls
            // cancel a loop only once and a later Start can begin a new one.
            Interlocked.Exchange(ref _cancel, null)?.Cancel();
            return Task.CompletedTask;
        }

        public Task Pause()
        {
            // Pausing is the same as stopping, and Start resumes polling with a new loop.
            return Stop();
        }

        private async Task Poll(CancellationToken token)
        {
            // Cancelling during the delay throws OperationCanceledException, which is swallowed,
            // so the loop then sees the cancelled token and ends.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The delay is clamped to at least 1 ms, so a Delay of 0 or below still waits
                    // between calls; for example, a Delay of 0 waits 1 ms.
                    await Task.Delay(Math.Max(_activity.Delay, 1), token);
                    if (await _activity.DoWork())
                    {
                        // Stop cancels this loop's own token, so the while test ends the loop once
                        // DoWork has returned true.
                        await Stop();
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure is logged as a warning, and polling goes on with the next
                    // round.
                    await _logger.TrackWarning(ex, LogCategory.App, nameof(PollingActivity), nameof(Poll));
                }
            }
        }
    }

    public class PollingActivityFactory : IPollingActivityFactory
    {
        private readonly ILogger _logger;

        public PollingActivityFactory(ILogger logger)
        {
            _logger = logger;
        }

        public async Task<IActivity> Start(IBackgroundActivity activity, int delay, bool start)
        {
            // Delay is set before the poller is made, so the very first round already uses it.
            activity.Delay = delay;
            var poller = new PollingActivity(activity, _logger);
            if (start)
            {
                await poller.Start();
            }
            // With start false the poller comes back idle and the caller must start it.
            return poller;
        }
    }

    /// <summary>
    /// Redraws the workbook's data display every Delay milliseconds while reading, and once more
    /// when stopped so the last rows received are shown.
    /// </summary>
    public class WorkbookDisplayActivity : IBackgroundActivity
    {
        private readonly IStreamerWorkbook _workbook;
        private readonly PollingActivity _poller;

        public WorkbookDisplayActivity(IStreamerWorkbook workbook, ILogger logger, int delay)
        {
            _workbook = workbook;
            Delay = delay;
            // The activity is its own poller's work item, so the poller calls the DoWork below.
            _poller = new PollingActivity(this, logger);
        }

        public int Delay { get; set; }

        public Task<bool> DoWork()
        {
            _workbook.UpdateDisplay();
            // Always false, so the display never ends polling by itself; only Stop or Pause end
            // it.
            return Task.FromResult(false);
        }

        public async Task Start()
        {
            await _poller.Start();
        }

        public async Task Stop()
        {
            await _poller.Stop();
            await DoWork();
        }

        public async Task Pause()
        {
            // Unlike Stop, Pause halts polling without a final redraw.
            await _poller.Pause();
        }
    }

    public class WorkbookDisplayActivityFactory : IWorkbookDisplayActivityFactory
    {
        public async Task<IBackgroundActivity> CreateDisplayActivity(IStreamerWorkbook workbook, ILogger logger, int delay)
        {
            var activity = new WorkbookDisplayActivity(workbook, logger, delay);
            // The factory returns the activity already running.
            await activity.Start();
            return activity;
        }
    }
}
