using System;
using PostSharp.Sdk.User;

namespace PostSharp.HQ
{
    // The handler the progress page ends the program with when a page fails; in no part (the page imports it from
    // PostSharp.HQ.Wizard.Exception, a namespace that would hide System.Exception in the wizard's files): written
    // from its caller. It traces and reports the exception, then ends the program with an error code.
    public static class HQExceptionHandler
    {
        public static void ExitWithException( Exception exception )
        {
            TraceUtility.TraceError( "{0}", exception );

            if ( ExceptionPackager.ShouldReportException( exception ) )
            {
                ExceptionPackager.ReportException( exception );
            }

            Environment.Exit( 1 );
        }
    }
}
