/*
 * Declares the logging contract and the categories that tag each error or warning with the part of
 * the add-in it came from.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.DataStreamer.Core
{
    public enum LogCategory
    {
        App,
        Data,
        DataSource,
        DataSourceFactory,
        View
    }

    /// <summary>
    /// Receives the add-in's events, errors and warnings.
    /// </summary>
    public interface ILogger
    {
        Task TrackEvent(string eventName, IDictionary<string, string> properties = null);
        /// <summary>
        /// Errors and warnings carry the name of the class and member where they were caught.
        /// </summary>
        Task TrackError(Exception ex, LogCategory category, string className, string memberName);
        Task TrackWarning(Exception ex, LogCategory category, string className, string memberName);
    }
}
