using System;
using System.Globalization;
using System.Text;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// The log of the binder (what the mapper and the locators tried for the assemblies bound on this thread) and the
    /// reason of the last failure, which an <see cref="AssemblyLoadException"/> reports.
    /// </summary>
    public static class AssemblyLoadHelper
    {
        [ThreadStatic]
        private static StringBuilder log;

        [ThreadStatic]
        private static AssemblyMatchResult lastExceptionReason;

        [ThreadStatic]
        private static int indent;

        /// <summary>
        /// Gets or sets the reason why the last assembly did not match.
        /// </summary>
        public static AssemblyMatchResult LastExceptionReason
        {
            get => lastExceptionReason;
            set => lastExceptionReason = value;
        }

        public static void WriteLine( string format, params object[] args )
        {
            log ??= new StringBuilder();
            log.Append( ' ', 2 * indent );
            log.AppendLine( args == null || args.Length == 0 ? format : string.Format( CultureInfo.InvariantCulture, format, args ) );
        }

        /// <summary>
        /// Writes a line and indents the lines written until the returned object is disposed.
        /// </summary>
        public static IDisposable Activity( string format, params object[] args )
        {
            WriteLine( format, args );
            indent++;
            return new ActivityCookie();
        }

        public static string GetLog() => log?.ToString() ?? "";

        public static void ClearLog()
        {
            log?.Clear();
            lastExceptionReason = default;
        }

        private sealed class ActivityCookie : IDisposable
        {
            private bool disposed;

            public void Dispose()
            {
                if ( !this.disposed && indent > 0 )
                    indent--;

                this.disposed = true;
            }
        }
    }
}
