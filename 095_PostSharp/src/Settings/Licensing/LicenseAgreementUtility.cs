/*
 * Shows the license agreement embedded in the assembly by copying it to a fixed-name file in the
 * temp folder and opening that file with the shell's default handler; any exception along the way
 * is shown in an error box owned by the given window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace PostSharp.Settings.Licensing
{
    internal static class LicenseAgreementUtility
    {
        private const string resourceName = "PostSharp.Settings.Resources.License.docx";

        private static Stream GetLicenseDocument()
        {
            return typeof(LicenseAgreementUtility).Assembly.GetManifestResourceStream( resourceName );
        }
        
        public static void OpenLicenseAgreement( Window parentWindow )
        {
            try
            {
                string tempFileName = Path.Combine( Path.GetTempPath(), "License and Support Agreement for PostSharp.docx" );
                byte[] buffer = new byte[8192];
                // If the resource is missing, the stream is null and the first Read throws, which
                // is handled by the catch below.
                using ( Stream resourceStream = GetLicenseDocument() )
                using ( Stream tempStream = new FileStream( tempFileName, FileMode.Create ) )
                {
                    int read;
                    // Copies in 8 KB chunks until Read returns 0, writing only the bytes actually
                    // read on each pass.
                    while ( ( read = resourceStream.Read( buffer, 0, buffer.Length ) ) > 0 )
                    {
                        tempStream.Write( buffer, 0, read );
                    }

                    Process.Start( new ProcessStartInfo( tempFileName ) {UseShellExecute = true} );
                }
            }
            catch ( Exception e )
            {
                MessageBox.Show(
                    parentWindow,
                    "Cannot open the document: " + e.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error );
            }
        }
    }
}
