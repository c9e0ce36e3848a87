/*
 * Writes a description into the Description element under the root of an XML report file.
 * SetDescription loads the file, finds or creates the element, cuts the text to
 * DescriptionMaxLength and saves the file back in place.
 */
using System.Xml;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Ceip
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
			// A null resolver stops Load from fetching external resources such as DTDs.
			xmlDocument.XmlResolver = null;
			xmlDocument.Load( this.reportFileName );
			if ( xmlDocument.DocumentElement == null )
			{
				return;
			}

			XmlNode node = xmlDocument.DocumentElement.SelectSingleNode( "Description" );
			XmlElement element = node as XmlElement;
			// If the Description node is not an element, the file is left untouched.
			if ( node != null && element == null )
			{
				return;
			}

			if ( element == null )
			{
				element = xmlDocument.CreateElement( "Description" );
				xmlDocument.DocumentElement.AppendChild( element );
			}
			else if ( element.InnerText == description )
			{
				// Text that already matches needs no write, so the method returns before saving.
				return;
			}

			// For example, a 3000-character description is stored as its first 2048 characters.
			if ( description.Length > DescriptionMaxLength )
			{
				element.InnerText = description.Substring( 0, DescriptionMaxLength );
			}
			else
			{
				element.InnerText = description;
			}

			xmlDocument.Save( this.reportFileName );
		}
	}
}
