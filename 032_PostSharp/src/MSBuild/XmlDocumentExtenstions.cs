/*
 * Opens the named file with an explicit mode, read-only for loading and create-or-truncate for
 * saving, and hands the stream to XmlDocument.
 */
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.CodeDom.Compiler;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Some Stream specific methods are not available for the .net standard target.
    /// </summary>
    internal static class XmlDocumentExtenstions
    {
        public static void Load(this XmlDocument document, string filename)
        {
            // The stream is closed when loading ends, even if parsing throws.
            using ( var file = File.Open( filename, FileMode.Open, FileAccess.Read ) )
            {
                document.Load(file);
            }
        }

        public static void Save( this XmlDocument document, string filename )
        {
            // FileMode.Create replaces any existing content rather than appending.
            using( var file = File.Open( filename, FileMode.Create, FileAccess.Write ) )
            {
                document.Save( file );
            }
        }
    }
}
