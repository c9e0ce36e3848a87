/*
 * Copies the license document embedded in the assembly to a fixed temp file and asks the shell to
 * open it with its associated program; any exception, such as a missing resource, is shown in an
 * error box owned by parentWindow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PostSharp.HQ.Licensing;

/// <summary>
/// Provides an entry point to display the license agreement page.
/// </summary>
internal static class LicenseAgreementUtility
{
    private const string resourceName = "PostSharp.HQ.Resources.License.docx";

    private static Stream GetLicenseDocument() 
        => typeof(LicenseAgreementUtility).Assembly.GetManifestResourceStream(resourceName);

    public static void OpenLicenseAgreement( Window? parentWindow )
    {
        try
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "License and Support Agreement for PostSharp.docx");
            byte[] buffer = new byte[8192];
            // FileMode.Create overwrites a copy left by an earlier call.
            using ( Stream inputStream = GetLicenseDocument() )
            using ( Stream outputStream = new FileStream(tempPath, FileMode.Create) )
            {
                int n;
                // Only n bytes are written, because the last read may fill just part of the
                // buffer.
                while ( (n = inputStream.Read(buffer, 0, buffer.Length)) > 0 )
                {
                    outputStream.Write(buffer,0,n);
                }

                Process.Start(new ProcessStartInfo(tempPath) {UseShellExecute = true});
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(parentWindow, "Cannot open the document: " + e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
