/*
 * Supplies clock, web download and file system access by forwarding each call straight to the
 * framework's DateTime, WebClient, File and Directory APIs. Initialize builds one instance and
 * registers it under three service interfaces, plus a separate operating-system version service.
 * All four are persistent entries of the service locator, so they survive a locator reset but do
 * not replace a service already active for the same interface.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace PostSharp.Platform.Neutral
{
    /// <summary>
    /// Default implementation of the date-time, web client and file system services.
    /// </summary>
    public class CommonDefaultSystemServices : IDateTimeProvider, ISystemService, IWebClientService, IFileSystemService
    {
        /// <summary>
        /// Private, so an instance can only be obtained through Initialize, which registers it.
        /// </summary>
        private CommonDefaultSystemServices()
        {
        }

        public static void Initialize()
        {
            var instance = new CommonDefaultSystemServices();
            // The same object backs all three interfaces, so these registrations share one
            // instance.
            SystemServiceLocator.SetService<IDateTimeProvider>( instance, true );
            SystemServiceLocator.SetService<IWebClientService>( instance, true );
            SystemServiceLocator.SetService<IFileSystemService>( instance, true );
            SystemServiceLocator.SetService<IOperatingSystemVersionService>( new WindowsSystemServices(), true );
        }

        /// <summary>
        /// Explicit implementation, so the time is reachable only through an IDateTimeProvider
        /// reference; it returns local time, not UTC.
        /// </summary>
        DateTime IDateTimeProvider.GetCurrentDateTime()
        {
            return DateTime.Now;
        }
        
        public string DownloadString( string address )
        {
            var client = new WebClient();
            // Sends the current user's default network credentials, so addresses behind integrated
            // authentication can be read.
            client.Credentials = CredentialCache.DefaultNetworkCredentials;
            return client.DownloadString( address );
        }

        public DateTime GetLastWriteTime( string path )
        {
            return File.GetLastWriteTime( path );
        }

        public bool FileExists( string path )
        {
            return File.Exists( path );
        }

        public bool DirectoryExists( string path )
        {
            return Directory.Exists( path );
        }

        public string[] GetFiles(string path, string searchPattern = null, SearchOption? searchOption = null)
        {
            // The Directory overload that takes a search option also needs a pattern, so passing
            // an option with a null pattern throws ArgumentNullException rather than picking a
            // pattern.
            if ( searchOption != null )
            {
                if ( searchPattern == null ) throw new ArgumentNullException( "searchPattern" );
                return Directory.GetFiles( path, searchPattern, searchOption.Value );
            }

            // With only a pattern the top directory alone is searched; with neither argument every
            // file in the top directory is returned.
            if ( searchPattern != null )
            {
                return Directory.GetFiles( path, searchPattern );
            }

            return Directory.GetFiles( path );
        }

        public string[] GetDirectories(string path, string searchPattern = null, SearchOption? searchOption = null)
        {
            // Same argument rules as GetFiles: an option without a pattern throws.
            if (searchOption != null)
            {
                if (searchPattern == null) throw new ArgumentNullException("searchPattern");
                return Directory.GetDirectories(path, searchPattern, searchOption.Value);
            }

            if (searchPattern != null)
            {
                return Directory.GetDirectories(path, searchPattern);
            }

            return Directory.GetDirectories(path);
        }

        

        public Stream OpenRead( string path )
        {
            return File.OpenRead( path );
        }

        public byte[] ReadAllBytes( string path )
        {
            return File.ReadAllBytes( path );
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText( path );
        }
    }
}
