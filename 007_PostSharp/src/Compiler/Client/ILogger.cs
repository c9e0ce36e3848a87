/*
 * Logging sink for the client: raw text lines, format-string messages at verbose, normal, warning
 * and error levels, exceptions, and structured ClientMessage values.
 */
using System;

namespace PostSharp.Compiler.Client
{
    public interface ILogger
    {
        void LogMessageFromText( string lineOfText );

        void LogVerbose( string format, params object[] args );

        void LogMessage( string format, params object[] args );

        void LogWarning( string format, params object[] args );

        void LogError( string format, params object[] args );

        void LogException( Exception e );

        void LogMessage( ClientMessage message );
    }
}
