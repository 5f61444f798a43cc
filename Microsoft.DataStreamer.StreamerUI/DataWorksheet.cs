/*
 * Abstract base for data worksheets: subclasses must supply clearing, sending data out and range
 * setup, while the rest of the data interface defaults to members that do nothing and finish at
 * once.
 */
using System;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using Microsoft.DataStreamer.Workbook;
using DataChannel = Microsoft.DataStreamer.Data.DataSourceManifest.Channel;

namespace Microsoft.DataStreamer.StreamerUI
{
    public abstract class DataWorksheet : Worksheet, IDataWorksheet
    {
        public abstract void ClearData();
        public abstract Task SendDataOut();
        public abstract void RangeSetup(bool created = false, bool clearData = true);

        /// <summary>
        /// Made once per instance, so each worksheet object gets its own SinkId, even when the same
        /// sheet is wrapped again.
        /// </summary>
        private readonly Guid _id = Guid.NewGuid();
        public Guid SinkId => _id;
        public IDataSink DataSink { get; set; }

        public DataWorksheet(IStreamerWorkbook workbook, IWorksheetImpl worksheet, ILocalizedContent localization,
            ISynchronizationContext syncContext) : base(workbook, worksheet, localization, syncContext)
        {
        }

        public virtual void WriteData()
        {
        }

        public virtual void OnUpdateChannel(DataChannel channel, int index, string propName)
        {
        }

        public virtual void OnUpdateManifest(string propName)
        {
        }

        /// <summary>
        /// Returns an already completed task so callers can await it when a subclass does not
        /// override it.
        /// </summary>
        public virtual Task ReceiveData(string data)
        {
            return Task.CompletedTask;
        }

        public virtual async Task OnStatusChange(DataSourceStatus status)
        {
            await Task.CompletedTask;
        }

        public virtual async Task OnDataSent(string data)
        {
            await Task.CompletedTask;
        }
    }
}
