/*
 * Opens a URL in the default handler after appending campaign query parameters, and swallows any
 * exception from building or launching it.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace PostSharp.VisualStudio
{
    static class WebBrowser
    {
        public static void OpenUrl( string url, string source, string queryStringParameters = null )
        {
            StringBuilder urlBuilder = new StringBuilder( url );

            try
            {
                // Picks the separator so that new parameters extend an existing query: "page?a=1"
                // with parameters "b=2" and source "menu" becomes
                // "page?a=1&b=2&utm_source=vsx&utm_medium=app&utm_campaign=menu".
                if ( url.Contains( "?" ) )
                {
                    urlBuilder.Append( "&" );
                }
                else
                {
                    urlBuilder.Append( "?" );
                }

                // Parameters and source are appended exactly as given, without escaping.
                if ( queryStringParameters != null )
                {
                    urlBuilder.Append( queryStringParameters );
                    urlBuilder.Append( "&" );
                }


                urlBuilder.Append( "utm_source=vsx&utm_medium=app&utm_campaign=" );
                urlBuilder.Append( source );

                Process.Start( urlBuilder.ToString() );
            }
            catch
            {
            }
        }
    }
}
