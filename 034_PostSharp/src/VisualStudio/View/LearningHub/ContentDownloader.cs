/*
 * Fetches learning hub XML content and passes it to a callback, reusing a per-version cache file
 * if it was written less than four hours ago. If the cache is missing, stale or fails to load, it
 * downloads the content from the fixed URL tagged with the product version, saves the parsed
 * document to the cache and then invokes the callback. Failures are written to a temp log file
 * rather than thrown, so the callback may never run.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using PostSharp.CodeWeaver;
using PostSharp.Sdk;

// ReSharper disable EmptyGeneralCatchClause

namespace PostSharp.VisualStudio.View.LearningHub
{
    internal static class ContentDownloader
    {
        private const string url = "https://content.example/embedded/content.xml";

        /// <summary>
        /// Downloads learning hub content.
        /// </summary>
        /// <param name="callback">The callback to invoke with the download learing hub content.</param>
        public static async Task GetContentAsync(Action<XmlDocument> callback, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            try
            {
                var fileName = GetCacheFileName();
                if (File.Exists(fileName))
                {
                    var fileTime = File.GetLastWriteTime(fileName);
                    // A cache written within the last four hours of local time counts as fresh.
                    // For example, a file written at 09:00 is reused until 13:00.
                    if (fileTime > DateTime.Now.AddHours(-4))
                    {
                        var doc = new XmlDocument();
                        doc.XmlResolver = null;
                        try
                        {
                            doc.Load(fileName);
                            callback(doc);
                            return;
                        }
                        catch
                        {
                            // A cache that fails to load is deleted so the download below replaces
                            // it, and a failed delete is ignored. This also happens when the
                            // callback itself throws, in which case the callback runs again with
                            // the downloaded document.
                            try
                            {
                                File.Delete(fileName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                byte[] data;
                try
                {
                    // The cancellation registration is disposed along with the client, so the
                    // token stops pointing at this client once the download ends.
                    using (var client = new WebClient())
                    using (cancellationToken.Register(client.CancelAsync))
                    {
                        data = await client.DownloadDataTaskAsync(new Uri($"{url}?version={ApplicationInfo.Version}"));
                    }
                }
                catch (WebException ex)
                {
                    SaveExceptionLog(ex.ToString());
                    return;
                }

                if (data == null)
                {
                    SaveExceptionLog("no data");
                    return;
                }

                try
                {
                    var doc = new XmlDocument();
                    doc.XmlResolver = null;
                    // Parsing happens before saving, so only data that loads as XML is written to
                    // the cache.
                    doc.Load(new MemoryStream(data));

                    var path = GetCacheFileName();
                    var directory = Path.GetDirectoryName(path);
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    doc.Save(path);
                    callback(doc);
                }
                catch (Exception ex)
                {
                    SaveExceptionLog(ex.ToString());
                }
            }
            catch (Exception ex)
            {
                SaveExceptionLog(ex.ToString());
            }
        }

        /// <summary>
        /// Each call overwrites the log file, so only the most recent failure is kept.
        /// </summary>
        private static void SaveExceptionLog(string e)
        {
            try
            {
                File.WriteAllText(
                    Path.Combine(
                        Path.GetTempPath(),
                        "PostSharp Content Downloader.log"),
                    e );
            }
            catch
            {
                // Whatever.
            }
        }

        private static string GetCacheFileName()
        {
            // The version in the file name means a different product version never reads another
            // version's cache.
            return Path.Combine(Sdk.User.UserSettings.LocalApplicationDataDirectory, string.Format("Content-{0}.xml", ApplicationInfo.Version));
        }
    }
}
