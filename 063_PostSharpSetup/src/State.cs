/*
 * Saves an MSBuildInstaller to an XML file after an install or uninstall run, and loads it back
 * for the later commit or rollback run, using XmlSerializer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace PostSharp.Setup
{
    [Serializable]
    public class State
    {
        /// <summary>
        /// Only public members are serialized, so the file keeps Operation and the two file lists.
        /// </summary>
        public MSBuildInstaller MSBuildInstaller;

        public void Save( string fileName )
        {
            Trace.TraceInformation( string.Format( "Saving state {0}.", fileName ) );
            using ( XmlTextWriter writer = new XmlTextWriter( fileName, Encoding.UTF8 ) )
            {
                writer.Formatting = Formatting.Indented;
                serializer.Serialize( writer, this );
            }
        }

        /// <summary>
        /// Built once and shared by Save and Load.
        /// </summary>
        static readonly XmlSerializer serializer = new XmlSerializer( typeof(State) );

        public static State Load( string fileName )
        {
            Trace.TraceInformation( string.Format( "Loading state {0}.", fileName ) );
            if ( !File.Exists( fileName ) )
            {
                // Main turns this exception into exit code 5.
                throw new Exception( "The state file does not exist." );
            }

            using ( XmlTextReader reader = new XmlTextReader( fileName ) )
            {
                // With DTDs refused and no resolver, loading reads only the file's own XML.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                return (State) serializer.Deserialize( reader );
            }
        }

        public static State CreateNew()
        {
            return new State { MSBuildInstaller  = new MSBuildInstaller() };
        }

        /// <summary>
        /// A missing file is not an error.
        /// </summary>
        public static void Delete( string fileName )
        {
            if ( File.Exists( fileName ) )
            {
                Trace.TraceInformation( string.Format( "Deleting state {0}.", fileName ) );
                File.Delete( fileName );
            }
        }

    }
}
