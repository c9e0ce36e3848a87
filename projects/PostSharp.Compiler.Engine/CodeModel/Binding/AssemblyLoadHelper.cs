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
            log.AppendLine( args == null || args.Length == 0 ? format : string.Format( CultureInfo.InvariantCulture, format, args ) );
        }

        public static string GetLog() => log?.ToString() ?? "";

        public static void ClearLog()
        {
            log?.Clear();
            lastExceptionReason = default;
        }
    }
}
