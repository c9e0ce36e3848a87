using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PostSharp.Collections;
using PostSharp.Constraints;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Logging context, i.e. an object responsible for storing logging properties.
    /// </summary>
    [InternalImplement]
    public interface ILoggingContext : IDisposable
    {

        /// <summary>
        /// Determines whether the current logging context has been disposed.
        /// </summary>
        bool IsDisposed { get; }

        int RecycleId { get; }

        /// <summary>
        /// Determines whether the current context represents asynchronous execution.
        ///  In this case, the life time of the context is determined by the number of references to the
        ///  context object.
        /// </summary>
        bool IsAsync { get; }

        string SyntheticId { get; }

        /// <summary>
        /// Iterates over logging properties accessible from this context.
        /// </summary>
        /// <param name="visitor">Method called for each property name and value.</param>
        /// <param name="includeAncestors">Determines whether properties set on ancestor contexts
        /// should be also included or not.
        /// </param>
        [Obsolete("Use LoggingContext.VisitProperties.")]
        void ForEachProperty(LoggingPropertyVisitor<object> visitor, bool includeAncestors = true);

        /// <summary>
        /// Iterates over logging properties accessible from this context.
        /// </summary>
        /// <param name="state">An arbitrary object being passed to the visitor method.</param>
        /// <param name="visitor">Method called for each property name and value.</param>
        /// <param name="includeAncestors">Determines whether properties set on ancestor contexts
        /// should be also included or not.
        /// </param>
        [Obsolete("Use LoggingContext.VisitProperties.")]
        void
            ForEachProperty<T>(LoggingPropertyVisitor<T> visitor, ref T state, bool includeAncestors = true);

    }

    /// <summary>
    /// Delegate of a method called for each logging property in the <see cref="ILoggingContext.ForEachProperty{T}(LoggingPropertyVisitor{T},ref T,bool)"/> method.
    /// </summary>
    /// <typeparam name="T">Type of the argument <paramref name="state"/>.</typeparam>
    /// <param name="property">Property.</param>
    /// <param name="value">Value.</param>
    /// <param name="state">An arbitrary state.</param>
    public delegate void LoggingPropertyVisitor<T>( LoggingProperty property, object value, ref T state );


    public enum LoggingContextKind
    {
        Thread,
        // Async
        AsyncMethod,
        // Sync
        SyncMethod,
        SyncCustomActivity,
        AsyncCustomActivity,
        Ephemeral,
        Iterator
    }
}
