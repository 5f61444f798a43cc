/*
 * Wraps a host worksheet implementation and gives the add-in's sheets shared drawing and editing
 * helpers. Render and SendMessage go on to the View, and the user's edits go to whatever handler
 * is set in OnChangeHandler. AllowEditing and SuspendUpdates each return a disposable that turns
 * protection or screen updating off for a using block and puts the earlier value back when
 * disposed.
 */
using System;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Views;

namespace Microsoft.DataStreamer.Workbook
{
    /// <summary>
    /// Base of the add-in's sheets: a host worksheet drawn through its View.
    /// </summary>
    public abstract class Worksheet : IWorksheet
    {
        /// <summary>
        /// AllCells spans rows 1 to MaxRows and columns 1 to MaxColumns.
        /// </summary>
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;
        private readonly IWorksheetImpl _impl;

        protected Worksheet(IStreamerWorkbook workbook, IWorksheetImpl worksheet, ILocalizedContent localization,
            ISynchronizationContext syncContext)
        {
            Workbook = workbook;
            _impl = worksheet;
            LocalizedContent = localization;
        }

        public IStreamerWorkbook Workbook { get; }

        public ILocalizedContent LocalizedContent { get; }

        public ILogger Logger => Workbook.Logger;

        public ViewObject View { get; set; }

        public IWorksheetImpl Implementation => _impl;

        public string Name => _impl.Name;

        /// <summary>
        /// The handler for the user's edits of the sheet's cells; null takes no edits.
        /// </summary>
        public Func<ICellRange, Task> OnChangeHandler
        {
            // Read and written straight through to the implementation.
            get => _impl.OnChange;
            set => _impl.OnChange = value;
        }

        /// <summary>
        /// Each read of this property makes a new Restore that turns protection off at once, so it
        /// belongs in a using block that puts it back.
        /// </summary>
        protected IDisposable AllowEditing => new Restore<bool>(_impl.Protected, false, v => _impl.Protected = v);

        protected IDisposable SuspendUpdates => new Restore<bool>(_impl.ScreenUpdating, false, v => _impl.ScreenUpdating = v);

        public virtual void Render()
        {
            View?.Render();
        }

        public virtual void ReRender()
        {
            // Clearing first means cells the new render does not write are left empty.
            Clear();
            Render();
        }

        public virtual void Clear()
        {
            using (var allCells = AllCells())
            {
                // Only cell contents are cleared; shapes and column widths have their own methods.
                allCells.ClearContents();
            }
        }

        public ICellRange AllCells()
        {
            return _impl.GetRange(1, 1, MaxRows, MaxColumns);
        }

        public void ClearShapes()
        {
            _impl.ClearShapes();
        }

        public void ResetColumnWidths()
        {
            _impl.ResetColumnWidths();
        }

        public virtual void SendMessage(string msg)
        {
            View?.SendMessage(msg);
        }

        public void Activate()
        {
            _impl.Activate();
        }

        public virtual void Dispose()
        {
            View = View.SafeDispose();
        }

        /// <summary>
        /// Sets a value for the life of a using block and puts the old one back at its end.
        /// </summary>
        private class Restore<T> : IDisposable
        {
            private readonly T _old;
            private readonly Action<T> _set;

            /// <summary>
            /// The old value is taken before the new one is applied here in the constructor;
            /// Dispose puts the old value back even if the setting was changed again in between.
            /// </summary>
            internal Restore(T old, T value, Action<T> set)
            {
                _old = old;
                _set = set;
                set(value);
            }

            public void Dispose()
            {
                _set(_old);
            }
        }
    }
}
