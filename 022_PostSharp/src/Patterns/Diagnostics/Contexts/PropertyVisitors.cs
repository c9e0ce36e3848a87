/*
 * Adapters that implement ILoggingPropertyVisitor by forwarding each visited property to a
 * callback carried in the visitor state, so the visitors themselves hold no state and are shared
 * singletons. The legacy adapter calls a LoggingPropertyVisitor<T> delegate with its own child
 * state. The simple adapter calls an Action with the name and value. Both ignore the options.
 */
using System;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    internal class LegacyPropertyVisitor<T> : ILoggingPropertyVisitor<LegacyPropertyVisitor<T>.State>
    {
        public struct State
        {
            public readonly LoggingPropertyVisitor<T> Visitor;

            public T ChildState;

            public State( LoggingPropertyVisitor<T> visitor, T childState )
            {
                this.Visitor = visitor;
                this.ChildState = childState;
            }
        }
        
        public static readonly LegacyPropertyVisitor<T> Instance = new LegacyPropertyVisitor<T>();

        public void Visit<TValue>( string name, TValue value, in LoggingPropertyOptions options, ref State state )
        {
            // The child state is passed by reference, so whatever the delegate writes to it stays
            // in State for the next property.
            ref readonly var visitor = ref state.Visitor;
            ref var childState = ref state.ChildState;
            
            visitor( new LoggingProperty( name, value ), value, ref childState );
        }
    }

    internal class SimplePropertyVisitor : ILoggingPropertyVisitor<Action<string, object>>
    {
        public static readonly SimplePropertyVisitor Instance = new SimplePropertyVisitor();

        public void Visit<T>( string name, T value, in LoggingPropertyOptions options, ref Action<string, object> action )
        {
            action( name, value );
        }
    }
}
