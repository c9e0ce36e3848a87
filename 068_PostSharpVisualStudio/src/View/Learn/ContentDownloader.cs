/*
 * Hands an XML content document to a callback, using a local cache file if it is under four hours
 * old. Otherwise the callback first gets an embedded default, and then an asynchronous download
 * starts. A successful download is written to the cache and passed to the callback. Any failure
 * writes a log to the temp folder and passes null, so the callback can run twice, first with the
 * default and later with the download or null.
 */
using System;
using System.Xml;
using System.Net;
using System.IO;
using PostSharp.Sdk.User;
using PostSharp.Sdk;

namespace PostSharp.VisualStudio.View.Learn
{
	internal static class ContentDownloader
	{
		public static void GetContentAsync( Action<XmlDocument> callback )
		{
			try
			{
				string cacheFileName = GetCacheFileName();
				
				if ( File.Exists( cacheFileName ) )
				{
					if ( File.GetLastWriteTime( cacheFileName ) > DateTime.Now.AddHours( -4 ) )
					{
						var cacheXmlDoc = new XmlDocument();
						// With no resolver, the loader does not fetch external entities or DTDs
						// the file refers to.
						cacheXmlDoc.XmlResolver = null;
						try
						{
							cacheXmlDoc.Load( cacheFileName );
							callback( cacheXmlDoc );
							return;
						}
						catch
						{
							// A cache file that fails to parse is deleted, so this call and later
							// ones fall through to the default content and the download.
							try
							{
								File.Delete( cacheFileName );
							}
							catch
							{
							}
						}
					}
				}

				var resourceStream =
					typeof ( ContentDownloader ).Assembly.GetManifestResourceStream(
						"PostSharp.Sdk.User.DefaultContent.xml" );

				if ( resourceStream != null )
				{
					var defaultXmlDoc = new XmlDocument();
					defaultXmlDoc.Load( resourceStream );
					callback( defaultXmlDoc );

				}

				var dataWebClient = new WebClient();
				dataWebClient.DownloadDataCompleted += OnDownloadCompleted;
				// The callback travels as the user state and is recovered from it in
				// OnDownloadCompleted.
				dataWebClient.DownloadDataAsync(
					new Uri( string.Format(
						"https://www.content-host.example/embedded/content.xml?version={0}&client={1}",
						ApplicationInfo.Version, UserSettings.ClientId ) ), callback );
			}
			catch ( Exception ex )
			{
				SaveExceptionLog( ex.ToString() );

				callback( null );
			}
		}

		private static void SaveExceptionLog( string e )
		{
			try
			{
				// Each call overwrites the same log file, so only the latest error is kept.
				File.WriteAllText( Path.Combine( Path.GetTempPath(), "PostSharp Content Downloader.log" ), e );
			}
			catch
			{ }
		}

		private static string GetCacheFileName()
		{
			return Path.Combine( UserSettings.LocalApplicationDataDirectory, "Content.xml" );
		}

		private static void OnDownloadCompleted( object sender, DownloadDataCompletedEventArgs e )
		{
			var callback = (Action<XmlDocument>)e.UserState;

			if ( e.Error != null )
			{
				SaveExceptionLog( e.Error.ToString() );

				callback( null );
				return;
			}

			if ( e.Cancelled )
			{
				SaveExceptionLog( "Cancelled" );
				callback( null );
				return;
			}

			if ( e.Result == null )
			{
				SaveExceptionLog( "No data" );
				callback( null );
				return;
			}

			try
			{
				var result = new XmlDocument();
				result.XmlResolver = null;
				result.Load( new MemoryStream( e.Result ) );

				string cacheFileName = GetCacheFileName();

				var directory = Path.GetDirectoryName( cacheFileName );
				if ( !Directory.Exists( directory ) )
				{
					Directory.CreateDirectory( directory );
				}

				result.Save( cacheFileName );

				callback( result );
			}
			catch ( Exception ex )
			{
				SaveExceptionLog( ex.ToString() );

				callback( null );
			}
		}
	}
}
