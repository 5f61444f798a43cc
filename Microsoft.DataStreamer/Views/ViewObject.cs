using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;

namespace Microsoft.DataStreamer.Views
{
    /// <summary>
    /// A block of cells on a sheet, made of child blocks, that draws itself and may take the
    /// user's edits within it through OnChange (row, column).
    /// </summary>
    public class ViewObject
    {
        public ViewObject(IWorksheet worksheet, int row, int column, int numRows = 1, int numColumns = 1)
        {
            Worksheet = worksheet;
            Row = row;
            Column = column;
            NumRows = numRows;
            NumColumns = numColumns;
        }

        public IWorksheet Worksheet { get; }
        public int Row { get; protected set; }
        public int Column { get; protected set; }
        public int NumRows { get; protected set; }
        public int NumColumns { get; protected set; }
        public IList<ViewObject> Children { get; } = new List<ViewObject>();
        public Func<int, int, Task> OnChange { get; set; }

        protected IWorksheetImpl Cells => Worksheet.Implementation;

        public bool Matches(int row, int column, int numRows, int numColumns)
        {
            return row >= Row && column >= Column &&
                row + numRows <= Row + NumRows && column + numColumns <= Column + NumColumns;
        }

        /// <summary>
        /// Finds the child that covers the range; innermost asks for the deepest such child.
        /// </summary>
        public ViewObject FindChild(int row, int column, int numRows, int numColumns, bool innermost)
        {
            foreach (var child in Children)
            {
                if (child.Matches(row, column, numRows, numColumns))
                {
                    return innermost ? child.FindChild(row, column, numRows, numColumns, true) ?? child : child;
                }
            }
            return null;
        }

        public virtual void Render()
        {
            foreach (var child in Children)
            {
                child.Render();
            }
        }

        public virtual void SendMessage(string msg)
        {
            foreach (var child in Children)
            {
                child.SendMessage(msg);
            }
        }

        /// <summary>
        /// Empties the cells of the given block.
        /// </summary>
        protected void ClearCells(int row, int column, int numRows, int numColumns)
        {
            if (numRows > 0 && numColumns > 0)
            {
                using (var range = Cells.GetRange(row, column, numRows, numColumns))
                {
                    range.ClearContents();
                }
            }
        }
    }
}
