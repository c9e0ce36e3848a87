using System;
using System.Runtime.InteropServices;

namespace PostSharp.Extensibility.BuildTimeLogging
{
    /// <summary>
    /// Turns failed HRESULTs of the platform's COM services into exceptions.
    /// </summary>
    public static class HResultHelper
    {
        public static void ThrowExceptionForHResult( int hresult )
        {
            if ( hresult < 0 )
                Marshal.ThrowExceptionForHR( hresult );
        }
    }

    /// <summary>
    /// Marks exceptions caused by a passing condition of the machine (a locked file, a busy service), after which
    /// the host may run the build again.
    /// </summary>
    public static class IntermittentFailureHelper
    {
        private const string Key = "PostSharp.IntermittentFailure";

        /// <summary>
        /// Marks an exception as an intermittent failure and returns it (to be thrown).
        /// </summary>
        public static Exception MarkAsIntermittentFailure( Exception exception )
        {
            exception.Data[Key] = true;
            return exception;
        }

        /// <summary>
        /// Gets whether an exception, or one of the exceptions it wraps, was marked as an intermittent failure.
        /// </summary>
        public static bool IsIntermittentFailure( Exception exception )
        {
            for ( Exception e = exception; e != null; e = e.InnerException )
            {
                if ( e.Data.Contains( Key ) )
                    return true;

                if ( e is AggregateException aggregate )
                {
                    foreach ( Exception inner in aggregate.InnerExceptions )
                    {
                        if ( IsIntermittentFailure( inner ) )
                            return true;
                    }
                }
            }

            return false;
        }
    }
}
