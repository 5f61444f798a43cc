using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.Views
{
    /// <summary>
    /// One value cell per channel in row 3, under channel names in row 2. An edit of a value, or
    /// SendDataOut, sends the row as one CSV line to the sheet's data sink, the connected source.
    /// </summary>
    public class DataOutView : ViewObject
    {
        private const int HeaderRow = 2;
        private const int ValueRow = 3;

        private readonly ILocalizedContent _localization;

        public DataOutView(IStreamerWorkbook workbook, IWorksheet worksheet, ILogger logger, ILocalizedContent localization,
            ICommandService commandService)
            : base(worksheet, 1, 1, ValueRow, 0)
        {
            _localization = localization;
            OnChange = async (row, column) =>
            {
                if (row == ValueRow)
                {
                    await SendDataOut();
                }
            };
        }

        public int ChannelCount
        {
            get => NumColumns;
            set => NumColumns = value;
        }

        public override void Render()
        {
            Cells.SetCellValue(1, 1, _localization["DataOut_Values"]);
            for (var c = 1; c <= ChannelCount; c++)
            {
                Cells.SetCellValue(HeaderRow, c, string.Format(_localization["Channel_Name"], c));
            }
        }

        /// <summary>
        /// Clears the columns past the channel count and draws the sheet again.
        /// </summary>
        public void ResetDimensions()
        {
            ClearCells(HeaderRow, ChannelCount + 1, 2, Workbook.Worksheet.MaxColumns - ChannelCount);
            Render();
        }

        public void ClearData()
        {
            ClearCells(ValueRow, 1, 1, ChannelCount);
        }

        public async Task SendDataOut()
        {
            var values = Enumerable.Range(1, ChannelCount)
                .Select(c => Convert.ToString(Cells.GetCellValue(ValueRow, c), CultureInfo.InvariantCulture));
            var sink = (Worksheet as IDataWorksheet)?.DataSink;
            if (sink != null)
            {
                await sink.ReceiveData(string.Join(",", values));
            }
        }
    }
}
