/*
 * Wraps a DataOutView on an editable worksheet that sends data out; the view is also set as View,
 * so cell edits routed by EditableWorksheet.OnChange reach it. The constructor sizes the view to
 * the workbook's channel count and then renders. Receiving data, status changes and data-sent
 * notices complete with no work, and channel and manifest updates are ignored.
 */
using System;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Views;

namespace Microsoft.DataStreamer.StreamerUI
{
    public class DataOutWorksheet : EditableWorksheet, IDataWorksheet
    {
        private readonly ILogger _logger;
        private readonly DataOutView _dataOutView;
        private readonly Guid _id;
        private readonly EnterOnce _rangeLock;

        public DataOutWorksheet(IStreamerWorkbook workbook, IWorksheetImpl worksheet, ILocalizedContent localization,
            ICommandService commandService, ISynchronizationContext syncContext, bool created)
            : base(workbook, worksheet, localization, syncContext)
        {
            _id = Guid.NewGuid();
            _rangeLock = new EnterOnce();

            _logger = workbook.Logger;
            View = _dataOutView = new DataOutView(workbook, this, workbook.Logger, localization, commandService);
            RangeSetup();
            Render();
        }

        public Guid SinkId => _id;

        public Data.IDataSink DataSink { get; set; }

        public void RangeSetup(bool created = false, bool clearData = true)
        {
            // Re-rendering happens only when the workbook's channel count differs from the view's:
            // with the view at 4 and the workbook at 4 this returns, while a workbook at 6 sets
            // the view to 6 and re-renders.
            if (_dataOutView.ChannelCount == Workbook.ChannelCount.Value)
            {
                return;
            }

            // The count is stored before entering the lock, so a repeat call with the same count
            // returns early even if this re-render throws.
            _dataOutView.ChannelCount = Workbook.ChannelCount.Value;
            _rangeLock.Enter(() =>
            {
                try
                {
                    using (SuspendUpdates)
                    {
                        ReRender();
                    }
                }
                catch (Exception ex)
                {
                    _logger.TrackError(ex, LogCategory.Data, "DataOutWorksheet", "RangeSetup").FireAndForget();
                }
            });
        }

        public override void ReRender()
        {
            // Unlike DataInWorksheet, this does not call base.ReRender; it only resets the view's
            // dimensions.
            _dataOutView.ResetDimensions();
        }

        public void ClearData()
        {
            _dataOutView.ClearData();
        }

        public async Task SendDataOut()
        {
            await _dataOutView.SendDataOut();
        }

        public void OnUpdateChannel(Data.DataSourceManifest.Channel channel, int index, string propName)
        {
        }

        public void OnUpdateManifest(string propName)
        {
        }

        public async Task ReceiveData(string data)
        {
            await Task.CompletedTask;
        }

        public async Task OnStatusChange(Data.DataSourceStatus status)
        {
            await Task.CompletedTask;
        }

        public async Task OnDataSent(string data)
        {
            await Task.CompletedTask;
        }
    }
}
