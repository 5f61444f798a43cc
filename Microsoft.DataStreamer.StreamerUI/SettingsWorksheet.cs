/*
 * Wraps a settings worksheet around a SettingsView. The constructor builds the view, preloads its
 * settings and renders once, and DataChannels reads and writes straight through that view. Each
 * render runs inside SuspendUpdates.
 */
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Views;

namespace Microsoft.DataStreamer.StreamerUI
{
    public class SettingsWorksheet : EditableWorksheet, ISettingsWorksheet
    {
        private readonly SettingsView _view;

        public SettingsWorksheet(IStreamerWorkbook workbook, IWorksheetImpl worksheet, ILocalizedContent localization, ISynchronizationContext syncContext, bool created)
            : base(workbook, worksheet, localization, syncContext)
        {
            View = _view = new SettingsView(Workbook, this, localization, workbook);

            // Preloading comes before Render, so the first draw happens after the settings are
            // loaded.
            _view.PreloadSettings();

            Render();
        }

        public override void Render()
        {
            using (SuspendUpdates)
                base.Render();
        }

        public int DataChannels
        {
            get => _view.DataChannels;
            set => _view.DataChannels = value;
        }
    }
}
