/*
 * Shows the active data source's manifest on a worksheet. Rendering reads the manifest, pushes its
 * leaf channel count and data interval into the workbook, builds a ManifestView at column 1 and
 * lets the base class draw it. Messages sent to the sheet go on to that view.
 */
using System;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.StreamerUI
{
    public class ManifestWorksheet : EditableWorksheet
    {
        private const int ManifestColumn = 1;
        
        private readonly EnterOnce _enterOnce = new EnterOnce();

        public ManifestWorksheet(IStreamerWorkbook workbook, IWorksheetImpl worksheet, ILocalizedContent localization, ISynchronizationContext syncContext, bool created)
            : base(workbook, worksheet, localization, syncContext)
        {
            Render();
        }

        public override void Render()
        {
            // Errors from reading the manifest or drawing it are logged and swallowed, so the
            // constructor, which renders at once, does not throw on a bad manifest.
            _enterOnce.Enter(() =>
            {
                try
                {
                    var manifest = Workbook.ActiveDataSource.Manifest;
                    // The channel count sent to the workbook is what CountLeaves returns over the
                    // channels with the "SubChannels" key, and it is set before the view is built.
                    Workbook.SetChannelCount(manifest.Channels.CountLeaves("SubChannels"));
                    Workbook.DataDelay.Value = manifest.DataInterval;
                    View = new Views.ManifestView(manifest, this, LocalizedContent, ManifestColumn);
                    base.Render();
                }
                catch(Exception ex)
                {
                    Logger.TrackError(ex, LogCategory.View, nameof(ManifestWorksheet), nameof(Render)).FireAndForget();
                }
            });
        }

        public override void SendMessage(string msg)
        {
            // View stays null until a render gets that far, and until then the message is dropped.
            View?.SendMessage(msg);
        }
    }
}
