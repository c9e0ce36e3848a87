using System;
using System.Globalization;
using System.IO;
using System.Text;
using PostSharp.Sdk;
using PostSharp.Sdk.User;

namespace PostSharp
{
    /// <summary>
    /// Reports an exception that ended a build: when the user chose to send error reports
    /// (<see cref="UserSettings.ErrorReportingAction"/>), a report is queued in the upload directory, where the
    /// settings program sends it from. Gives whether the exception was reported (the callers rethrow it otherwise).
    /// </summary>
    internal static class ExceptionPackagerHelper
    {
        public static bool ReportException( Exception exception )
        {
            if ( exception == null || UserSettings.ErrorReportingAction != ReportingAction.On )
                return false;

            string text = string.Format( CultureInfo.InvariantCulture, "Date={0:o}\nVersion={1}\nHost={2}\n\n{3}\n", DateTime.UtcNow,
                                         ApplicationInfo.Version, ApplicationInfo.HostVersion, exception );

            Directory.CreateDirectory( UserSettings.UploadQueueDirectory );
            File.WriteAllText( Path.Combine( UserSettings.UploadQueueDirectory, "Exception-" + Guid.NewGuid().ToString( "N" ) + ".log" ), text,
                               Encoding.UTF8 );
            return true;
        }
    }
}
