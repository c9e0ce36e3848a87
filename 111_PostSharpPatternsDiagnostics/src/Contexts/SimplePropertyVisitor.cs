/*
 * Forwards each visited property's name and value to the Action supplied as visitor state and
 * ignores the options; Instance is a shared, field-less instance.
 */
using PostSharp.Collections;
using PostSharp.Patterns.Diagnostics.Custom;
using System;

#pragma warning disable SA1600 // Elements should be documented

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    internal class SimplePropertyVisitor : ILoggingPropertyVisitor<Action<string, object>>
    {
        public static readonly SimplePropertyVisitor Instance = new SimplePropertyVisitor();

        public void Visit<T>( string name, T value, in LoggingPropertyOptions options, ref Action<string, object> action )
        {
            action( name, value );
        }
    }
}
