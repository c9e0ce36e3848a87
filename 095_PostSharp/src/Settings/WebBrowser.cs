/*
 * Builds web addresses with tracking parameters and opens them with Process.Start. GetUrl appends
 * to an address already under the fixed links prefix and wraps any other address in a redirect,
 * then adds the campaign and version parameters. OpenUrl starts a process on the result.
 */
using
    System;
using System.Diagnostics;
using System.Text;
using System.Web;
using PostSharp.Sdk;

namespace PostSharp.Settings
{
    public static class WebBrowser
    {
        private const string VsixVersion = "6.1.12.0";

        private const string Prerelease = "preview";

        public static string ToolingDownloadUrl
        {
            get { return string.Format(Links.ToolingDownload, VsixVersion); }
        }

        public static string FullInstallerDownloadUrl
        {
            get
            {
                Version version = ApplicationInfo.Version;
                // ToString(3) keeps major, minor and build, and the prerelease tag follows a dash,
                // so 1.2.3 becomes 1.2.3-preview.
                return string.Format(Links.FullInstallerDownload,
                                     version.ToString(3) + (!string.IsNullOrEmpty(Prerelease)
                                                                ? "-" + Prerelease
                                                                : string.Empty));
            }
        }

        public static string GetUrl(string url, string campaign, string queryStringParameters = null)
        {
            StringBuilder query;

            // An address with a fragment is redirected as well, because query text appended after
            // a '#' would become part of the fragment.
            if (!url.StartsWith("https://www.vendor.example/links/") || url.Contains("#"))
            {
                // A trailing '?' is trimmed before encoding, and the redirect ends with '&' so the
                // tracking parameters below attach to it directly.
                query = new StringBuilder().AppendFormat("https://www.vendor.example/redirect?url={0}&",
                                                         HttpUtility.UrlEncode(url.TrimEnd(new[] {'?'})));
            }
            else
            {
                query = new StringBuilder(url);

                if (url.Contains("?"))
                {
                    query.Append("&");
                }
                else
                {
                    query.Append("?");
                }
            }

            if (queryStringParameters != null)
            {
                // Appended without encoding, then followed by a separator for the tracking
                // parameters.
                query.Append(queryStringParameters);
                query.Append("&");
            }

            query.AppendFormat("utm_source=vsx&utm_medium=app&utm_campaign={0}&version={1}", campaign,
                               ApplicationInfo.Version);

            return query.ToString();
        }

        public static void OpenUrl(string url, string campaign, string queryStringParameters = null)
        {
            try
            {
                // Any exception is swallowed, not only a missing browser, so callers never see a
                // failure here.
                Process.Start(GetUrl(url, campaign, queryStringParameters));
            }
            catch
            {
                // do not fail if there is no browser
            }
        }
    }
}
