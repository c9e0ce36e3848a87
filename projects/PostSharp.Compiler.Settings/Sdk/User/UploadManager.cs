using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using PostSharp.Sdk.User.PerUsageLicensing;
using System.Linq;
using System.Net;
using System.Text;

namespace PostSharp.Sdk.User
{
    /// <summary>
    /// The queue of reports (error reports, usage and licence-audit logs, registrations) waiting to be sent to the
    /// vendor. Programs put files into <see cref="UserSettings.UploadQueueDirectory"/>; <see cref="PerformMaintenance"/>
    /// packs them into packages (<c>*.psf</c>, zip archives) and sends the packages to
    /// <see cref="UserSettings.UploadUrl"/>.
    /// </summary>
    public sealed class UploadManager
    {
        private const string packageExtension = ".psf";

        // Layout of the per-usage data: <root>/PerUsageAudit/v<algorithm version>/<yyyy-MM-dd>/*.psbin (034).
        private const string perUsageDateFormat = "yyyy-MM-dd";
        private const string perUsageFileExtension = ".psbin";

        /// <summary>
        /// Packs the files waiting in <paramref name="queueDirectory"/> (by default the user's upload queue) into a
        /// package, then sends every package of the queue; a package that was sent is deleted, one that could not
        /// be sent waits for the next maintenance.
        /// </summary>
        /// <summary>
        /// Puts a file into the queue (moved when <paramref name="move"/>, else copied); <see cref="PerformMaintenance"/>
        /// packs and sends it.
        /// </summary>
        public void EnqueueFile( string path, bool move )
        {
            Directory.CreateDirectory( UserSettings.UploadQueueDirectory );
            string target = Path.Combine( UserSettings.UploadQueueDirectory, Path.GetFileName( path ) );

            if ( move )
            {
                File.Delete( target );
                File.Move( path, target );
            }
            else
            {
                File.Copy( path, target, true );
            }
        }

        public void PerformMaintenance( string queueDirectory = null )
        {
            queueDirectory = queueDirectory ?? UserSettings.UploadQueueDirectory;
            if ( !Directory.Exists( queueDirectory ) )
            {
                Trace.TraceInformation( "Upload queue {0} does not exist: nothing to send.", queueDirectory );
                return;
            }

            string[] waitingFiles = Directory.GetFiles( queueDirectory )
                                             .Where( f => !f.EndsWith( packageExtension, StringComparison.OrdinalIgnoreCase ) )
                                             .ToArray();
            if ( waitingFiles.Length > 0 )
            {
                string packagePath = Path.Combine( queueDirectory,
                                                   DateTime.UtcNow.ToString( "yyyyMMddHHmmss", CultureInfo.InvariantCulture ) + "-" +
                                                   Guid.NewGuid().ToString( "N" ) + packageExtension );
                StringBuilder log = new StringBuilder();
                if ( CreatePackage( waitingFiles, packagePath, out string[] packedFiles, log ) )
                {
                    foreach ( string file in packedFiles )
                    {
                        File.Delete( file );
                    }
                }

                if ( log.Length > 0 )
                {
                    Trace.TraceWarning( log.ToString() );
                }
            }

            string uploadUrl = UserSettings.UploadUrl;
            foreach ( string package in Directory.GetFiles( queueDirectory, "*" + packageExtension ) )
            {
                if ( uploadUrl == null )
                {
                    Trace.TraceInformation( "No upload address is set: {0} waits in the queue.", package );
                    continue;
                }

                if ( Upload( uploadUrl, package ) )
                {
                    File.Delete( package );
                }
            }
        }

        private static bool Upload( string uploadUrl, string package )
        {
            try
            {
                using ( WebClient client = new WebClient() )
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
                    client.UploadData( uploadUrl.TrimEnd( '/' ) + "/" + Path.GetFileName( package ), "PUT", File.ReadAllBytes( package ) );
                }

                Trace.TraceInformation( "Sent {0} to {1}.", package, uploadUrl );
                return true;
            }
            catch ( WebException e )
            {
                Trace.TraceWarning( "Cannot send {0} to {1}: {2}", package, uploadUrl, e.Message );
                return false;
            }
        }

        /// <summary>
        /// Writes the zip package <paramref name="packagePath"/> holding <paramref name="files"/> (by file name).
        /// <paramref name="packedFiles"/> gets the files that went into it; a file that can't be read stays out and is
        /// named in <paramref name="log"/>. Returns whether the package was written.
        /// </summary>
        public static bool CreatePackage( string[] files, string packagePath, out string[] packedFiles, StringBuilder log )
        {
            List<string> packed = new List<string>();
            string temporaryPath = packagePath + ".tmp";

            try
            {
                using ( ZipArchive archive = ZipFile.Open( temporaryPath, ZipArchiveMode.Create ) )
                {
                    foreach ( string file in files )
                    {
                        if ( string.Equals( Path.GetFullPath( file ), Path.GetFullPath( packagePath ), StringComparison.OrdinalIgnoreCase ) )
                        {
                            continue;
                        }

                        try
                        {
                            byte[] content = File.ReadAllBytes( file );
                            using ( Stream entry = archive.CreateEntry( Path.GetFileName( file ) ).Open() )
                            {
                                entry.Write( content, 0, content.Length );
                            }

                            packed.Add( file );
                        }
                        catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
                        {
                            log.AppendLine( string.Format( CultureInfo.InvariantCulture, "Cannot read {0}: {1}", file, e.Message ) );
                        }
                    }
                }

                if ( File.Exists( packagePath ) )
                {
                    File.Delete( packagePath );
                }

                File.Move( temporaryPath, packagePath );
            }
            catch ( Exception e ) when ( e is IOException || e is UnauthorizedAccessException )
            {
                log.AppendLine( string.Format( CultureInfo.InvariantCulture, "Cannot write {0}: {1}", packagePath, e.Message ) );
                File.Delete( temporaryPath );
                packedFiles = new string[0];
                return false;
            }

            packedFiles = packed.ToArray();
            return true;
        }

        /// <summary>
        /// Reads the per-usage data of the days to report (the week up to <paramref name="currentDate"/>) from the data
        /// directory <paramref name="sourceDirectory"/> (its <c>PerUsageAudit/v1/yyyy-MM-dd/*.psbin</c>, as the compiler's
        /// audit writes them) and writes them, as one collection, into <paramref name="workingDirectory"/>
        /// (<c>type-hashes-yyyy-MM-dd.psbin</c>), ready to be packed. Nothing is written when there is no data.
        /// </summary>
        public void PrepareTypeHashesForUpload( DateTime currentDate, string sourceDirectory, string workingDirectory )
        {
            Directory.CreateDirectory( workingDirectory );

            IList<PerUsageData> dailyData = PerUsageDataFileManager.GetDailyPerUsageData( sourceDirectory, currentDate );
            if ( dailyData.Count == 0 )
            {
                return;
            }

            string path = Path.Combine( workingDirectory, "type-hashes-" + currentDate.ToString( perUsageDateFormat, CultureInfo.InvariantCulture ) + perUsageFileExtension );
            using ( var writer = new BinaryWriter( File.Create( path ) ) )
            {
                new PerUsageDataCollection( dailyData ).Write( writer );
            }
        }

        /// <summary>Puts a text file of the given name into the queue (the e-mail address given with a report).</summary>
        public void EnqueueContent( string fileName, string content )
        {
            Directory.CreateDirectory( UserSettings.UploadQueueDirectory );
            File.WriteAllText( Path.Combine( UserSettings.UploadQueueDirectory, Path.GetFileName( fileName ) ), content );
        }
    }
}
