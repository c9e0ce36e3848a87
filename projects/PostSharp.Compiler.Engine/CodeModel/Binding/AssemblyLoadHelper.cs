using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using PostSharp.Platform;
using PostSharp.Reflection;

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

        /// <summary>
        /// Loads an assembly by name through the registered <see cref="IAssemblyFileLoadingService"/>; with
        /// <see cref="BindingOptions.DontThrowException"/>, an assembly that is not found gives <c>null</c>.
        /// </summary>
        public static Assembly LoadAssemblyFromName( IAssemblyName assemblyName, BindingOptions bindingOptions = BindingOptions.Default )
        {
            try
            {
                return SystemServiceLocator.GetService<IAssemblyFileLoadingService>().LoadAssemblyFromName( assemblyName );
            }
            catch ( AssemblyLoadException ) when ( (bindingOptions & BindingOptions.DontThrowException) != 0 )
            {
                return null;
            }
        }

        /// <summary>
        /// Loads an assembly file through the registered <see cref="IAssemblyFileLoadingService"/>.
        /// </summary>
        public static Assembly LoadAssemblyFromFile( string fileName )
            => SystemServiceLocator.GetService<IAssemblyFileLoadingService>().LoadAssemblyFromFile( fileName );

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
