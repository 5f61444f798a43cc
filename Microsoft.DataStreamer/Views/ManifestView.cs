/*
 * Draws a manifest as a two-column label and value block starting at the given column, lists its
 * channel names from row 7 down, and puts the whole manifest as JSON in one cell. The id and
 * generated-flag value cells are given sheet names. NumRows grows on each Render to cover the
 * channel list, and the ClearGhostChannels message uses it to clear everything below.
 */
using System.Linq;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.Views
{
    /// <summary>
    /// Shows a manifest: name, id (cell Manifest_Id), whether it was generated (cell
    /// Manifest_Generated, "1" or "0"), data interval and channel names, and the manifest's JSON in
    /// row 1, column 12.
    /// </summary>
    public class ManifestView : ViewObject
    {
        private const int ChannelsRow = 6;
        public const int JsonColumn = 12;

        private readonly DataSourceManifest _manifest;
        private readonly ILocalizedContent _localization;

        public ManifestView(DataSourceManifest manifest, IWorksheet worksheet, ILocalizedContent localization, int column)
            : base(worksheet, 1, column, ChannelsRow, 2)
        {
            _manifest = manifest;
            _localization = localization;
        }

        public override void Render()
        {
            var channels = DataInView.ChannelNames(_manifest);
            // Example: three channel names give NumRows 9: rows 1 to 4 for the fields, row 6 for
            // the title and rows 7 to 9 for the names.
            NumRows = ChannelsRow + channels.Count;

            WriteField(1, "Manifest_Name", _manifest.Name);
            WriteField(2, "Manifest_Id", _manifest.Id);
            // Stored as the text "1" or "0" rather than as a boolean.
            WriteField(3, "Manifest_Generated", _manifest.IsGenerated ? "1" : "0");
            WriteField(4, "Settings_DataInterval", _manifest.DataInterval);
            Cells.SetName("Manifest_Id", 2, Column + 1);
            Cells.SetName("Manifest_Generated", 3, Column + 1);
            Cells.SetCellValue(ChannelsRow, Column, _localization["Manifest_Channels"]);
            foreach (var (name, index) in channels.Select((name, index) => (name, index)))
            {
                Cells.SetCellValue(ChannelsRow + 1 + index, Column, name);
            }
            // The JSON cell's row and column are fixed and do not follow the view's column.
            Cells.SetCellValue(1, JsonColumn, _manifest.ToJson());
        }

        /// <summary>
        /// ClearGhostChannels empties the channel rows left below the list by a longer manifest.
        /// </summary>
        public override void SendMessage(string msg)
        {
            if (msg == "ClearGhostChannels")
            {
                Render();
                // Render runs first so NumRows matches the current list; then only the label
                // column is cleared, from the row after the last channel name down to MaxRows.
                // Example: NumRows 9 clears from row 10 down.
                ClearCells(NumRows + 1, Column, Workbook.Worksheet.MaxRows - NumRows, 1);
            }
        }

        private void WriteField(int row, string label, object value)
        {
            Cells.SetCellValue(row, Column, _localization[label]);
            Cells.SetCellValue(row, Column + 1, value);
        }
    }
}
