// Stands in for WPF's PresentationFramework (not on Mono): resource dictionaries and the loading of a compiled XAML
// component (Application.LoadComponent), which reads the component's BAML from the assembly's ".g" resources and
// creates its keyed elements. Only the records and the WPF-known ids that the read dictionaries use are read (an
// image whose source is a URI); any other record stops the loading.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace System.Windows
{
    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> items = new Dictionary<object, object>();

        public object this[ object key ]
        {
            get => this.items.TryGetValue( key, out var value ) ? value : null;
            set => this.items[key] = value;
        }
    }

    public partial class Application
    {
        public static void LoadComponent( object component, Uri resourceLocator )
        {
            // "/Assembly;component/path.xaml"
            var path = resourceLocator.OriginalString.TrimStart( '/' );
            var separator = path.IndexOf( ";component/", StringComparison.OrdinalIgnoreCase );
            var assemblyName = path.Substring( 0, separator );
            var resourceName = Path.ChangeExtension( path.Substring( separator + ";component/".Length ), ".baml" ).ToLowerInvariant();

            var assembly = Assembly.Load( assemblyName );
            using ( var stream = new ResourceManager( assemblyName + ".g", assembly ).GetStream( resourceName ) )
            {
                if ( stream == null )
                {
                    throw new IOException( $"Cannot locate resource '{resourceName}'." );
                }

                BamlReader.Read( stream, component );
            }
        }
    }

    internal static class BamlReader
    {
        // Ids that WPF knows without naming them in the BAML.
        private static readonly Dictionary<short, Type> knownTypes = new Dictionary<short, Type> { [-281] = typeof(Image) };
        private static readonly Dictionary<short, string> knownProperties = new Dictionary<short, string> { [-75] = nameof(Image.Source) };
        private const short imageSourceConverter = -286;

        static BamlReader()
        {
            // WPF's resource URIs ("pack://application:,,,/…"), whose scheme WPF registers when it loads.
            if ( !UriParser.IsKnownScheme( "pack" ) )
            {
                UriParser.Register( new GenericUriParser( GenericUriParserOptions.GenericAuthority ), "pack", -1 );
            }
        }

        public static void Read( Stream stream, object component )
        {
            var reader = new BinaryReader( stream );
            reader.ReadBytes( reader.ReadInt32() ); // "MSBAML"
            reader.ReadBytes( 12 ); // reader, updater and writer versions

            var strings = new Dictionary<short, string>();
            // Elements being read, with their keys (WPF elements hash and compare by no value: Mono's dependency
            // object throws).
            var elements = new Stack<KeyValuePair<object, string>>();

            while ( true )
            {
                var recordType = reader.ReadByte();
                switch ( recordType )
                {
                    case 1: // DocumentStart
                        reader.ReadBytes( 6 );
                        break;

                    case 2: // DocumentEnd
                        return;

                    case 3: // ElementStart
                        {
                            var typeId = reader.ReadInt16();
                            reader.ReadByte();
                            if ( elements.Count == 0 )
                            {
                                elements.Push( new KeyValuePair<object, string>( component, null ) );
                            }
                            else if ( knownTypes.TryGetValue( typeId, out var type ) )
                            {
                                elements.Push( new KeyValuePair<object, string>( Activator.CreateInstance( type ), null ) );
                            }
                            else
                            {
                                throw new NotSupportedException( $"BAML element type {typeId}." );
                            }

                            break;
                        }

                    case 4: // ElementEnd
                        {
                            var element = elements.Pop();
                            if ( elements.Count > 0 )
                            {
                                if ( !(elements.Peek().Key is ResourceDictionary dictionary) || element.Value == null )
                                {
                                    throw new NotSupportedException( "BAML content other than keyed resources." );
                                }

                                // A repeated key replaces the earlier resource, where WPF's
                                // loading fails on a duplicate key.
                                dictionary[element.Value] = element.Key;
                            }

                            break;
                        }

                    case 20: // XmlnsProperty
                    case 28: // AssemblyInfo
                    case 29: // TypeInfo
                        Skip( reader );
                        break;

                    case 32: // StringInfo
                        {
                            var end = RecordEnd( reader );
                            strings[reader.ReadInt16()] = reader.ReadString();
                            stream.Position = end;
                            break;
                        }

                    case 25: // DefAttribute (x:Key)
                        {
                            var end = RecordEnd( reader );
                            var value = reader.ReadString();
                            // Only x:Key is used; the value of any other x: attribute is read and
                            // skipped.
                            if ( strings[reader.ReadInt16()] == "Key" )
                            {
                                elements.Push( new KeyValuePair<object, string>( elements.Pop().Key, value ) );
                            }

                            stream.Position = end;
                            break;
                        }

                    case 36: // PropertyWithConverter
                        {
                            var end = RecordEnd( reader );
                            var propertyId = reader.ReadInt16();
                            var value = reader.ReadString();
                            var converterId = reader.ReadInt16();
                            if ( !knownProperties.TryGetValue( propertyId, out var propertyName ) || converterId != imageSourceConverter )
                            {
                                throw new NotSupportedException( $"BAML property {propertyId} with converter {converterId}." );
                            }

                            var element = elements.Peek().Key;
                            // The URI is kept as written and the image is not loaded. WPF's
                            // converter instead resolves a relative URI against the component's
                            // base URI.
                            element.GetType().GetProperty( propertyName ).SetValue( element, new BitmapImage( new Uri( value, UriKind.RelativeOrAbsolute ) ) );
                            stream.Position = end;
                            break;
                        }

                    case 53: // LineNumberAndPosition
                        reader.ReadBytes( 8 );
                        break;

                    case 54: // LinePosition
                        reader.ReadBytes( 4 );
                        break;

                    default:
                        throw new NotSupportedException( $"BAML record {recordType}." );
                }
            }
        }

        // A record of variable size gives it (counting its own bytes) after its type.
        private static long RecordEnd( BinaryReader reader )
        {
            var start = reader.BaseStream.Position;
            int size = 0, shift = 0;
            byte b;
            do
            {
                b = reader.ReadByte();
                size |= (b & 0x7F) << shift;
                shift += 7;
            }
            while ( (b & 0x80) != 0 );

            return start + size;
        }

        private static void Skip( BinaryReader reader ) => reader.BaseStream.Position = RecordEnd( reader );
    }
}
