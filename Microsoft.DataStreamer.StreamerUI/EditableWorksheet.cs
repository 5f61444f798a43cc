/*
 * Adds cell-edit handling to a worksheet: after rendering, OnChange is attached as the change
 * handler, and it passes each changed range to the most specific matching part of View. Without a
 * View, edits are ignored.
 */
using System;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Workbook;

namespace Microsoft.DataStreamer.StreamerUI
{
    public class EditableWorksheet : Worksheet
    {
        public EditableWorksheet(IStreamerWorkbook workbook, IWorksheetImpl worksheet,
            ILocalizedContent localization, ISynchronizationContext syncContext)
            : base(workbook, worksheet, localization, syncContext)
        {
        }

        public override void Render()
        {
            using (AllowEditing)
            using (SuspendUpdates)
            {
                // The handler is removed while base.Render writes cells, so those writes are not
                // handled as user edits, and it is reattached afterwards.
                OnChangeHandler = null;
                base.Render();
                OnChangeHandler = OnChange;
            }
        }

        protected async Task OnChange(ICellRange range)
        {
            if (View != null)
            {
                try
                {
                    var startRow = range.Row;
                    var startColumn = range.Column;
                    var colSpan = range.NumColumns;
                    var rowSpan = range.NumRows;

                    // A matching child with a handler takes precedence; the View itself gets the
                    // change only when no such child matches and the range matches the View.
                    var child = View.FindChild(startRow, startColumn, rowSpan, colSpan, true);
                    if ((child != null) && (child.OnChange != null))
                    {
                        await child.OnChange(startRow, startColumn);
                    }
                    else if (View.OnChange != null && View.Matches(startRow, startColumn, rowSpan, colSpan))
                    {
                        await View.OnChange(startRow, startColumn);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and awaited here so they do not escape the change handler.
                    await Logger.TrackError(ex, LogCategory.App, "EditableWorksheet", "OnChange");
                }
            }
        }

        public override void Dispose()
        {
            // The handler is detached before base disposal so no change is routed to a disposed
            // sheet.
            OnChangeHandler = null;
            base.Dispose();
        }
    }
}
