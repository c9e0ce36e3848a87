using System.Globalization;

namespace PostSharp.HQ
{
    // 105 reads the link table of its program, PostSharp.HQ.Links, which 025 builds (the table's resources are in no
    // part); the 3.x line's table has two links more, which 105's pages call: the tools download page (with the
    // version in it) and the Roslyn licence. The tools download address of 105's own WebBrowser goes with them, as a
    // member of the settings' browser helper (120's, which 105's pages call), which lacks it.
    internal static class LinksExtensions
    {
        extension( Links )
        {
            public static string ToolingDownload => Links.ResourceManager.GetString( "ToolingDownload", Links.Culture );

            public static string RoslynLicense => Links.ResourceManager.GetString( "RoslynLicense", Links.Culture );
        }

        extension( WebBrowser )
        {
            /// <summary>Gets the URL of the download page of the tools of this version.</summary>
            public static string ToolingDownloadUrl => string.Format( CultureInfo.InvariantCulture, Links.ToolingDownload, "4.3.48.0" );
        }
    }
}
