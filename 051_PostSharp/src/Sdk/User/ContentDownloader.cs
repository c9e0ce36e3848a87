/*
 * Gets an XML content document and hands it to a callback. If a cache file written in the last
 * four hours loads, only that cache is delivered. Otherwise an embedded default document, if
 * present, is delivered at once, and then a fresh copy is downloaded in the background, saved as
 * the new cache and delivered again. So the callback may run once or twice, and it gets null
 * whenever loading or downloading fails.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;

namespace PostSharp.Sdk.User
{
    internal static class ContentDownloader
    {
        public static void GetContentAsync(Action<XmlDocument> callback)
        {
            try
            {
                string cacheFileName = GetCacheFileName();
                if (File.Exists(cacheFileName))
                {
                    // We tried last time, let's take the cache.
                    DateTime cacheWriteTime = File.GetLastWriteTime(cacheFileName);
                    // The cache is fresh only if written less than four hours ago: written 3 hours
                    // ago it is used, written 5 hours ago the code falls through to the default
                    // content and the download.
                    if (cacheWriteTime > DateTime.Now.AddHours(-4))
                    {

                        // This is recent enough.
                        XmlDocument doc = new XmlDocument();
                        // With a null resolver, the document does not fetch external DTDs or
                        // entities while loading.
                        doc.XmlResolver = null;

                        try
                        {
                            doc.Load(cacheFileName);
                            callback(doc);
                            return;
                        }
                        catch
                        {
                            // An error occured, let's try to download it again.

                            try
                            {
                                // A cache that cannot be loaded is deleted, so the next call does
                                // not try it again. A failed delete is ignored, and the code goes
                                // on to the default content and the download.
                                File.Delete(cacheFileName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // First try to load default content.
                Stream defaultStream =
                    typeof(ContentDownloader).Assembly.GetManifestResourceStream(
                        "PostSharp.Sdk.User.DefaultContent.xml");
                if (defaultStream != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(defaultStream);
                    // The default document is delivered before the download starts, so the caller
                    // sees content at once and may be called again with the downloaded version.
                    callback(doc);
                }


                // Then download the real one.
                WebClient client = new WebClient();
                client.DownloadDataCompleted += OnDownloadCompleted;
                // The callback is passed as the user token, because the static completion handler
                // can reach it only through UserState.
                client.DownloadDataAsync(
                    new Uri(string.Format(
                        "https://www.contentfeed.example/embedded/content.xml?version={0}&client={1}",
                        ApplicationInfo.Version, UserSettings.ClientId)), callback);
            }
            catch (Exception exception)
            {
                SaveExceptionLog(exception.ToString());
                // The callback may get null here even after it has already received the default
                // document.
                callback(null);
            }
        }

        private static void SaveExceptionLog(string e)
        {
            try
            {
                // WriteAllText overwrites the log, so only the latest error is kept. Logging
                // failures are swallowed so that logging never throws.
                File.WriteAllText(
                    Path.Combine(Path.GetTempPath(), "PostSharp Content Downloader.log"),
                    e);
            }
            catch
            {

            }
        }

        private static string GetCacheFileName()
        {
            return Path.Combine(UserSettings.LocalApplicationDataDirectory,
                                "Content.xml");
        }

        private static void OnDownloadCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            Action<XmlDocument> callback = (Action<XmlDocument>) e.UserState;
            if (e.Error != null)
            {
                SaveExceptionLog(e.Error.ToString());
                callback(null);
                return;
            }

            if (e.Cancelled)
            {
                SaveExceptionLog("Cancelled");
                callback(null);
                return;
            }

            if (e.Result == null)
            {
                SaveExceptionLog("No data");
                callback(null);
                return;

            }

            try
            {
                // Load it into an XmlDocument
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(new MemoryStream(e.Result));

                // Update cache file
                string path = GetCacheFileName();
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // The cache is written only after the download parses, so a malformed response
                // never replaces it. Saving also resets the file's write time, which restarts the
                // four-hour window.
                doc.Save(path);

                // Invoke callback
                callback(doc);
            }
            catch (Exception ex)
            {
                SaveExceptionLog(ex.ToString());
                callback(null);
            }
        }
    }
}
