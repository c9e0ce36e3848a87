/*
 * Opens an existing log file for reading and maps it into memory. The file header is read straight
 * from the stream and checked before the file is mapped. The header's page size then sets the size
 * of each mapped section, and its header size and page size configure the new LogFile. If any step
 * fails, whatever was opened is disposed before the exception propagates.
 */
using PostSharp.Frigate.FileFormat.Structure;
using System.IO;
using System.Security;

namespace PostSharp.Frigate.FileFormat.Access
{
    public partial class LogFile
    {
        /// <summary>
        /// Opens an existing log file for reading. The file header is checked before the file is mapped.
        /// </summary>
        /// <exception cref="InvalidLogFileException">The file is not a log file of a supported schema.</exception>
        [SecuritySafeCritical]
        public static unsafe LogFile OpenReadOnly( string path )
        {
            var stream = new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.Read );

            try
            {
                var headerBytes = new byte[sizeof(FileHeader)];

                // A short read is taken as a file too short for the header. A single Read that
                // returns fewer bytes on a longer file would be rejected in the same way.
                if ( stream.Read( headerBytes, 0, headerBytes.Length ) != headerBytes.Length )
                {
                    throw new InvalidLogFileException( "Invalid file: too short to hold a file header." );
                }

                FileHeader header;
                fixed ( byte* bytes = headerBytes )
                {
                    // Copies the header struct out of the buffer while it is pinned. The pointer
                    // is valid only inside the fixed block.
                    header = *(FileHeader*) bytes;
                }

                if ( header.Signature != signature )
                {
                    throw new InvalidLogFileException( "Invalid file: wrong signature." );
                }

                // Only the major version is checked, so any minor version of schema 1 is accepted.
                // For example, 1.3 passes and 2.0 throws.
                if ( header.SchemaMajorVersion != 1 )
                {
                    throw new InvalidLogFileException( $"Unsupported schema version {header.SchemaMajorVersion}.{header.SchemaMinorVersion}." );
                }

                // Each mapped section spans pagesPerSection pages of the page size read from this
                // file's header.
                var log = new LogFile(
                    GrowableMemoryMappedFile.OpenReadOnly( stream, header.PageSize * pagesPerSection ),
                    header.FileHeaderSize,
                    header.PageSize );
                try
                {
                    log.InitializeExistingFile();
                }
                catch
                {
                    // Disposes the partly initialized log before rethrowing, so a failed
                    // initialization does not leave the mapping open.
                    log.Dispose();
                    throw;
                }

                return log;
            }
            catch
            {
                // Closes the file on any failure before rethrowing. On success the stream is not
                // disposed here; it stays open for the returned log.
                stream.Dispose();
                throw;
            }
        }
    }
}
