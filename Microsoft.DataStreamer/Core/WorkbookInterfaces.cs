/*
 * Defines the contracts between the streamer's logic and the host spreadsheet: the workbook and
 * worksheet views the streamer uses, the host's own workbook and sheet surfaces, the ribbon, user
 * prompts, and the bundle of services a workbook receives. Most members are interfaces implemented
 * elsewhere. The concrete pieces are WorksheetInfo, WorkbookInjectors, Theme and IntSetting, which
 * reads and writes a number through the workbook's string properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.Core
{
    /// <summary>
    /// The streamer's workbook as its sheets, views, data sources and activities see it.
    /// </summary>
    public interface IStreamerWorkbook : IDataSink, IDataDisplay
    {
        ILogger Logger { get; }
        IDataSourceService ActiveDataSource { get; }
        bool IsReading { get; }
        IntSetting ChannelCount { get; }
        IntSetting RowCount { get; }
        IntSetting DataDelay { get; }
        void SetChannelCount(int count);
        /// <summary>
        /// Both arguments are optional, and the StartData command always calls this with the
        /// defaults.
        /// </summary>
        Task StartReading(int numSamples = 0, TimeSpan? duration = null);
        Task StopReading();
        Task StartRecording(IUserNotification userNotification = null);
        Task PauseRecording();
        Task StopRecording();
        Task ClearData();
        void AddDataSink(IDataSink sink);
        void RemoveDataSink(IDataSink sink);
        bool PromptMismatched();
        string GetExistingId(out bool isGenerated);
        void ReRenderManifestWorksheets();
        void OnSettingsChange(IStreamerWorkbook workbook);
        void OnDimensionsChange(IStreamerWorkbook workbook);
    }

    public interface IDataDisplay
    {
        void UpdateDisplay();
    }

    public interface IWorksheet : IDisposable
    {
        string Name { get; }
        IWorksheetImpl Implementation { get; }
        void ReRender();
        void Activate();
        void SendMessage(string msg);
    }

    public interface IDataWorksheet : IWorksheet, IDataSink
    {
        IDataSink DataSink { get; set; }
        void ClearData();
        Task SendDataOut();
        void RangeSetup(bool created = false, bool clearData = true);
        void OnUpdateChannel(DataSourceManifest.Channel channel, int index, string propName);
        void OnUpdateManifest(string propName);
    }

    public interface ISettingsWorksheet : IWorksheet
    {
        int DataChannels { get; set; }
    }

    /// <summary>
    /// The host's worksheet: cells by row and column (1-based), named cells, and its events.
    /// </summary>
    public interface IWorksheetImpl
    {
        string Name { get; set; }
        bool Protected { get; set; }
        bool ScreenUpdating { get; set; }
        /// <summary>
        /// The host invokes this handler with the range that changed.
        /// </summary>
        Func<ICellRange, Task> OnChange { get; set; }
        object GetCellValue(int row, int column);
        object GetCellValue(string name);
        string GetRangeValue(string name);
        void SetCellValue(int row, int column, object value);
        void SetName(string name, int row, int column);
        ICellRange GetRange(int row, int column, int numRows, int numColumns);
        void ClearShapes();
        void ResetColumnWidths();
        void Activate();
    }

    public interface IWorkbookImpl
    {
        /// <summary>
        /// Both handlers receive a sheet name as a string.
        /// </summary>
        Func<string, Task> OnSheetCalculate { get; set; }
        Func<string, Task> OnSheetBeforeDelete { get; set; }
        IWorksheetImpl FindWorksheet(WorksheetInfo info);
        IWorksheetImpl CreateWorksheet(string title, string altTitle, IWorksheetImpl before, out bool created);
        void DeleteWorksheet(string title, string altTitle);
    }

    public interface ICellRange : IDisposable
    {
        int Row { get; }
        int Column { get; }
        int NumRows { get; }
        int NumColumns { get; }
        Color BackgroundColor { set; }
        void ClearFormats();
        void ClearContents();
    }

    public interface IWorkbookProperties
    {
        string this[string name] { get; set; }
    }

    public interface IRibbon
    {
        void UpdateUI(IStreamerWorkbook workbook);
    }

    /// <summary>
    /// The values are distinct bits, so buttons combine with |; YesNoCancel is 2|4|8, which is 14.
    /// </summary>
    [Flags]
    public enum PromptButtons
    {
        Yes = 2,
        No = 4,
        Cancel = 8,
        YesNoCancel = Yes | No | Cancel
    }

    public interface IUserNotification
    {
        PromptButtons Prompt(PromptButtons buttons, string message);

        /// <summary>
        /// Shows an error; the message is a text key that is localized and formatted with args.
        /// </summary>
        void Error(string message, params object[] args);
    }

    public interface IAdvancedWindowManager
    {
        IStreamerWorkbook ActiveWorkbook { get; set; }
    }

    public static class Theme
    {
        public static readonly Color DefaultBackgroundColor = Color.White;
    }

    public class WorksheetInfo
    {
        public string Title { get; set; }
        public string AltTitle { get; set; }
        public string TabName { get; set; }
    }

    /// <summary>
    /// The services a workbook is given by the add-in.
    /// </summary>
    public class WorkbookInjectors
    {
        public ILogger Logger { get; set; }
        public ILocalizedContent LocalizedContent { get; set; }
        public IWorkbookDisplayActivityFactory DisplayFactory { get; set; }
        public IRecordingActivityFactory RecordingFactory { get; set; }
        public IRibbon Ribbon { get; set; }
        public IUserNotification UserNotification { get; set; }
        public ISynchronizationContext SynchronizationContext { get; set; }
    }

    /// <summary>
    /// A whole-number setting kept in the workbook's properties, so it stays with the workbook.
    /// </summary>
    public class IntSetting
    {
        private readonly IWorkbookProperties _properties;
        private readonly string _name;
        private readonly int _default;

        public IntSetting(IWorkbookProperties properties, string name, int defaultValue)
        {
            _properties = properties;
            _name = name;
            _default = defaultValue;
        }

        public int Value
        {
            // A missing or non-numeric property reads as the default. For example, with default 4
            // a stored abc gives 4, while a stored 12 gives 12.
            get => int.TryParse(_properties[_name], out var value) ? value : _default;
            // Stored as text in the current culture's format, which the getter parses back the
            // same way.
            set => _properties[_name] = value.ToString();
        }
    }
}
