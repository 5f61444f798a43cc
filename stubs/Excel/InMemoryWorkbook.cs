// Stand-in for Excel's workbook: sheets in tab order holding cells in memory, with named cells and
// the before-delete, calculate and cell-change events the add-in listens to.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace ExcelStandIn
{
    /// <summary>
    /// An in-memory workbook with its sheets and document properties.
    /// </summary>
    public class InMemoryWorkbook : IWorkbookImpl, IWorkbookProperties
    {
        private readonly List<InMemoryWorksheet> _sheets = new List<InMemoryWorksheet>();
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public Func<string, Task> OnSheetCalculate { get; set; }
        public Func<string, Task> OnSheetBeforeDelete { get; set; }

        public IList<InMemoryWorksheet> Sheets
        {
            get
            {
                lock (_sheets)
                {
                    return _sheets.ToList();
                }
            }
        }

        public string this[string name]
        {
            get
            {
                lock (_properties)
                {
                    return _properties.TryGetValue(name, out var value) ? value : null;
                }
            }
            set
            {
                lock (_properties)
                {
                    _properties[name] = value;
                }
            }
        }

        public InMemoryWorksheet Find(string name)
        {
            return Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The sheet the user names; a name that no sheet has is the user's mistake.
        /// </summary>
        public InMemoryWorksheet Get(string name)
        {
            return Find(name) ?? throw new ArgumentException($"No sheet '{name}'");
        }

        public IWorksheetImpl FindWorksheet(WorksheetInfo info)
        {
            return Find(info.Title) ?? Find(info.AltTitle);
        }

        public IWorksheetImpl CreateWorksheet(string title, string altTitle, IWorksheetImpl before, out bool created)
        {
            lock (_sheets)
            {
                var sheet = Find(title) ?? Find(altTitle);
                created = sheet == null;
                if (created)
                {
                    sheet = new InMemoryWorksheet(title);
                    var index = before == null ? -1 : _sheets.IndexOf(before as InMemoryWorksheet);
                    _sheets.Insert(index < 0 ? _sheets.Count : index, sheet);
                }
                return sheet;
            }
        }

        public void DeleteWorksheet(string title, string altTitle)
        {
            lock (_sheets)
            {
                _sheets.Remove(Find(title) ?? Find(altTitle));
            }
        }

        /// <summary>
        /// The user deletes a sheet: the add-in hears of it first.
        /// </summary>
        public async Task Delete(string name)
        {
            var sheet = Get(name);
            await (OnSheetBeforeDelete?.Invoke(sheet.Name) ?? Task.CompletedTask);
            lock (_sheets)
            {
                _sheets.Remove(sheet);
            }
        }

        public async Task Calculate(string name)
        {
            var sheet = Get(name);
            await (OnSheetCalculate?.Invoke(sheet.Name) ?? Task.CompletedTask);
        }

        /// <summary>
        /// The user types a value into a cell: numbers are stored as numbers, and the sheet's
        /// change handler runs.
        /// </summary>
        public async Task Edit(string name, int row, int column, string text)
        {
            var sheet = Get(name);
            // The Protected flag is not checked here, while Excel rejects a user's edit of a
            // locked cell on a protected sheet.
            sheet.SetCellValue(row, column, double.TryParse(text, out var number) ? number : text);
            await (sheet.OnChange?.Invoke(sheet.GetRange(row, column, 1, 1)) ?? Task.CompletedTask);
        }
    }

    public class InMemoryWorksheet : IWorksheetImpl
    {
        private readonly Dictionary<(int Row, int Column), object> _cells = new Dictionary<(int, int), object>();
        private readonly Dictionary<string, (int Row, int Column)> _names = new Dictionary<string, (int, int)>();

        public InMemoryWorksheet(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public bool Protected { get; set; }
        public bool ScreenUpdating { get; set; } = true;
        public Func<ICellRange, Task> OnChange { get; set; }

        public object GetCellValue(int row, int column)
        {
            lock (_cells)
            {
                return _cells.TryGetValue((row, column), out var value) ? value : null;
            }
        }

        public object GetCellValue(string name)
        {
            lock (_cells)
            {
                return _names.TryGetValue(name, out var cell) ? GetCellValue(cell.Row, cell.Column) : null;
            }
        }

        public string GetRangeValue(string name)
        {
            return GetCellValue(name)?.ToString();
        }

        public void SetCellValue(int row, int column, object value)
        {
            lock (_cells)
            {
                if (value == null || value as string == "")
                {
                    _cells.Remove((row, column));
                }
                else
                {
                    _cells[(row, column)] = value;
                }
            }
        }

        public void SetName(string name, int row, int column)
        {
            lock (_cells)
            {
                // Names match case-sensitively in this stub; Excel treats defined names without
                // regard to case.
                _names[name] = (row, column);
            }
        }

        public ICellRange GetRange(int row, int column, int numRows, int numColumns)
        {
            return new CellRange(this, row, column, numRows, numColumns);
        }

        /// <summary>
        /// Does nothing here, while Excel removes the sheet's shapes.
        /// </summary>
        public void ClearShapes()
        {
        }

        public void ResetColumnWidths()
        {
        }

        /// <summary>
        /// Does nothing here, while Excel makes the sheet the active one.
        /// </summary>
        public void Activate()
        {
        }

        internal void Clear(int row, int column, int numRows, int numColumns)
        {
            lock (_cells)
            {
                foreach (var cell in _cells.Keys.Where(c => c.Row >= row && c.Row < row + numRows &&
                    c.Column >= column && c.Column < column + numColumns).ToList())
                {
                    _cells.Remove(cell);
                }
            }
        }

        /// <summary>
        /// The sheet's filled rows as text, one line a row, cells split by " | ".
        /// </summary>
        public string Show()
        {
            lock (_cells)
            {
                var text = new StringBuilder();
                foreach (var row in _cells.Keys.GroupBy(c => c.Row).OrderBy(g => g.Key))
                {
                    var cells = Enumerable.Range(1, row.Max(c => c.Column)).Select(c => GetCellValue(row.Key, c));
                    text.AppendLine($"{row.Key,4}: {string.Join(" | ", cells)}");
                }
                return text.ToString();
            }
        }

        private class CellRange : ICellRange
        {
            private readonly InMemoryWorksheet _sheet;

            internal CellRange(InMemoryWorksheet sheet, int row, int column, int numRows, int numColumns)
            {
                _sheet = sheet;
                Row = row;
                Column = column;
                NumRows = numRows;
                NumColumns = numColumns;
            }

            public int Row { get; }
            public int Column { get; }
            public int NumRows { get; }
            public int NumColumns { get; }

            // Formats are not kept: the stand-in holds values only.
            public Color BackgroundColor
            {
                set { }
            }

            public void ClearFormats()
            {
            }

            public void ClearContents()
            {
                _sheet.Clear(Row, Column, NumRows, NumColumns);
            }

            public void Dispose()
            {
            }
        }
    }
}
