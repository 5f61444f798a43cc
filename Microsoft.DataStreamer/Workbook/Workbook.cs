using System;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.Workbook
{
    /// <summary>
    /// Base of the add-in's workbooks: the host workbook, its services and the settings kept in
    /// its properties.
    /// </summary>
    public abstract class Workbook
    {
        protected readonly WorkbookInjectors _injectors;
        protected readonly IWorkbookImpl _impl;
        protected readonly IWorkbookProperties _properties;

        protected Workbook(WorkbookInjectors injectors, IWorkbookImpl impl, IWorkbookProperties properties)
        {
            _injectors = injectors;
            _impl = impl;
            _properties = properties;
            ChannelCount = new IntSetting(properties, "DataStreamer.ChannelCount", 3);
            RowCount = new IntSetting(properties, "DataStreamer.RowCount", 15);
            DataDelay = new IntSetting(properties, "DataStreamer.DataDelay", 500);
        }

        public ILogger Logger => _injectors.Logger;

        public IntSetting ChannelCount { get; }

        public IntSetting RowCount { get; }

        /// <summary>
        /// Milliseconds between display updates, and between lines a source plays back.
        /// </summary>
        public IntSetting DataDelay { get; }

        /// <summary>
        /// Set when the workbook is about to close, cleared when a source connects.
        /// </summary>
        public bool PendingClose { get; set; }

        public virtual void SetChannelCount(int count)
        {
            ChannelCount.Value = count;
        }

        public virtual Task<bool> Activate()
        {
            return Task.FromResult(_impl != null);
        }

        public abstract void UpdateRibbon();

        /// <summary>
        /// Marks the workbook as holding streamed data, with the time of the last connection.
        /// </summary>
        public void SetMetadata()
        {
            _properties["DataStreamer.Connected"] = DateTime.Now.ToString("o");
        }

        public string GetCellValue(WorksheetInfo info, int row, int column)
        {
            return _impl.FindWorksheet(info)?.GetCellValue(row, column)?.ToString();
        }

        protected async Task TrackEvent(string eventName)
        {
            await Logger.TrackEvent(eventName);
        }

        protected async Task TrackError(Exception ex, string memberName)
        {
            await Logger.TrackError(ex, LogCategory.App, GetType().Name, memberName);
        }

        protected async Task TrackCritical(Exception ex, string memberName)
        {
            await Logger.TrackError(ex, LogCategory.App, GetType().Name, "Critical: " + memberName);
        }

        public virtual Task DisposeAsync()
        {
            return Task.CompletedTask;
        }
    }
}
