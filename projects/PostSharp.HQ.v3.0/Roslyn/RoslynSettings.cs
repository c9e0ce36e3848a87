using System;
using PostSharp.Platform;
using PostSharp.Sdk.User;

namespace PostSharp.HQ.Roslyn
{
    // The settings and helpers that 105's Roslyn installer calls and no part has: whether Roslyn is installed and
    // whether to ask to install it (kept in the user's settings key, as the settings share keeps its own), the
    // browser opened on a link of the program, and the report of a failure of a page's handler. Written from their
    // callers (the Roslyn page and tasks).
    internal static class RoslynSettings
    {
        extension( UserSettings )
        {
            public static bool IsRoslynInstalled
            {
                get => GetInt( "IsRoslynInstalled", 0 ) != 0;
                set => SetInt( "IsRoslynInstalled", value ? 1 : 0 );
            }

            public static bool AskInstallRoslyn
            {
                get => GetInt( "AskInstallRoslyn", 1 ) != 0;
                set => SetInt( "AskInstallRoslyn", value ? 1 : 0 );
            }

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

        private static int GetInt( string name, int defaultValue )
        {
            using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, false ) )
            {
                return key?.GetValue( name, null ) is int i ? i : defaultValue;
            }
        }

        private static void SetInt( string name, int value )
        {
            using ( IRegistryKey key = UserSettings.OpenRegistryKey( false, true ) )
            {
                key.SetDWordValue( name, value );
            }
        }
    }
}
