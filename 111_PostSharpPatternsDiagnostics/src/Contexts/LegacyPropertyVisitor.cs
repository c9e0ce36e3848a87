/*
 * Adapts a LoggingPropertyVisitor<T> delegate to the ILoggingPropertyVisitor interface: State
 * carries the delegate plus its own state, and each Visit call forwards the property to that
 * delegate.
 */
using System.Diagnostics.CodeAnalysis;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    internal class LegacyPropertyVisitor<T>
        : ILoggingPropertyVisitor<LegacyPropertyVisitor<T>.State>
    {
        public static readonly LegacyPropertyVisitor<T> Instance = new LegacyPropertyVisitor<T>();

        public void Visit<TValue>( string name, TValue value, in LoggingPropertyOptions options, ref State state )
        {
            // ChildState is passed by reference through the by-ref State, so changes the delegate
            // makes persist between visits; options are not forwarded.
            state.Visitor( new LoggingProperty( name, value ), value, ref state.ChildState );
        }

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
    }
}
