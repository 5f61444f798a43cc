/*
 * Shows three whole-number settings of the workbook, each as a child view on its own row with its
 * label in column 1 and its value in column 2, and gives each value cell a sheet name. Editing a
 * value cell parses it: a whole number above 0 is stored in the setting and that row's callback
 * tells the display, and anything else makes the row redraw its stored value. PreloadSettings
 * reads existing values by cell name into the settings without calling any callback.
 */
using System;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.Views
{
    /// <summary>
    /// The channel count, row count and data interval, one per row with its value in column 2
    /// under a cell name. Editing a value stores it and tells the display.
    /// </summary>
    public class SettingsView : ViewObject
    {
        private readonly IStreamerWorkbook _workbook;

        public SettingsView(IStreamerWorkbook workbook, IWorksheet worksheet, ILocalizedContent localization,
            IStreamerWorkbook display)
            : base(worksheet, 1, 1, 4, 2)
        {
            _workbook = workbook;
            // Channel and row count changes make the display change size; a data interval change
            // only goes to OnSettingsChange.
            Children.Add(new SettingView(worksheet, 2, localization["Settings_ChannelCount"], "DataChannelCountSetting",
                workbook.ChannelCount, () =>
                {
                    // A generated manifest is made anew for the new count.
                    workbook.ActiveDataSource?.ManifestService.GenerateNew();
                    display.OnDimensionsChange(workbook);
                }));
            Children.Add(new SettingView(worksheet, 3, localization["Settings_RowCount"], "DataRowCountSetting",
                workbook.RowCount, () => display.OnDimensionsChange(workbook)));
            Children.Add(new SettingView(worksheet, 4, localization["Settings_DataInterval"], "DataIntervalSetting",
                workbook.DataDelay, () => display.OnSettingsChange(workbook)));
        }

        /// <summary>
        /// Takes the values a settings sheet already holds into the workbook's settings.
        /// </summary>
        public void PreloadSettings()
        {
            // Every child added in the constructor is a SettingView, so the cast in this loop
            // holds.
            foreach (SettingView setting in Children)
            {
                setting.Preload();
            }
        }

        public int DataChannels
        {
            get => _workbook.ChannelCount.Value;
            set => Render();
        }

        private class SettingView : ViewObject
        {
            private readonly string _label;
            private readonly string _name;
            private readonly IntSetting _setting;

            internal SettingView(IWorksheet worksheet, int row, string label, string name, IntSetting setting, Action changed)
                : base(worksheet, row, 2)
            {
                _label = label;
                _name = name;
                _setting = setting;
                // The edited cell's address is ignored; the value is read back from this row's
                // value cell.
                OnChange = (r, c) =>
                {
                    if (TryRead(Cells.GetCellValue(Row, Column), out var value))
                    {
                        _setting.Value = value;
                        changed();
                    }
                    else
                    {
                        // An entry that is not valid, such as 0, -3 or text, is replaced by the
                        // current value, and the callback is not called.
                        Render();
                    }
                    return Task.CompletedTask;
                };
            }

            internal void Preload()
            {
                // Finds the cell by its sheet name; a missing or invalid value leaves the setting
                // as it is.
                if (TryRead(Cells.GetCellValue(_name), out var value))
                {
                    _setting.Value = value;
                }
            }

            public override void Render()
            {
                Cells.SetCellValue(Row, 1, _label);
                Cells.SetCellValue(Row, Column, _setting.Value);
                // Naming the cell here is what lets Preload find it by name later.
                Cells.SetName(_name, Row, Column);
            }

            private static bool TryRead(object cell, out int value)
            {
                // Only whole numbers above 0 pass: "5" gives 5, while "0", "2.5", empty text or a
                // null cell give false.
                return int.TryParse(cell?.ToString(), out value) && value > 0;
            }
        }
    }
}
