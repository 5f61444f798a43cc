/*
 * Turns comma-separated lines into timestamped rows and shows them on the data sheet. ReceiveData
 * only parses and queues a row, so it can be called from the reading side. UpdateDisplay later
 * moves the queued rows into a history kept to the workbook's row count and rewrites the cells.
 * The history and every batch of cell writes are guarded by a lock on the history list. The
 * sheet's size comes from the workbook's row and channel counts, taken at construction and again
 * by ResetDimensions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.Views
{
    /// <summary>
    /// Lays out incoming data: the newest row under "Current Data" in row 2, and the last RowCount
    /// rows under a header in row 4 (time, then one column per channel from column 2). Rows are
    /// buffered as they arrive and written by UpdateDisplay.
    /// </summary>
    public class DataInView : ViewObject
    {
        private const int CurrentRow = 2;
        public const int HeaderRow = 4;
        /// <summary>
        /// The history table starts on the row right below the header.
        /// </summary>
        private const int FirstHistoryRow = 5;

        private readonly IStreamerWorkbook _workbook;
        private readonly ILocalizedContent _localization;
        private readonly ConcurrentQueue<string[]> _received = new ConcurrentQueue<string[]>();
        /// <summary>
        /// Rows already taken from the queue, oldest first, at most _rows long after each trim.
        /// </summary>
        private readonly List<string[]> _history = new List<string[]>();
        /// <summary>
        /// The workbook's row count as last taken by SetDimensions.
        /// </summary>
        private int _rows;

        public DataInView(IStreamerWorkbook workbook, IWorksheet worksheet, ILocalizedContent localization)
            : base(worksheet, 1, 1)
        {
            _workbook = workbook;
            _localization = localization;
            SetDimensions();
        }

        public Task ReceiveData(string data)
        {
            // The time of arrival comes first, then each field trimmed. Example: " 1, 2 ,x"
            // arriving at 12:00:05.250 gives the row 12:00:05.250, 1, 2, x.
            var row = new[] { DateTime.Now.ToString("HH:mm:ss.fff") }.Concat(data.Split(',').Select(v => v.Trim()));
            _received.Enqueue(row.ToArray());
            return Task.CompletedTask;
        }

        public void UpdateDisplay()
        {
            lock (_history)
            {
                // With nothing queued, the sheet is not touched at all.
                if (_received.IsEmpty)
                {
                    return;
                }
                while (_received.TryDequeue(out var row))
                {
                    _history.Add(row);
                }
                // Trimming before writing keeps the history inside the rows the view covers.
                TrimHistory();
                WriteRows();
            }
        }

        public void ClearData()
        {
            lock (_history)
            {
                _received.Clear();
                _history.Clear();
                // Clears the current-data row and the history rows, but not the titles or the
                // header row.
                ClearCells(CurrentRow, 1, 1, NumColumns);
                ClearCells(FirstHistoryRow, 1, _rows, NumColumns);
            }
        }

        /// <summary>
        /// Clears the old layout and takes the workbook's current row and channel counts.
        /// </summary>
        public void ResetDimensions()
        {
            lock (_history)
            {
                // The old area is cleared before the size changes, so cells outside a smaller new
                // area are not left behind.
                ClearCells(Row, Column, NumRows, NumColumns);
                SetDimensions();
                // A smaller row count drops the oldest rows at once; the next Render or
                // UpdateDisplay writes what is left.
                TrimHistory();
            }
        }

        public override void Render()
        {
            lock (_history)
            {
                Cells.SetCellValue(1, 1, _localization["DataIn_CurrentData"]);
                Cells.SetCellValue(HeaderRow - 1, 1, _localization["DataIn_HistoricalData"]);
                // The header is written with everything else, so a redraw picks up the current
                // channel names.
                OnUpdateManifest(null);
                WriteRows();
            }
        }

        public void OnUpdateChannel(DataSourceManifest.Channel channel, int index, string propName)
        {
            // Channel index 0 goes in column 2, after the time column.
            Cells.SetCellValue(HeaderRow, index + 2, channel.Name);
        }

        /// <summary>
        /// Writes the header: the channel names of the manifest, or numbered channels.
        /// </summary>
        public void OnUpdateManifest(string propName)
        {
            var names = ChannelNames(_workbook.ActiveDataSource?.Manifest);
            Cells.SetCellValue(HeaderRow, 1, _localization["DataIn_Time"]);
            // One header cell per channel column; columns beyond the manifest's names get
            // Channel_Name numbered from 1. Example: three channel columns and a manifest naming
            // two give a numbered name with 3 in the third.
            for (var c = 0; c < NumColumns - 1; c++)
            {
                var name = c < names.Count ? names[c] : string.Format(_localization["Channel_Name"], c + 1);
                Cells.SetCellValue(HeaderRow, c + 2, name);
            }
        }

        /// <summary>
        /// The names of the channels that hold values: sub-channels are named after their parent.
        /// </summary>
        public static IList<string> ChannelNames(DataSourceManifest manifest)
        {
            // Walks the channel tree depth-first: a channel with sub-channels yields one name per
            // leaf, prefixed by the names on the way down and a dot. Example: Accel with
            // sub-channels X and Y gives Accel.X and Accel.Y; a null or empty sub-channel list
            // makes the channel a leaf.
            IEnumerable<string> Leaves(IEnumerable<DataSourceManifest.Channel> channels, string prefix) =>
                channels.SelectMany(c => c.SubChannels?.Count > 0
                    ? Leaves(c.SubChannels, prefix + c.Name + ".")
                    : new[] { prefix + c.Name });

            // A null manifest gives an empty list, so callers fall back to numbered names.
            return manifest == null ? new List<string>() : Leaves(manifest.Channels, "").ToList();
        }

        private void SetDimensions()
        {
            // NumRows covers the titles and header (rows 1 to 4) plus the history. Example: a row
            // count of 10 and 3 channels give NumRows 14 and NumColumns 4.
            _rows = _workbook.RowCount.Value;
            NumRows = FirstHistoryRow - 1 + _rows;
            NumColumns = _workbook.ChannelCount.Value + 1;
        }

        private void TrimHistory()
        {
            // Drops the oldest rows. Example: 12 rows with a row count of 10 removes the first 2.
            if (_history.Count > _rows)
            {
                _history.RemoveRange(0, _history.Count - _rows);
            }
        }

        private void WriteRows()
        {
            if (_history.Count > 0)
            {
                // The newest row is shown a second time, under Current Data.
                WriteRow(CurrentRow, _history[_history.Count - 1]);
            }
            for (var i = 0; i < _history.Count; i++)
            {
                WriteRow(FirstHistoryRow + i, _history[i]);
            }
        }

        private void WriteRow(int row, string[] values)
        {
            for (var c = 0; c < NumColumns; c++)
            {
                var value = c < values.Length ? values[c] : null;
                // Values that parse as invariant-culture numbers are written as numbers and the
                // rest as text, so the time column stays text; columns past the end of the row are
                // written as null.
                Cells.SetCellValue(row, c + 1, double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : value);
            }
        }
    }
}
