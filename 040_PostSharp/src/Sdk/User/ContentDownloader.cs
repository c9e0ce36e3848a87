/*
 * Delivers an XML content document to a caller-supplied callback. A cache file written within the
 * last four hours is used if present; otherwise an embedded default document is passed at once and
 * a web download is started asynchronously. The download handler parses the received bytes, saves
 * them as the new cache file and passes the parsed document to the same callback, which travels as
 * the request's user state. Any failure is written to a log file in the temp directory and
 * reported as a null document, so one request can invoke the callback twice: once with the
 * default, then with the download or null.
 */
namespace PostSharp.Sdk.User
{
    using System;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Xml;

    internal static class ContentDownloader
    {
        public static void GetContentAsync(Action<XmlDocument> callback)
        {
            try
            {


                string localFileName = GetCacheFileName();

                // Look for a cached version.
                if (File.Exists(localFileName))
                {
                    // An older cache file is ignored but left in place; a successful download
                    // later overwrites it.
                    if ( File.GetLastWriteTime(localFileName) > DateTime.Now.AddHours(-4) )
                    {
                        XmlDocument cachedDocument = new XmlDocument();
                        cachedDocument.XmlResolver = null;
                        try
                        {
                            cachedDocument.Load(localFileName);
                            callback.Invoke(cachedDocument);
                            return;
                        }
                        catch
                        {
                            // Reached if loading the cache fails or the callback throws; the file
                            // is deleted and control falls through to the download path.
                            try
                            {
                                File.Delete(localFileName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // Download content.
                Stream defaultContent =
                    typeof (ContentDownloader).Assembly.GetManifestResourceStream(
                        "PostSharp.Sdk.User.DefaultContent.xml");
                // If the resource is absent, no default is delivered and the caller receives only
                // the download result.
                if (defaultContent != null)
                {
                    XmlDocument defaultDocument = new XmlDocument();
                    defaultDocument.Load(defaultContent);
                    callback.Invoke(defaultDocument);
                }

                WebClient client = new WebClient();
                client.DownloadDataCompleted += OnDownloadCompleted;
                // The callback is passed as user state because the static completion handler has
                // no other way to reach it.
                client.DownloadDataAsync(
                    new Uri( String.Format("https://content.example/embedded/content.xml?version={0}&client={1}", ApplicationInfo.Version.ToString(),
                                 UserSettings.ClientId) ), callback);
            }
            catch (Exception e)
            {
                SaveExceptionLog( e.ToString() );
                callback.Invoke( null );
            }
        }

        private static void SaveExceptionLog( string e )
        {
            try
            {
                // Each write replaces the previous log, so only the latest error is kept.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "PostSharp Content Downloader.log"), e);
            }
            catch
            {
            }
        }

        private static string GetCacheFileName()
        {
            return Path.Combine(UserSettings.LocalApplicationDataDirectory, "Content.xml");
        }

        private static void OnDownloadCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            Action<XmlDocument> callback = (Action<XmlDocument>) e.UserState;
            if (e.Error != null)
            {
                SaveExceptionLog(e.Error.ToString());
                callback.Invoke(null);
                return;
            }
            else if (e.Cancelled)
            {
                SaveExceptionLog("Cancelled");
                callback.Invoke(null);
                return;
            }
            else if (e.Result == null)
            {
                SaveExceptionLog("No data");
                callback.Invoke(null);
                return;
            }

            // The cache is saved only after the bytes parse as XML, so an unparsable response
            // never replaces it.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new MemoryStream(e.Result));
                string fileName = GetCacheFileName();
                string directoryName = Path.GetDirectoryName(fileName);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }
                doc.Save(fileName);
                callback.Invoke(doc);
            }
            catch (Exception exception)
            {
                // Covers parse, directory-creation and save failures, and any exception thrown by
                // the callback itself.
                SaveExceptionLog(exception.ToString());
                callback.Invoke(null);
            }




        }
    }
}
