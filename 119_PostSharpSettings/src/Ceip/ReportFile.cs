/*
 * Replaces the text of the Description child under an XML report file's root element. It loads the
 * whole file, creates the element if it is absent, cuts the text to the maximum length and saves
 * back to the same path. Nothing is written when the document has no root element or when the
 * stored text already equals the new one.
 */
using PostSharp.Patterns.Aggregation;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml;
using System.Windows.Forms;
using System.Xml;

namespace PostSharp.Settings.Ceip;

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
        var document = new XmlDocument();
        // Any exception from Load, such as a missing file or malformed XML, is not caught here and
        // reaches the caller.
        document.Load( this.reportFileName );

        if( document.DocumentElement == null )
        {
            return;
        }

        var descriptionNode = document.DocumentElement.SelectSingleNode( "Description" );

        var descriptionElement = descriptionNode as XmlElement;
        if( descriptionNode != null && descriptionElement == null )
        {
            // Someone tinkered with the structure, don't touch.
            return;
        }

        if( descriptionElement == null )
        {
            descriptionElement = document.CreateElement( "Description" );
            document.DocumentElement.AppendChild( descriptionElement );
        }
        else
        {
            // The check uses the untruncated text, so a description longer than the limit never
            // matches and is saved again on every call.
            if( descriptionElement.InnerText == description )
            {
                return;
            }
        }

        // For example, a 3000-character description keeps only its first 2048 characters.
        if( description.Length > DescriptionMaxLength )
        {
            descriptionElement.InnerText = description.Substring( 0, DescriptionMaxLength );
        }
        else
        {
            descriptionElement.InnerText = description;
        }

        document.Save( this.reportFileName );
    }
}
