/*
 * Reaches child contexts by index, either opening one when needed or returning only an open one.
 */
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer;

interface IMultiplexerLoggingContext
{
    LoggingContext? GetOrOpenChildContext( int index );
    
    LoggingContext? GetOpenChildContextOrNull( int index );
}
