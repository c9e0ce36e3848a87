/*
 * Checks that the directory holding the running assembly matches the file manifest embedded at
 * build time. Main reads the "Files" resource into a path-to-hash map. It builds the same kind of
 * map from disk with GetFiles, which recurses through AddFiles and hashes each file with SHA-1 via
 * FormatBytes. It then reports missing, modified and new files, and returns 1 if any differ, else
 * 0.
 */
using System.Security.Cryptography;
using System.IO;
using System.Collections.Generic;
using System;
using System.Text;
using System.Diagnostics;

namespace PostSharp.IntegrityChecker
{
    class Program
    {
      /// <summary>
      /// One shared SHA-1 instance hashes every file; GetFiles is also called by
      /// InjectSignatureAspect at build time.
      /// </summary>
      private static readonly SHA1 sha1 = SHA1.Create();

      private static int Main( string[] args )
        {
          Dictionary<string, string> files;

          using (Stream resourceStream = typeof(Program).Assembly.GetManifestResourceStream("Files"))
          {
            BinaryReader reader = new BinaryReader( resourceStream );
            // Layout written by InjectSignatureAspect: an Int32 count, then that many key/value
            // strings, each length-prefixed by BinaryWriter.
            int count = reader.ReadInt32();
            files = new Dictionary<string, string>();
            for ( int i = 0; i < count; i++ )
            {
              string key = reader.ReadString();
              // Assigning through the indexer means a repeated key keeps the last hash instead of
              // throwing.
              files[key] = reader.ReadString();
            }
          }

          Dictionary<string, string> localDictionary = GetFiles( Path.GetDirectoryName( typeof(Program).Assembly.Location ) );
          string s;

          int modifiedFiles = 0;
          int newFiles = 0;
          int missingFiles = 0;

          foreach ( KeyValuePair<string, string> f in files )
          {
            if ( !localDictionary.TryGetValue(f.Key, out s) )
            {
              Console.WriteLine( "Missing file: {0}.", f.Key );
              missingFiles++;
            }
            else
            {
              // Removing each matched path leaves only files absent from the manifest, which the
              // next loop reports as new.
              localDictionary.Remove( f.Key );
              if ( f.Value != s )
              {
                Console.WriteLine( "Modified file: {0}.", f.Key );
                modifiedFiles++;
              }
            }
          }

          foreach (var f in localDictionary)
          {
            Console.WriteLine("New file: {0}.", f.Key );
            newFiles++;
          }


          // For example, 0 missing, 1 modified and 2 new files sum to 3, so the copy is rejected
          // with exit code 1.
          if (modifiedFiles + newFiles + missingFiles > 0)
          {
            Console.WriteLine(
                "You cannot redistribute this copy because it is not original: {0} missing file(s), {1} modified file(s), {2} new file(s).",
                missingFiles, modifiedFiles, newFiles );
            return 1;
          }
          else
          {
            Console.WriteLine(
                "Valid copy. Please verify the digital signature of {0}.",
                Path.GetFileName (typeof(Program).Assembly.Location) );
            return 0;
          }
        }

        internal static Dictionary<string, string> GetFiles( string directory )
        {
          Dictionary<string, string> dictionary = new Dictionary<string, string>();
          AddFiles( directory, ".", dictionary );
          return dictionary;
        }

        private static void AddFiles( string directory, string relativeDirectory, Dictionary<string, string> files )
      {
        foreach ( string file in Directory.GetFiles( directory ) )
        {
          // Files are skipped if their names start with a dot, if they are the checker executable
          // itself, if they start with postsharp.visualstudio, or if they end in .user or .suo;
          // bin and obj folders are skipped below.
          if ( Path.GetFileName( file ).StartsWith(".") )
            continue;

          if ( Path.GetFileName( file ).Equals( "postsharp.integritychecker.exe", StringComparison.InvariantCultureIgnoreCase ) ) {
            continue;
          }

          if (Path.GetFileName(file).StartsWith("postsharp.visualstudio", StringComparison.InvariantCultureIgnoreCase))
          {
            continue;
          }

          switch ( Path.GetExtension( file ).ToLowerInvariant() ) {
            case ".user":
            case ".suo":
              break;

            default:
              using ( FileStream fileStream = new FileStream( file, FileMode.Open, FileAccess.Read, FileShare.Read ) ) {
                string hash = FormatBytes( sha1.ComputeHash( fileStream ) );
                // Keys are lowercased, normalized paths rooted at ".", so sub/A.txt becomes
                // "./sub/a.txt" and comparison ignores case; a duplicate key makes Add throw.
                string relativePath = (relativeDirectory + "/" + Path.GetFileName(file)).ToLowerInvariant().Normalize();
                files.Add( relativePath, hash );
              }
              break;
          }


        }

        foreach ( string subdirectory in Directory.GetDirectories( directory ) )
        {
          if (Path.GetFileName( subdirectory ).StartsWith("."))
            continue;

          switch ( Path.GetFileName( subdirectory ).ToLowerInvariant() ) {
            case "bin":
            case "obj":
              break;

            default:
              AddFiles( subdirectory, relativeDirectory + "/" + Path.GetFileName( subdirectory ), files );
              break;
          }
        }
      }

      private static string FormatBytes( byte[] bytes )
      {
        // Each byte becomes two lowercase hex digits, e.g. 0x0A gives "0a", so a 20-byte SHA-1
        // yields 40 characters.
        StringBuilder sb = new StringBuilder(bytes.Length*2);
        foreach ( byte b in bytes )
          sb.AppendFormat( "{0:x2}", b );
        return sb.ToString();
      }

    }
}
