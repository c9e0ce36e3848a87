using System.IO;
using System.Xml;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Extension methods for the <see cref="XmlDocument"/> class.
    /// </summary>
    static class XmlDocumentExtenstions
    {
        /// <summary>
        /// Loads an <see cref="XmlDocument"/> from a file.
        /// </summary>
        /// <param name="document">An <see cref="XmlDocument"/>.</param>
        /// <param name="filename">File name</param>
        public static void Load( this XmlDocument document, string filename )
        {
            // Opens read-only, so a missing file throws instead of being created. The stream is
            // closed even if parsing fails.
            using (
                Stream stream = File.Open( filename, FileMode.Open, FileAccess.Read ) )
            {
                document.Load( stream );
            }
        }

        /// <summary>
        /// Writes an <see cref="XmlDocument"/> to a file.
        /// </summary>
        /// <param name="document">An <see cref="XmlDocument"/>.</param>
        /// <param name="filename">File name</param>
        public static void Save( this XmlDocument document, string filename )
        {
            // FileMode.Create truncates an existing file, so a shorter document leaves no old
            // bytes behind.
            using (
                Stream stream = File.Open( filename, FileMode.Create, FileAccess.Write ) )
            {
                document.Save( stream );
            }
        }
    }
}
