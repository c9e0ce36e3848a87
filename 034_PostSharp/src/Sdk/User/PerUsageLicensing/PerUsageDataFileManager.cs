/*
 * Saves each PerUsageData as a binary file inside a per-day folder under a versioned audit
 * directory, and finds or deletes those folders by the date parsed from their names. A manager
 * fixes its file path from the data's date and a file name; Write creates that file once under a
 * system lock and leaves an existing file alone. GetDailyPerUsageData walks the day folders, keeps
 * the dates inside the offline window ending at the last reported date, and loads every .psbin
 * file in them, skipping files that fail. DeleteReportedUsageHashes removes every day folder dated
 * up to the last reported date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.User;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>
    /// Class representing per-usage data along with a file manager allowing to save the data on and load it from the disk.
    /// Data is saved to path of form &lt;root data directory&gt;/PerUsageAudit/v&lt;algorithm version&gt;/&lt;date representation&gt;/&lt;anything&gt;.psbin
    /// </summary>
    internal sealed class PerUsageDataFileManager
    {
        public const string DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Folder names carry no time zone, so they are parsed as UTC.
        /// </summary>
        private const DateTimeStyles dateStyles = DateTimeStyles.AssumeUniversal;
        public const string FileExtension = ".psbin";
        public const int AllowedOfflineDays = 7;

        private readonly string dirPath;

        internal string FilePath { get; }

        private bool FileExists => File.Exists( this.FilePath );
        internal PerUsageData PerUsageData { get; }

        public PerUsageDataFileManager(PerUsageData perUsageData, string rootDataDirectory, string fileName)
        {
            this.PerUsageData = perUsageData;
            this.dirPath = GetDayDirectoryPath( rootDataDirectory, this.PerUsageData.Date );
            this.FilePath = Path.Combine( this.dirPath, fileName );
        }

        public static string GetAlgorithmDirectoryPath( string rootDataDirectory)
        {
            return Path.GetFullPath( Path.Combine( rootDataDirectory, "PerUsageAudit", "v" + PerUsageData.AlgorithmVersion ) );
        }

        private static string GetDayDirectoryPath( string rootDataDirectory, DateTime dateTime)
        {
            // With AlgorithmVersion 1, day folders sit under root/PerUsageAudit/v1, each named
            // from its date in DateFormat with the invariant culture.
            return Path.Combine( GetAlgorithmDirectoryPath( rootDataDirectory ), dateTime.ToString( DateFormat, CultureInfo.InvariantCulture ) );
        }

        public static bool ShouldReportDate( DateTime date, DateTime lastReportedDateTime )
        {
            // Lower bound strict, upper inclusive: if lastReportedDateTime is midnight of day 10,
            // days 4 through 10 qualify, day 3 (exactly 7 days back) and day 11 do not.
            return date > lastReportedDateTime.AddDays(-AllowedOfflineDays) && date <= lastReportedDateTime ;
        }

        private static IEnumerable<(string directory, DateTime date)> GetPerUsageDataDirectories( string dataDirectory )
        {
            foreach ( string directory in Directory.EnumerateDirectories( dataDirectory ) )
            {
                // Subfolders whose names don't parse as a date are ignored.
                if ( DateTime.TryParseExact( Path.GetFileName( directory ), DateFormat, CultureInfo.InvariantCulture, dateStyles, out var date ) )
                {
                    // AssumeUniversal alone returns local time, so ToUniversalTime brings the
                    // value back to UTC midnight of the named day.
                    yield return ( directory, date.ToUniversalTime() );
                }
            }
        }

        /// <summary>
        /// Gets the list of all per-day license usage data from all supported values.
        /// </summary>
        public static IList<PerUsageData> GetDailyPerUsageData( string dataDirectoryRoot, DateTime lastReportedDate )
        {
            var result = new List<PerUsageData>();
            string dataDirectory = GetAlgorithmDirectoryPath( dataDirectoryRoot );
            if ( !Directory.Exists( dataDirectory ) )
            {
                // A missing audit directory gives an empty list instead of an exception.
                return result;
            }

            foreach ( var (directory, date) in GetPerUsageDataDirectories(dataDirectory ) )
            {
                if ( ShouldReportDate(date, lastReportedDate))
                {
                    // The root is passed rather than the day folder, because GetPerUsageDataForDay
                    // rebuilds the day path from the date.
                    result.AddRange( GetPerUsageDataForDay( dataDirectoryRoot, date ) );
                }
            }

            return result;
        }

        /// <summary>
        /// Reads all files at the given date.
        /// </summary>
        private static IList<PerUsageData> GetPerUsageDataForDay( string directory, DateTime date )
        {
            var result = new List<PerUsageData>();
            // Entries are full paths; Path.Combine in Read returns them unchanged because a rooted
            // second argument wins.
            foreach ( string usageDataFile in Directory.EnumerateFiles( GetDayDirectoryPath( directory, date ), $"*{FileExtension}" ) )
            {
                try
                {
                    var dayUsageHash = Read( directory, usageDataFile, date );
                    if ( dayUsageHash != null )
                    {
                        result.Add( dayUsageHash.PerUsageData );
                    }
                }
                catch (Exception e)
                {
                    // A file that fails to load is traced and skipped, so the day's other files
                    // are still returned.
                    LicensingTrace.Licensing?.WriteLine( "File {0} could not be loaded for per-usage processing: {1}", usageDataFile, e );
                }
            }

            return result;
        }

        public static PerUsageDataFileManager? Read( string directory, string fileName, DateTime dateTime )
        {
            using ( SettingsSystemLock.Acquire( directory, TimeSpan.MaxValue, CancellationToken.None, fileName ) )
            {
                return new PerUsageDataFileManager( PerUsageData.Load( Path.Combine( GetDayDirectoryPath( directory, dateTime ), fileName ) ), directory, fileName);
            }
        }

        /// <summary>
        /// Deletes all usage hashes whose date is not later than the given date.
        /// </summary>
        public static void DeleteReportedUsageHashes( string rootDataDirectory, DateTime lastReportedDateTime )
        {
            foreach ( var (directory, date) in GetPerUsageDataDirectories(GetAlgorithmDirectoryPath(rootDataDirectory)) )
            {
                // The last reported date itself is deleted too, like the inclusive upper bound of
                // ShouldReportDate, and so are folders older than the window.
                if ( date <= lastReportedDateTime )
                {
                    Directory.Delete( directory, true );
                }
            }
        }

        /// <summary>
        /// Writes the existing per usage data to its assigned place if it hasn't been saved yet.
        /// </summary>
        public void Write()
        {
            using ( SettingsSystemLock.Acquire( this.dirPath, TimeSpan.MaxValue, CancellationToken.None, this.FilePath ) )
            {
                // An existing file is kept as is, so the first data written under a name wins.
                if ( this.FileExists )
                {
                    return;
                }

                Directory.CreateDirectory( this.dirPath );
                // CreateNew throws if the file exists instead of overwriting it.
                using ( var writer = new BinaryWriter( File.Open( this.FilePath, FileMode.CreateNew ) ) )
                {
                    this.PerUsageData.Write( writer );
                }
            }
        }
    }
}
