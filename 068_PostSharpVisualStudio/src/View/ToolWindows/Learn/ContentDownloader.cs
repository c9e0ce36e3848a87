/*
 * Supplies XML content to a callback, trying three sources in turn. A cache file under four hours
 * old is used alone. Otherwise a document embedded in the assembly is delivered at once and a
 * network download is started; its completion handler parses the data, rewrites the cache and
 * calls the same callback again. Failures go to a log file in the temp folder and are reported as
 * a null document, so the callback can run more than once and must accept null.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Xml;

namespace PostSharp.VisualStudio.View.ToolWindows.Learn
{
    internal static class ContentDownloader
    {

        public static void GetContentAsync(Action<XmlDocument> callback)
        {
            try
            {
                string fileName = GetCacheFileName();

                // Freshness is judged by the last write time: a file written at 10:00 still counts
                // at 13:30, because the cutoff is then 09:30, but not at 14:30.
                if (File.Exists(fileName) && File.GetLastWriteTime(fileName) > DateTime.Now.AddHours(-4))
                {
                    // load from the cache

                    var xmlDocument = new XmlDocument();
                    // With no resolver, loading does not fetch external DTDs or entities.
                    xmlDocument.XmlResolver = null;

                    try
                    {

                        xmlDocument.Load(fileName);
                        callback(xmlDocument);
                        return;
                    }
                    catch
                    {
                        // Delete the cache file if it fails, we may have a corrupted file.
                        try
                        {
                            // A cache file that fails to parse is removed so later calls do not
                            // hit it again; a failed delete is ignored and loading falls through
                            // to the other sources.
                            File.Delete(fileName);
                        }
                        catch
                        {
                        }
                    }
                }

                // load from the local, offline file
                var stream = typeof(ContentDownloader).Assembly.GetManifestResourceStream("PostSharp.Sdk.User.DefaultContent.xml");
                if (stream != null)
                {
                    var xmlDocument = new XmlDocument();
                    xmlDocument.Load(stream);
                    callback(xmlDocument);
                }

                // load asynchronously from the network
                WebClient client = new WebClient();
                client.DownloadDataCompleted += OnDownloadCompleted;
                string address = string.Format("https://www.content-feed.example/embedded/content.xml?version={0}&client={1}",
                    PostSharp.Sdk.ApplicationInfo.Version.ToString(),
                    PostSharp.Sdk.User.UserSettings.ClientId);
                // The callback travels as the user token and is read back from UserState in
                // OnDownloadCompleted.
                client.DownloadDataAsync(new Uri(address), callback);

            }
            catch (Exception ex)
            {
                SaveExceptionLog(ex.ToString());
                callback(null);
            }

        }

        private static void SaveExceptionLog(string e)
        {
                try
                {

                    // Each call overwrites the file, so it holds only the latest error, and a
                    // failure to write is swallowed.
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "PostSharp Content Downloader.log"), e);
                }
                catch
                {
                }

         }


        private static string GetCacheFileName()
        {
             return Path.Combine(PostSharp.Sdk.User.UserSettings.LocalApplicationDataDirectory, "Content.xml");
        }


        private static void OnDownloadCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            var callback = (Action<XmlDocument>)e.UserState;

            // Error and cancellation are checked before Result, because reading Result after a
            // failed or cancelled download throws.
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
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                // The data is parsed before being saved, so only well-formed XML replaces the
                // cache file.
                xmlDocument.Load(new MemoryStream(e.Result));

                string fileName = GetCacheFileName();

                string directory = Path.GetDirectoryName(fileName);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                xmlDocument.Save(fileName);
                callback(xmlDocument);
            }
            catch (Exception c)
            {
                SaveExceptionLog(c.ToString());
                callback(null);
            }
        }


    }
}
