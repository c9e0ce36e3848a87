using System;
using System.Linq;
using System.Text;
using System.Web;
using PostSharp.Sdk;
using PostSharp.Sdk.User;

namespace PostSharp.HQ
{
    public static class WebBrowser
    {
        /// <summary>
        /// Gets the URL to PostSharp download page in HQ.
        /// </summary>
        public static string ToolingDownloadUrl
        {
            get
            {
                return string.Format(Links.ToolingDownload, "4.3.48.0");
            }
        }

        /// <summary>
        /// Opens an URL in the user's browser.
        /// </summary>
        public static void OpenUrl(string url, string campaign, string queryStringParameters = null)
        {
            try
            {
                System.Diagnostics.Process.Start(GetUrl(url, campaign, queryStringParameters));
            }
            catch
            {
                // Browser cannot be opened by .NET.
            }
        }

        /// <summary>
        /// Gets the formatted URL, in the form https://www.product.example/redirect?url=url
        /// </summary>
        public static string GetUrl(string url, string campaign,  string queryStringParameters = null)
        {
            var b = new StringBuilder();

            // Make an URL of the form https://www.product.example/redirect?url=url
            if ( !url.StartsWith("https://www.product.example/links/") || url.Contains( "#" ) )
            {
                url = string.Format("https://www.product.example/redirect?url={0}", HttpUtility.UrlEncode(url));
            }

            b.Append(url);

            // Add a query string.
            if (url.Contains("?"))
            {
                b.Append("&");
            }
            else
            {
                b.Append("?");
            }

            if (queryStringParameters != null)
            {
                b.Append(queryStringParameters);
                b.Append("&");
            }
            
            // Add some query string parameters.
            b.AppendFormat("utm_source=vsx&utm_medium=app&utm_campaign={0}&version={1}", campaign, ApplicationInfo.Version);
            if (UserSettings.TrackUser)
            {
                b.Append("&clientid=");
                b.Append(UserSettings.ClientId);
            }

            return b.ToString();
        }
    }
}
