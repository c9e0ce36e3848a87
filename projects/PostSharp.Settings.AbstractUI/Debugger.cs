using System;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.Settings
{
    /// <summary>
    /// Handles an exception caught by a command of the settings views: it goes to the program's error handler, which
    /// shows or reports it. Declared in no part; written from its caller (119's licence view), which throws the
    /// exception again when it is not handled.
    /// </summary>
    internal static class Debugger
    {
        public static bool HandleException( Exception exception )
        {
            ExceptionHandler.OnException( exception );
            return true;
        }
    }
}
