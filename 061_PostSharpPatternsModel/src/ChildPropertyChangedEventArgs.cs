/*
 * Keeps one shared event-args object per property path in static state, so notifications for a
 * registered path reuse a single instance. AddEventArgsPool registers paths ahead of time and
 * records each new one both in the dictionary and in the prefix tree. TryGet and Get then return
 * the pooled object, or build a fresh one when the path was never registered or the
 * tail-not-instrumented flag is set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using PostSharp.Constraints;
using PostSharp.Patterns.Threading;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Event argument object used by <see cref="Notification"/>.
    /// </summary>
    [Internal]
    public sealed class ChildPropertyChangedEventArgs : EventArgs
    {
        static Dictionary<PropertyPath, ChildPropertyChangedEventArgs> _eventArgs = new Dictionary<PropertyPath, ChildPropertyChangedEventArgs>();
        static PropertyPathPrefixTree _eventArgsSet = new PropertyPathPrefixTree();
        
        private ChildPropertyChangedEventArgs( PropertyPath propertyPath, bool tailChangedToNotInstrumented = false ) :
            base()
        {
            this.Path = propertyPath;
            this.TailChangedToNotInstrumented = tailChangedToNotInstrumented;
        }

        internal PropertyPath Path { get; private set; }

        
        internal bool TailChangedToNotInstrumented { get; private set; }

        internal static void AddEventArgsPool( List<PropertyPath> paths)
        {
            foreach ( var path in paths )
            {
                // A path that is repeated in the list, or that an earlier call already registered,
                // is skipped. The first instance created for a path therefore stays the pooled
                // one.
                if ( !_eventArgs.ContainsKey( path ) )
                {
                    _eventArgs[path] = new ChildPropertyChangedEventArgs( path );
                    _eventArgsSet.Add( path );
                }
            }
        }

        
        internal static ChildPropertyChangedEventArgs Get( PropertyPath propertyPath, bool tailChangedToNotInstrumented = false )
        {
            ChildPropertyChangedEventArgs eventArgs = TryGet( propertyPath, tailChangedToNotInstrumented );

            if ( eventArgs == null )
                throw new ArgumentException( "ChildPropertyChangedEventArgs are not available for the provided path" );

            return eventArgs;
        }

        /// <summary>
        /// Looks only at the pool and ignores the tail flag that TryGet considers.
        /// </summary>
        internal static bool IsAvailable( PropertyPath propertyPath ) =>
            _eventArgs.ContainsKey( propertyPath );

        internal static ChildPropertyChangedEventArgs TryGet( PropertyPath propertyPath, bool tailChangedToNotInstrumented = false )
        {
            if ( !_eventArgs.TryGetValue( propertyPath, out ChildPropertyChangedEventArgs eventArgs ))
            {
                eventArgs = null;
            }

            // Pooled instances are always built with the flag false, so a request with the flag
            // true cannot share them. For example, a registered path asked for with true gets a
            // new object instead of the cached one.
            if ( eventArgs == null || tailChangedToNotInstrumented)
            {
                return new ChildPropertyChangedEventArgs( propertyPath, tailChangedToNotInstrumented );
            }

            return eventArgs;
        }
    }
}
