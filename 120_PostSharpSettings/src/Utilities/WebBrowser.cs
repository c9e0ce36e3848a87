/*
 * Builds tracking links and opens them in the default browser. GetUrl either keeps a link that
 * starts with the fixed links prefix or wraps any other link, or one containing '#', in a redirect
 * with the URL encoded. It then appends the optional extra parameters, the campaign tags and the
 * application version and product code. OpenUrl builds the link, traces it and starts it, and
 * ignores any failure.
 */
using System.Diagnostics;
using System.Text;
using System.Web;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.Utilities
{
    public static class WebBrowser
    {
        public static string GetUrl( string url, string? campaign, string? queryStringParameters = null )
        {
            var urlBuilder = new StringBuilder();

            // A link containing '#' goes through the redirect even when it has the links prefix.
            if ( !url.StartsWith( "https://www.vendor.example/links/" ) || url.Contains( "#" ) )
            {
                // We cannot use /links here because it does not work with #.
                urlBuilder = new StringBuilder().AppendFormat( "https://www.vendor.example/redirect?url={0}&",
                                                               HttpUtility.UrlEncode( url.TrimEnd( '?' ) ) );
            }
            else
            {
                urlBuilder.Append( url );

                // Picks '&' when a query already exists, so the added parameters extend it rather
                // than start a second one.
                if ( url.Contains( "?" ) )
                {
                    urlBuilder.Append( "&" );
                }
                else
                {
                    urlBuilder.Append( "?" );
                }
            }
            
            // Each optional part ends with '&' because the version parameter always follows.
            if (  queryStringParameters != null )
            {
                urlBuilder.Append( queryStringParameters );
                urlBuilder.Append( "&" );
            }

            var appInfo = SettingsServices.Instance.ApplicationInfo;

            if ( campaign != null )
            {
                urlBuilder.Append( "utm_source=app&utm_medium=app&utm_campaign=" + campaign + "&" );
            }

            // Comes last, so the result never ends with '&'; with campaign "x" the tail is
            // "utm_source=app&utm_medium=app&utm_campaign=x&version=…&product=…".
            urlBuilder.Append( $"version={appInfo.Version}&product={appInfo.ProductCode}" );

            return urlBuilder.ToString();
        }
        
        /// <summary>
        /// Opens an HTML page into the default browser.
        /// </summary>
        public static void OpenUrl( string url, string? campaign, string? queryStringParameters = null )
        {
            // Any exception from building, tracing or starting is swallowed, so the caller gets no
            // sign of failure.
            try
            {
                var uri = GetUrl( url, campaign, queryStringParameters );
                TraceUtility.TraceInformation( $"Opening '{uri}'." );
                // The URL string is started as a process so that the system opens its default
                // handler.
                Process.Start( uri );
            }
            catch
            {
                // We don't mind any failure.
            }
        }
    }
}
