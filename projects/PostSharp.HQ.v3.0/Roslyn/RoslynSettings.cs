using System;
using PostSharp.Sdk.User;

namespace PostSharp.HQ.Roslyn
{
    // The helpers that 105's Roslyn installer calls and no part has: the browser opened on a link of the program, and
    // the report of a failure of a page's handler (its settings, whether Roslyn is installed and whether to ask to
    // install it, are members of the settings share). Written from their callers (the Roslyn page and tasks).
    internal static class RoslynSettings
    {
        extension( UserSettings )
        {
            /// <summary>Opens <paramref name="url"/> in the browser, with the program (<paramref name="source"/>) and campaign it comes from.</summary>
            public static void OpenWebBrowser( string url, string source, string campaign )
                => WebBrowser.OpenUrl( url, campaign, "utm_content=" + source );
        }

        /// <summary>Traces <paramref name="exception"/> with what failed, then hands it to the program's exception handler.</summary>
        public static void Report( this Exception exception, string message )
        {
            TraceUtility.TraceError( "{0}: {1}", message, exception );
            ExceptionHandler.OnException( exception );
        }
    }
}
