/*
 * Command-line tool that extracts a 7z archive into a directory using SharpCompress. Run checks
 * the arguments, turns both paths into absolute ones, then for the "x" command streams out each
 * file entry in order. It returns 0 after extraction and 1 for any argument error.
 */
using System;
using System.IO;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace PostSharp.Build.Zipper
{
    public class Unzipper
    {
        public int Run( string[] args )
        {
            // With no arguments the usage text prints, and the length check below still returns 1.
            if ( args.Length == 0 )
            {
                Console.WriteLine( "Usage:" );
                Console.WriteLine( "    x <archive> <directory>     Extracts an archive into the specified directory. " );
            }


            // All three arguments (command, archive, directory) must be present. Extra arguments
            // pass this check and are rejected only inside the "x" case, after the paths print.
            if ( args.Length < 3 )
            {
                // Stdout is flushed first so earlier output appears before the error message.
                Console.Out.Flush();
                Console.Error.WriteLine( "Unknown command line options." );

                return 1;
            }

            // Quotes and spaces are stripped from both ends, so an argument of "C:\a.7z" with its
            // quotes becomes C:\a.7z.
            string archive = args[1].Trim( '"', ' ' );
            string directory = args[2].Trim( '"', ' ' );

            // Relative paths are resolved against the current directory.
            archive = Path.GetFullPath( archive );
            directory = Path.GetFullPath( directory );

            switch ( args[0] )
            {
                case "x":

                    Console.WriteLine( "Archive:     " + archive );
                    Console.WriteLine( "Destination: " + directory );

                    if ( args.Length != 3 )
                    {
                        Console.Out.Flush();
                        Console.Error.WriteLine( "Unknown command line options." );
                        return 1;
                    }

                    using ( Stream stream = File.OpenRead( archive ) )
                    {
                        using ( SevenZipArchive zipArchive = SevenZipArchive.Open( stream ) )
                        {
                            using ( IReader reader = zipArchive.ExtractAllEntries() )
                            {
                                while ( reader.MoveToNextEntry() )
                                {
                                    // Directory entries are skipped, so only file entries are
                                    // written.
                                    if ( reader.Entry.IsDirectory )
                                    {
                                        continue;
                                    }

                                    Console.WriteLine( "Unpacking: " + reader.Entry.Key );

                                    // ExtractFullPath keeps each entry's relative path under the
                                    // destination, and Overwrite replaces existing files.
                                    reader.WriteEntryToDirectory( directory, new ExtractionOptions() { ExtractFullPath = true, Overwrite = true } );
                                }
                            }
                        }
                    }

                    return 0;
            }

            // Any command other than "x" ends here.
            Console.Out.Flush();
            Console.Error.WriteLine( "Unknown command line options." );

            return 1;
        }
    }
}
