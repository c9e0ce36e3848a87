using System;
using PostSharp.Settings;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.VisualStudio.Diagnostics
{
    /// <summary>
    /// Traces a failure of the package's start with the message that tells what it stops (034's package calls it;
    /// no part holds it).
    /// </summary>
    internal static class ErrorHandler
    {
        public static void TraceHandleException( Exception exception, string message, bool showMessage, bool report )
        {
            TraceUtility.TraceError( "{0} {1}", message, exception );

            if ( showMessage || report )
            {
                ExceptionHandler.OnException( new ApplicationException( message, exception ) );
            }
        }
    }
}
