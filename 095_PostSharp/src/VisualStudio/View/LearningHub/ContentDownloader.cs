/*
 * Gets the XML content document for the learning hub and passes it to a callback. It uses a local
 * cache file for the current version if that file was written in the last four hours. Otherwise it
 * downloads the document, checks that it parses, saves it as the new cache and then delivers it.
 * Errors are never rethrown, since the method is async void. Each error is logged instead, and the
 * callback is not invoked.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using System.Threading;
using PostSharp.Sdk.User;
using PostSharp.Sdk;

namespace PostSharp.VisualStudio.View.LearningHub
{
    static class ContentDownloader
    {
        public async static void GetContentAsync( Action<XmlDocument> callback, CancellationToken cancellationToken = default(CancellationToken) )
        {
            try
            {
                // Determine if the cache file exists and is young enough.
                string cacheFile = GetCacheFileName();
                // A file whose last write is four hours old or more counts as stale and is
                // ignored. The code below then downloads a replacement.
                if (File.Exists( cacheFile ) && File.GetLastWriteTime( cacheFile ) > DateTime.Now.AddHours( -4 ))
                {
                    XmlDocument document = new XmlDocument();
                    // The callback runs inside this try. If either loading or the callback throws,
                    // the cache file is deleted and the code goes on to download.
                    try
                    {
                        document.Load( cacheFile );
                        callback.Invoke( document );
                        return;
                    }
                    catch
                    {
                        try
                        {
                            // If the delete fails, the error is ignored and the code still goes on
                            // to the download.
                            File.Delete( cacheFile );
                        }
                        catch
                        {
                        }
                    }
                }

                byte[] data;
                try
                {
                    var client = new WebClient();
                    // Cancelling the token aborts the request. The abort surfaces as a
                    // WebException, which is logged below. Disposing the registration unhooks the
                    // token once the download has finished.
                    using (cancellationToken.Register( client.CancelAsync ))
                    {
                        // The version query matches the version in the cache file name. A new
                        // version therefore fetches and stores its own copy.
                        data = await client.DownloadDataTaskAsync( new Uri( string.Format("{0}?version={1}", "https://content.example/embedded/content.xml", ApplicationInfo.Version.ToString() ) ) );
                    }
                }
                catch (WebException ex)
                {
                    SaveExceptionLog( ex.ToString() );
                    return;
                }

                if (data == null)
                {
                    SaveExceptionLog( "no data" );
                    return;
                }
               
                try
                {
                    XmlDocument document = new XmlDocument();
                    // The data is parsed before anything is written, so only well-formed XML ever
                    // replaces the cache.
                    document.Load( new MemoryStream( data ) );

                    string file = GetCacheFileName();
                    string directory = Path.GetDirectoryName(file);
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory( directory );
                    document.Save( file );
                    callback.Invoke( document );
                    return;
                }
                catch (Exception ex)
                {
                    SaveExceptionLog( ex.ToString() );
                    return;
                }
            }
            catch (Exception ex)
            {
                SaveExceptionLog( ex.ToString() );
            }
        }

        /// <summary>
        /// WriteAllText replaces the file each time, so the log keeps only the most recent error.
        /// Errors from writing the log are ignored.
        /// </summary>
        private static void SaveExceptionLog( string e )
        {
            try
            {
                File.WriteAllText( Path.Combine( Path.GetTempPath(), "PostSharp Content Downloader.log" ), e );
            }
            catch
            {
            }
        }

        /// <summary>
        /// The version is part of the name, so a cache written by one version is never read by
        /// another.
        /// </summary>
        private static string GetCacheFileName()
        {
            // Local machine settings used because they are not transported during installation or through Live Share.
            return Path.Combine( UserSettings.LocalApplicationDataDirectory, string.Format( "Content-{0}.xml", ApplicationInfo.Version.ToString() ) );
        }
    }
}
