/*
 * Appends diagnostic text for the pipe server to a log file in the temp directory, and never lets
 * an exception reach the caller.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using PostSharp.Platform;

namespace PostSharp.Compiler.Hosting.NetFramework
{
    internal static class PipeServerErrorReporting
    {
        public static void Log( string format, params object[] args )
        {
            try
            {
                // The text goes through string.Format only when arguments are given, so a message
                // with braces but no arguments is written as it is.
                var debugText = args == null || args.Length == 0
                    ? format
                    : string.Format( CultureInfo.InvariantCulture, format, args );

                debugText = DateTime.Now.ToLongTimeString() + " " + debugText;

                // With no directory provider, the message is dropped. Otherwise a main module
                // named "app.exe" appends to "app.log", and no newline is added.
                var directoryProvider = SystemServiceLocator.GetService<ICommonDirectoryProvider>( false );
                if ( directoryProvider != null )
                {
                    File.AppendAllText(
                        Path.Combine(
                            directoryProvider.TempDirectory,
                            Path.ChangeExtension( Process.GetCurrentProcess().MainModule.ModuleName, "log" ) ),
                        debugText );
                }
            }
            catch
            {
            }
        }
    }
}
