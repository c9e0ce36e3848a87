/*
 * Writes an exception as XML child elements on a caller-supplied writer, and passes each string
 * read from the exception through ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData before
 * it is written. WriteException writes Type, Message and Source, then a Data block, then the stack
 * trace. It then recurses into the inner exception and, for an AggregateException, into each of
 * its inner exceptions. It writes only child elements, so the caller must open and close the
 * enclosing element around each call.
 */
using System;
using System.Collections;
using System.Xml;

namespace Metalama.Backstage.Telemetry;

public static class ExceptionXmlFormatter
{
    /// <summary>
    /// The writer must already be positioned inside an open element. Recursive calls keep that
    /// contract by wrapping each nested exception in an Item, Value, InnerException or Exception
    /// element.
    /// </summary>
    public static void WriteException( XmlWriter writer, Exception e )
    {
        writer.WriteElementString( "Type", ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData( e.GetType().FullName ) );
        writer.WriteElementString( "Message", ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData( e.Message ) );
        writer.WriteElementString( "Source", ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData( e.Source ) );
        writer.WriteStartElement( "Data" );

        // e.Data is a non-generic IDictionary, so each entry is enumerated as a nullable
        // DictionaryEntry. An Item element is written for every entry, and a null entry leaves
        // that Item empty.
        foreach ( DictionaryEntry? entry in e.Data )
        {
            writer.WriteStartElement( "Item" );

            if ( entry != null )
            {
                writer.WriteElementString( "Key", ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData( entry.Value.Key.ToString() ) );

                // A null value produces an Item that contains only its Key element, with no Value.
                if ( entry.Value.Value != null )
                {
                    switch ( entry.Value.Value )
                    {
                        // Arrays are expanded element by element. For example, object[] { 1, null,
                        // ex } becomes three Item children: the text "1", the literal <null>, and
                        // a nested exception structure.
                        case Array array:
                            writer.WriteStartElement( "Array" );

                            for ( var i = 0; i < array.Length; i++ )
                            {
                                var arrayValue = array.GetValue( i );

                                if ( arrayValue is not Exception arrayException )
                                {
                                    if ( arrayValue == null )
                                    {
                                        // A literal placeholder is written here instead of calling
                                        // ToString on a null element.
                                        writer.WriteElementString( "Item", "<null>" );
                                    }
                                    else
                                    {
                                        writer.WriteElementString(
                                            "Item",
                                            ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData( arrayValue.ToString() ) );
                                    }
                                }
                                else
                                {
                                    writer.WriteStartElement( "Item" );
                                    WriteException( writer, arrayException );
                                    writer.WriteEndElement();
                                }
                            }

                            writer.WriteEndElement();

                            break;

                        // Exception values are written as structure by recursion rather than as
                        // their ToString text.
                        case Exception valueException:
                            writer.WriteStartElement( "Value" );
                            WriteException( writer, valueException );
                            writer.WriteEndElement();

                            break;

                        // Any other value falls back to its sanitized ToString text.
                        default:
                            writer.WriteElementString(
                                "Value",
                                ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData( entry.Value.Value.ToString() ) );

                            break;
                    }
                }
            }

            writer.WriteEndElement();
        }

        writer.WriteEndElement();
        // The newlines on both sides make the multi-line stack trace start and end on its own
        // lines inside the element.
        writer.WriteElementString( "StackTrace", Environment.NewLine + ExceptionSensitiveDataHelper.Instance.RemoveSensitiveData( e.StackTrace ) + Environment.NewLine );

        // For an AggregateException, the .NET InnerException property returns the first of
        // InnerExceptions. That exception is therefore written both here and in the list below.
        if ( e.InnerException != null )
        {
            writer.WriteStartElement( "InnerException" );
            WriteException( writer, e.InnerException );
            writer.WriteEndElement();
        }

        // The property pattern matches only when InnerExceptions is non-null, and each member gets
        // its own Exception element.
        if ( e is AggregateException { InnerExceptions: { } innerExceptions } )
        {
            writer.WriteStartElement( "InnerExceptions" );

            foreach ( var innerException in innerExceptions )
            {
                writer.WriteStartElement( "Exception" );
                WriteException( writer, innerException );
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }
}
