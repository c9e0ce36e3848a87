/*
 * Checks that a double and a `DateTime` survive being serialized as element attributes under one
 * culture and deserialized under another. The nested serializer creates elements from its own
 * document and ignores the type information when creating objects. The test swaps the thread's
 * culture between the two steps and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;
using PostSharp.Sdk.Serialization;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The project element serializer writes an object's properties as attributes of an element and reads them back.
    public class ProjectElementSerializerTests
    {
        /// <summary>
        /// Public, with settable properties, because the serializer writes and reads the object
        /// through its properties.
        /// </summary>
        public sealed class Settings
        {
            public double Ratio { get; set; }

            public DateTime Since { get; set; }
        }

        private sealed class Serializer : ProjectElementSerializer
        {
            private readonly XmlDocument document = new XmlDocument();

            public override XmlElement CreateXmlElement( string localName, string ns ) => this.document.CreateElement( localName, ns );

            /// <summary>
            /// The type name, namespace, assembly and error list are ignored; a new `Settings`
            /// comes back every time.
            /// </summary>
            public override object CreateObject( string typeName, string ns, string assemblyName, IList<string> errors ) => new Settings();
        }

        // A file written under one culture is read back under another with the same values.
        [Fact]
        public void NumbersAndDatesRoundTripAcrossCultures()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under de-DE, 1.5 formats as "1,5". If the text followed the current culture,
                // en-US would not read it back as 1.5.
                Thread.CurrentThread.CurrentCulture = new CultureInfo( "de-DE" );
                XmlElement element = new Serializer().Serialize( new Settings { Ratio = 1.5, Since = new DateTime( 2024, 3, 1, 14, 30, 0 ) } );

                Thread.CurrentThread.CurrentCulture = new CultureInfo( "en-US" );
                List<string> errors = new List<string>();
                Settings settings = (Settings) new Serializer().Deserialize( element, errors );

                Assert.Empty( errors );
                Assert.Equal( 1.5, settings.Ratio );
                Assert.Equal( new DateTime( 2024, 3, 1, 14, 30, 0 ), settings.Since );
            }
            finally
            {
                // The culture is a property of the thread, so leaving en-US in place would change
                // how later tests on this thread format and parse.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
