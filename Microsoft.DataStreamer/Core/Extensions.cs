using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.Core
{
    public static class Extensions
    {
        /// <summary>
        /// Stops the activity, logging any failure, and returns null for the caller's field.
        /// </summary>
        public static async Task<T> SafeStop<T>(this T activity, ILogger logger = null) where T : class, IActivity
        {
            if (activity != null)
            {
                await Safely(activity.Stop, logger, LogCategory.App, nameof(SafeStop));
            }
            return null;
        }

        /// <summary>
        /// Pauses the activity, logging any failure, and returns the activity so it can resume.
        /// </summary>
        public static async Task<T> SafePause<T>(this T activity, ILogger logger = null) where T : class, IActivity
        {
            if (activity != null)
            {
                await Safely(activity.Pause, logger, LogCategory.App, nameof(SafePause));
            }
            return activity;
        }

        /// <summary>
        /// Disposes the object when it is disposable, logging any failure, and returns null.
        /// </summary>
        public static T SafeDispose<T>(this T obj, ILogger logger = null) where T : class
        {
            try
            {
                (obj as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                logger?.TrackWarning(ex, LogCategory.App, nameof(Extensions), nameof(SafeDispose)).FireAndForget();
            }
            return null;
        }

        public static async Task<IDataSourceService> SafeDisposeAsync(this IDataSourceService dataSource, ILogger logger = null)
        {
            if (dataSource != null)
            {
                await Safely(dataSource.DisposeAsync, logger, LogCategory.DataSource, nameof(SafeDisposeAsync));
            }
            return null;
        }

        private static async Task Safely(Func<Task> action, ILogger logger, LogCategory category, string memberName)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                await (logger?.TrackWarning(ex, category, nameof(Extensions), memberName) ?? Task.CompletedTask);
            }
        }

        /// <summary>
        /// Lets a task run on without waiting; its exception is observed and dropped.
        /// </summary>
        public static void FireAndForget(this Task task)
        {
            task?.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static async Task WithTimeout(this Task task, int milliseconds)
        {
            if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task)
            {
                throw new TimeoutException();
            }
            await task;
        }

        public static string ExtractCOMPort(this string name)
        {
            return Regex.Match(name ?? "", @"COM\d+", RegexOptions.IgnoreCase).Value;
        }

        /// <summary>
        /// A dictionary is taken as it is; any other object gives its public properties by name.
        /// </summary>
        public static IDictionary<string, object> ToDictionary(this object obj)
        {
            if (obj is IDictionary dictionary)
            {
                return dictionary.Keys.Cast<object>().ToDictionary(k => k.ToString(), k => dictionary[k]);
            }
            return obj.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(obj));
        }

        public static string ToCommaDelimited(this IDictionary<string, object> values)
        {
            return string.Join(",", values.Select(v => $"{v.Key}={v.Value}"));
        }

        public static bool Contains(this IList<string> list, string value, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return list.Any(item => string.Equals(item, value, comparison));
        }

        /// <summary>
        /// Counts the items that have no children under the named list property, at any depth.
        /// </summary>
        public static int CountLeaves<T>(this IEnumerable<T> items, string childrenProperty)
        {
            var count = 0;
            foreach (var item in items ?? Enumerable.Empty<T>())
            {
                var children = item?.GetType().GetProperty(childrenProperty)?.GetValue(item) as IEnumerable;
                var childCount = children?.Cast<object>().CountLeaves(childrenProperty) ?? 0;
                count += childCount > 0 ? childCount : 1;
            }
            return count;
        }

        public static void SendMessage(this IEnumerable<IWorksheet> worksheets, string msg)
        {
            foreach (var worksheet in worksheets.Where(w => w != null))
            {
                worksheet.SendMessage(msg);
            }
        }

        // Excel's answers while a cell is being edited, while it is busy, for an operation it does
        // not support here, and for a name it cannot find.
        public static bool IsInEditMode(this Exception ex) => ex.HResult == unchecked((int)0x800AC472);

        public static bool IsApplicationBusy(this Exception ex) => ex.HResult == unchecked((int)0x8001010A);

        public static bool OperationNotSupported(this Exception ex) => ex.HResult == unchecked((int)0x80004001);

        public static bool NameNotFound(this Exception ex) => ex.HResult == unchecked((int)0x800A03EC);
    }

    /// <summary>
    /// Runs an action unless a call to Enter is already running it.
    /// </summary>
    public class EnterOnce
    {
        private int _entered;

        public bool CanEnter => _entered == 0;

        public bool Enter(Action action)
        {
            if (System.Threading.Interlocked.CompareExchange(ref _entered, 1, 0) != 0)
            {
                return false;
            }

            try
            {
                action();
                return true;
            }
            finally
            {
                _entered = 0;
            }
        }
    }
}
