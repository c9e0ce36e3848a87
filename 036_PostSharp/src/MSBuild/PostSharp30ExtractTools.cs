using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Executes an external process in order to extract PostSharp development tools.
    /// </summary>
    public sealed class PostSharp30ExtractTools : ToolTask
    {
        /// <summary>
        /// Gets or sets the file name of a key signaling that the extraction is successful.
        /// This file name must not be a full path.
        /// If the key file already exists, the task is not executed.
        /// </summary>
        [Required]
        public string KeyFile { get; set; }

        /// <summary>
        /// Gets or sets the full path of the directory in which files must be
        /// extracted.
        /// </summary>
        [Required]
        public string OutputPath { get; set; }


        /// <summary>
        /// The Global\ prefix makes the mutex visible across sessions, so builds started in
        /// different sessions also wait for each other.
        /// </summary>
        const string mutexNamePrefix = @"Global\";

        protected override string ToolName { get { return "PostSharp-Tools.exe"; } }

        // From: http://msdn.microsoft.com/en-us/library/system.security.cryptography.md5.aspx
        private static string GetStringHash( string str )
        {
            // Convert the input string to a byte array and compute the hash.
            using ( var md5 = MD5.Create() )
            {
                // The full output path is hashed because a mutex name cannot hold backslashes
                // after the prefix. Hex MD5 gives a fixed 32-character name per directory.
                return FormatHex( md5.ComputeHash( Encoding.UTF8.GetBytes( str ) ) );
            }
        }

        // From: http://msdn.microsoft.com/en-us/library/system.security.cryptography.md5.aspx
        private static string FormatHex( byte[] hash )
        {
            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            var sBuilder = new StringBuilder( hash.Length * 2 );

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for ( int i = 0 ; i < hash.Length ; i++ )
            {
                // x2 pads each byte to two lowercase digits, e.g. 10 becomes "0a".
                sBuilder.AppendFormat( "{0:x2}", hash[i] );
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        protected override string GenerateFullPathToTool()
        {
            return Path.Combine( ToolPath, ToolName );
        }

        protected override string GenerateCommandLineCommands()
        {
            var commandline = new CommandLineBuilder();
            // Switch and quoted path are joined with no space, e.g. -o"C:\out".
            commandline.AppendSwitch( string.Format( "-o\"{0}\"", OutputPath ) );
            commandline.AppendSwitch( "-y" );
            return commandline.ToString();
        }

        public override bool Execute()
        {
            // Empty or whitespace inputs throw instead of logging a task error. KeyFile is
            // resolved against the current directory, not OutputPath.
            if ( string.IsNullOrWhiteSpace( OutputPath ) ) throw new ArgumentException();
            if ( string.IsNullOrWhiteSpace( KeyFile ) ) throw new ArgumentException();

            // The task is subject only if the key file does not exists.
            if ( !File.Exists( Path.GetFullPath( KeyFile ) ) )
            {
                // Use a critical section to avoid interferences between process.

                // A critical section is created for the output directory.
                var name = mutexNamePrefix + GetStringHash( Path.GetFullPath( this.OutputPath ) );

                Mutex mutex;
                // If the named mutex cannot be opened or created, extraction goes ahead without
                // waiting on other builds.
                try
                {
                    mutex = new Mutex( false, name );
                }
                catch
                {
                    Log.LogMessage( "Could not create reference to Mutex with name \"{0}\". Proceeding without critical section (this may corrupt the output folder).", name );
                    mutex = null;
                }

                if( mutex != null )
                {
                    Log.LogMessage("Entering critical section.");

                    // Wait for the mutex
                    mutex.WaitOne();

                    Log.LogMessage("Entered critical section.");
                }

                // When the mutex is acquired, check whether the key file is still not here.
                try
                {
                    // Checked again under the mutex: another build may have finished extracting
                    // while this one waited, and extracting again would overwrite its files.
                    if (!File.Exists(Path.GetFullPath(this.KeyFile)))
                    {
                        this.Log.LogMessage("File \"{0}\" does not exist, starting to extract PostSharp tools.", this.KeyFile);

                        // Ensure the target directory exists.
                        if (!Directory.Exists(OutputPath))
                        {
                            Log.LogMessage("Output directory \"{0}\" does not exist, creating it.", OutputPath);
                            Directory.CreateDirectory(OutputPath);
                        }

                        // The mutex stays held until the tool process exits, so builds that are
                        // waiting find the output complete.
                        return base.Execute();
                    }
                    else
                    {
                        this.Log.LogMessage("File \"{0}\" does exist, no need to extract PostSharp tools.", this.KeyFile);
                        return true;
                    }
                }
                finally
                {
                    // Release the mutex
                    if (mutex != null)
                    {
                        // Released only if it was acquired above. The thread that waited on it
                        // must be the one that releases it.
                        mutex.ReleaseMutex();
                        Log.LogMessage("Left critical section.");
                    }
                }
            }
            else
            {
                this.Log.LogMessage("File \"{0}\" does exist, no need to extract PostSharp tools.", this.KeyFile);
                return true;
            }
        }

    }
}
