using System;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Data passed to the <see cref="LogSource.CategoryCreated"/> event.
    /// </summary>
    public sealed class LoggingCategoryCreatedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the newly created <see cref="LoggingCategory"/>.
        /// </summary>
        public LoggingCategory Category { get; private set; }

        /// <summary>
        /// Internal so that only this library raises the event; handlers receive the instance and
        /// cannot replace the category afterwards.
        /// </summary>
        internal LoggingCategoryCreatedEventArgs( LoggingCategory category )
        {
            this.Category = category;
        }
    }
}
