/*
 * Binds a DataInView to a worksheet that shows incoming data: it builds and renders the view in
 * its constructor and forwards incoming data, channel and manifest updates and clear requests to
 * it. Re-rendering in RangeSetup runs through _rangeLock, and UpdateDisplay does nothing while
 * _rangeLock.CanEnter is false, so display refreshes are skipped while a range setup holds it.
 * Sending data out completes at once with no work.
 */
using System;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Views;

namespace Microsoft.DataStreamer.StreamerUI
{
    public class DataInWorksheet : DataWorksheet, IDataDisplay
    {
        private readonly ILogger _logger;

        private DataInView _dataInView;
        private readonly EnterOnce _rangeLock = new EnterOnce();

        public DataInWorksheet(
            IStreamerWorkbook workbook, IWorksheetImpl worksheet, ILocalizedContent localization,
            ISynchronizationContext syncContext, bool created
            )
            : base(workbook, worksheet, localization, syncContext)
        {
            _logger = workbook.Logger;
            _dataInView = new DataInView(
                workbook, this, localization);
            // Rendering happens at construction, after _dataInView is assigned, because Render
            // calls into the view.
            Render();
        }

        public override void ReRender()
        {
            if (_dataInView != null)
            {
                _dataInView.ResetDimensions();
            }
            else
            {
                // A null view is only logged; the base re-render below still runs.
                var exception = new Exception("_dataInView was null");
                _logger.TrackError(exception, LogCategory.App, "DataInWorksheet", "ReRender").FireAndForget();
            }

            base.ReRender();
        }

        public override void Render()
        {
            // Editing is allowed and updates are suspended around both renders, the base sheet
            // first and then the view on top of it.
            using (AllowEditing)
            {
                using (SuspendUpdates)
                {
                    base.Render();
                    _dataInView.Render();
                }
            }
        }

        public override void Clear()
        {
            // This resets formats, background, shapes and column widths of the sheet only; it does
            // not call into _dataInView, which ClearData does.
            using (var allCells = this.AllCells())
            {
                allCells.ClearFormats();
                allCells.BackgroundColor = Theme.DefaultBackgroundColor;
            }
            ClearShapes();
            ResetColumnWidths();
        }

        public override void ClearData()
        {
            _dataInView.ClearData();
        }

        public override Task SendDataOut()
        {
            return Task.CompletedTask;
        }

        public override void RangeSetup(bool created = false, bool clearData = true)
        {
            // Any exception from the re-render is logged rather than passed to the caller.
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
                    _logger.TrackError(ex, LogCategory.App, "DataInWorksheet", "RangeSetup").FireAndForget();
                }
            });
        }

        public override void OnUpdateChannel(Data.DataSourceManifest.Channel channel, int index, string propName)
        {
            _dataInView.OnUpdateChannel(channel, index, propName);
        }

        public override void OnUpdateManifest(string propName)
        {
            _dataInView.OnUpdateManifest(propName);
        }

        public void UpdateDisplay()
        {
            if (_dataInView != null && _rangeLock.CanEnter)
            {
                try
                {
                    _dataInView.UpdateDisplay();
                }
                catch (Exception ex)
                {
                    // Errors from a sheet in edit mode, a busy application, an unsupported
                    // operation or a missing name are dropped silently; only other errors are
                    // logged, and as warnings.
                    if (!ex.IsInEditMode() && !ex.IsApplicationBusy() &&
                        !ex.OperationNotSupported() && !ex.NameNotFound())
                        _logger.TrackWarning(ex, LogCategory.App, "DataInWorksheet", "UpdateDisplay").FireAndForget();
                }
            }
        }

        public override void SendMessage(string msg)
        {
            // The message text is not used; any message triggers a full re-render.
            ReRender();
        }

        public override async Task ReceiveData(string data)
        {
            await _dataInView.ReceiveData(data);
        }

        public override void Dispose()
        {
            // The view is disposed before the base sheet, and the field takes whatever SafeDispose
            // returns.
            _dataInView = _dataInView.SafeDispose();
            base.Dispose();
        }
    }
}
