/*
 * Writes a description into the Description element under the root of an XML report file, creating
 * that element if it is missing and truncating long text. Only the path is kept, so each call
 * reloads the file and saves it again.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Xml;

namespace PostSharp.HQ.Ceip
{
    [Immutable]
    public class ReportFile
    {
        public const int DescriptionMaxLength = 2048;

        private readonly string reportFileName;

        public ReportFile( string reportFileName )
        {
            this.reportFileName = reportFileName;
        }

        public void SetDescription( string description )
        {
            XmlDocument xmlDocument = new XmlDocument();
            // Loading does not resolve external resources that the document references.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load( this.reportFileName );
            if ( xmlDocument.DocumentElement == null )
            {
                return;
            }

            XmlNode node = xmlDocument.DocumentElement.SelectSingleNode( "Description" );
            XmlElement xmlElement = node as XmlElement;
            // If the match is not an element, the file is left untouched.
            if ( node != null && xmlElement == null )
            {
                return;
            }

            if ( xmlElement == null )
            {
                xmlElement = xmlDocument.CreateElement( "Description" );
                xmlDocument.DocumentElement.AppendChild( xmlElement );
            }
            else if ( xmlElement.InnerText == description )
            {
                // This compares against the untruncated description, so a 3000-character text
                // whose first 2048 characters are already stored still saves.
                return;
            }

            // For example, 2050 characters keep the first 2048, while exactly 2048 are stored
            // whole.
            if ( description.Length > ReportFile.DescriptionMaxLength )
            {
                xmlElement.InnerText = description.Substring( 0, ReportFile.DescriptionMaxLength );
            }
            else
            {
                xmlElement.InnerText = description;
            }

            xmlDocument.Save( this.reportFileName );
        }
    }
}
