/*
 * Writes a Description element directly under the root of an XML report file. The method creates
 * the element when it is missing. It saves the file only when the text changes, and cuts text
 * longer than DescriptionMaxLength.
 */
using System.Xml;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Ceip
{
  /// <summary>
  /// Represents a report file.
  /// </summary>
  [Immutable]
  public class ReportFile
  {
    // Maximum length of a description; longer descriptions are truncated.
    public const int DescriptionMaxLength = 2048;

    private readonly string reportFileName;

    public ReportFile( string reportFileName )
    {
      this.reportFileName = reportFileName;
    }

    public void SetDescription( string description )
    {
      XmlDocument doc = new XmlDocument();
      // A null resolver keeps Load from fetching external resources that the file refers to, such
      // as a DTD.
      doc.XmlResolver = null;
      doc.Load( this.reportFileName );

      if ( doc.DocumentElement == null ) return;
      XmlNode existingNode = doc.DocumentElement.SelectSingleNode( "Description" );
      XmlElement element = existingNode as XmlElement;

      if ( existingNode != null && element == null ) return; // something is wrong. Do not touch.

      if ( element == null )
      {
        element = doc.CreateElement( "Description" );
        doc.DocumentElement.AppendChild( element );
      }
      else if ( element.InnerText == description ) return; // no need to update

      // For example, a 3000-character description keeps only its first 2048 characters.
      if ( description.Length > DescriptionMaxLength )
      {
        element.InnerText = description.Substring( 0, DescriptionMaxLength );
      }
      else
      {
        element.InnerText = description;
      }

      // The file is overwritten in place at the path given to the constructor.
      doc.Save( this.reportFileName );
    }
  }
}
