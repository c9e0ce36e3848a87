/*
 * Uses one private instance as the date-time, web-client and file-system service, which Initialize
 * registers with the service locator together with a Windows operating-system version service.
 * Each member maps directly onto DateTime, WebClient, File or Directory, so code that asks the
 * locator for these services reaches the real clock, network and disk through this class. The
 * file-system members add only the choice of Directory overload, based on which optional arguments
 * were given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using PostSharp.Platform.NetFramework;

namespace PostSharp.Platform.Neutral
{
    public class CommonDefaultSystemServices : IDateTimeProvider, IWebClientService, IFileSystemService
    {
        /// <summary>
        /// Private, so Initialize is the only way to get an instance.
        /// </summary>
        private CommonDefaultSystemServices()
        {

        }

        public static void Initialize()
        {
            CommonDefaultSystemServices service = new CommonDefaultSystemServices();

            SystemServiceLocator.SetService<IDateTimeProvider>(service);
            SystemServiceLocator.SetService<IWebClientService>(service);
            SystemServiceLocator.SetService<IFileSystemService>(service);
            SystemServiceLocator.SetService<IOperatingSystemVersionService>(new WindowsSystemServices(), true);
        }

        DateTime IDateTimeProvider.GetCurrentDateTime()
        {
            // Local time, not UTC.
            return DateTime.Now;
        }

        public string DownloadString(string address)
        {
            WebClient webClient = new WebClient();
            // Sends the current user's Windows credentials to any server that asks for
            // authentication.
            webClient.Credentials = CredentialCache.DefaultNetworkCredentials;
            return webClient.DownloadString(address);
        }

        #region IFileSystemService

        public DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(path);

        public bool FileExists(string path) => File.Exists(path);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        /// <summary>
        /// ToArray reads the whole listing before returning, unlike EnumerateFiles, which yields
        /// entries lazily.
        /// </summary>
        public string[] GetFiles(string path, string searchPattern = null, SearchOption? searchOption = null) => EnumerateFiles(path, searchPattern, searchOption).ToArray();

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern = null, SearchOption? searchOption = null)
        {
            // A search option requires an explicit pattern, because the only Directory overload
            // that takes an option also takes a pattern; for example, AllDirectories with a null
            // pattern throws ArgumentNullException rather than defaulting to all files.
            if (searchOption.HasValue)
            {
                if (searchPattern == null)
                {
                    throw new ArgumentNullException(nameof(searchPattern));
                }

                return Directory.EnumerateFiles(path, searchPattern, searchOption.Value);
            }
            else
            {
                // With no option, the search covers only the top directory, and a null pattern
                // lists every file.
                if (searchPattern != null)
                {
                    return Directory.EnumerateFiles(path, searchPattern);
                }
                else
                {
                    return Directory.EnumerateFiles(path);
                }
            }
        }

        public string[] GetDirectories(string path, string searchPattern = null, SearchOption? searchOption = null) => EnumerateDirectories(path, searchPattern, searchOption).ToArray();

        /// <summary>
        /// Chooses the Directory overload the same way EnumerateFiles does, but for subdirectories.
        /// </summary>
        public IEnumerable<string> EnumerateDirectories(string path, string searchPattern = null, SearchOption? searchOption = null)
        {
            if (searchOption.HasValue)
            {
                if (searchPattern == null)
                {
                    throw new ArgumentNullException(nameof(searchPattern));
                }

                return Directory.EnumerateDirectories(path, searchPattern, searchOption.Value);
            }
            else
            {
                if (searchPattern != null)
                {
                    return Directory.EnumerateDirectories(path, searchPattern);
                }
                else
                {
                    return Directory.EnumerateDirectories(path);
                }
            }
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose of it.
        /// </summary>
        public Stream OpenRead(string path) => File.OpenRead(path);

        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
        public string ReadAllText(string path) => File.ReadAllText(path);
        #endregion

    }
}
