/*
 * Appends timestamped diagnostic lines to a log file in the common temp directory. The file is
 * named after the process's main module with a .log extension.
 */
namespace PostSharp.Hosting.NetFramework
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using PostSharp.Platform;

    internal static class PipeServerErrorReporting
    {
        public static void Log(string format, params object[] args)
        {
            try
            {
                // The format is applied only when arguments are given, so a message with literal
                // braces and no arguments is written as is instead of failing in string.Format.
                var text = args == null || args.Length == 0 ? format : string.Format( CultureInfo.InvariantCulture, format, args );
                text = DateTime.Now.ToLongTimeString() + " " + text;

                var commonDirectoryProvider = SystemServiceLocator.GetService<ICommonDirectoryProvider>( false );
                // Nothing is written without a registered directory provider, and every failure in
                // this method is swallowed.
                if (commonDirectoryProvider != null)
                {
                    File.AppendAllText(
                        Path.Combine(
                            commonDirectoryProvider.TempDirectory,
                            Path.ChangeExtension( Process.GetCurrentProcess().MainModule.ModuleName, "log" ) ),
                        text );
                }
            }
            catch
            {
                // Don't let file problems cause a server crash.
            }
        }
    }
}
