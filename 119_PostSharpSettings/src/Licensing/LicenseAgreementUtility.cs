/*
 * Copies the license document stream from the resources object into a file of the given public
 * name in the user's temp folder, then asks the shell to open that file with its associated
 * program. Any failure in reading, writing or launching is shown in an error message box owned by
 * the given window rather than thrown to the caller.
 */
using PostSharp.Settings.Abstractions;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PostSharp.Settings.Licensing
{
    static class LicenseAgreementUtility
    {
        public static void OpenLicenseAgreement( Window parentWindow, ILicenseRegistrationResources resources )
        {
            try
            {
                var fileName = Path.Combine( Path.GetTempPath(), resources.LicenseDocumentPublicFileName );
                var buffer = new byte[8192];

                using ( var source = resources.GetLicenseDocument() )
                {
                    // FileMode.Create overwrites a file of the same name left by an earlier call.
                    using ( var destination = new FileStream( fileName, FileMode.Create ) )
                    {
                        while ( true )
                        {
                            // Read returns 0 at end of stream, so the document is copied in chunks
                            // of at most 8192 bytes.
                            var n = source.Read( buffer, 0, buffer.Length );
                            if ( n <= 0 )
                                break;
                            destination.Write( buffer, 0, n );
                        }

                        Process.Start( new ProcessStartInfo( fileName ) { UseShellExecute = true } );
                    }
                }
            }
            catch ( Exception x )
            {
                MessageBox.Show( parentWindow, "Cannot open the document: " + x.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error );
            }
        }
    }
}
