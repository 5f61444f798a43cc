/*
 * Declares what the streamer workbook needs from a worksheet factory: the Data In, Data Out,
 * settings, manifest and commands sheets, checks for whether the settings and Data Out sheets
 * exist, and calls to create all sheets or dispose one or all of them.
 */
using System.Threading.Tasks;

using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.StreamerUI
{
    public interface IStreamerWorksheetFactory
    {
        IDataWorksheet DataInWorksheet { get; }
        IDataWorksheet DataOutWorksheet { get; }
        ISettingsWorksheet SettingsWorksheet { get; }
        IWorksheet ManifestWorksheet { get; }
        IWorksheet CommandsWorksheet { get; }
        bool HaveSettingsWorksheet { get; }

        bool HaveDataOutWorksheet(out IDataWorksheet dataOut);
        void DisposeWorksheets();
        Task DisposeWorksheet(string name);
        void InitializeWorksheets();
    }
}
