using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Serializes graphs of objects (with shared references and cycles) to a stream and back, through the
    /// serializer of each type (see <see cref="SerializerAttribute"/>, <see cref="ReferenceTypeSerializer"/>).
    /// Primitive values, strings, enums, <see cref="Type"/>s, <see cref="DateTime"/>, <see cref="TimeSpan"/>,
    /// <see cref="Guid"/> and <see cref="decimal"/> are written directly; arrays, lists and dictionaries have
    /// serializers of their own.
    /// </summary>
    public sealed class PortableFormatter
    {
        private const int Magic = 0x31465350; // "PSF1"

        private readonly DefaultSerializerFactoryProvider defaultProvider = new DefaultSerializerFactoryProvider();
        private readonly Dictionary<Type, ISerializer> serializers = new Dictionary<Type, ISerializer>();
        private ISerializerFactoryProvider provider;

        public PortableFormatter()
        {
            this.Binder = DefaultBinder;
        }

        /// <summary>
        /// Gets or sets the binder that the formatters use unless another is given.
        /// </summary>
        public static PortableSerializationBinder DefaultBinder { get; set; } = new PortableSerializationBinder();

        public PortableSerializationBinder Binder { get; set; }

        /// <summary>
        /// Gets or sets, at build time, the emitter that writes the types as metadata indexes of the woven assembly
        /// (readable only from that assembly).
        /// </summary>
        public IMetadataEmitter MetadataEmitter { get; set; }

        public void Serialize( object obj, Stream stream )
        {
            GraphWriter writer = new GraphWriter( this );
            Value root = writer.Encode( obj );
            writer.Complete();

            using ( BinaryWriter binaryWriter = new BinaryWriter( stream, System.Text.Encoding.UTF8, true ) )
            {
                binaryWriter.Write( Magic );
                writer.Write( binaryWriter, root );
            }
        }

        public object Deserialize( Stream stream )
        {
            using ( BinaryReader binaryReader = new BinaryReader( stream, System.Text.Encoding.UTF8, true ) )
            {
                if ( binaryReader.ReadInt32() != Magic )
                    throw new PortableSerializationException( "The stream was not written by the portable formatter." );

                return new GraphReader( this, binaryReader ).Read();
            }
        }

        private ISerializerFactoryProvider Provider
        {
            get
            {
                if ( this.provider == null )
                {
                    IProject project = PostSharpEnvironment.CurrentProject;
                    IBuildTimeSerializerLocatorFactory buildTimeFactory = project != null ? project.GetService<IBuildTimeSerializerLocatorFactory>() : null;
                    this.provider = buildTimeFactory != null ? buildTimeFactory.Create( this.defaultProvider ) : this.defaultProvider;
                }

                return this.provider;
            }
        }

        private ISerializer GetSerializer( Type type )
        {
            ISerializer serializer;
            if ( this.serializers.TryGetValue( type, out serializer ) )
                return serializer;

            this.defaultProvider.ScanImports( type );

            Type factoryKey = type.IsGenericType && !type.IsArray ? type.GetGenericTypeDefinition() : type;
            for ( ISerializerFactoryProvider current = this.Provider; current != null; current = current.NextProvider )
            {
                ISerializerFactory factory = current.GetSerializerFactory( type ) ?? current.GetSerializerFactory( factoryKey );
                if ( factory != null )
                {
                    serializer = factory.CreateSerializer( type );
                    break;
                }
            }

            if ( serializer == null )
            {
                string reason = type.IsDefined( typeof(PSerializableAttribute), false )
                    ? "it is marked [PSerializable] but has no serializer (its assembly was not woven)"
                    : "it has no serializer";
                throw new PortableSerializationException( string.Format( CultureInfo.InvariantCulture, "Cannot serialize the type {0}: {1}.", type, reason ) );
            }

            this.serializers.Add( type, serializer );
            return serializer;
        }

        #region Values

        private enum Tag : byte
        {
            Null,
            Boolean,
            Byte,
            SByte,
            Char,
            Int16,
            UInt16,
            Int32,
            UInt32,
            Int64,
            UInt64,
            Single,
            Double,
            Decimal,
            String,
            DateTime,
            TimeSpan,
            Guid,
            Type,
            Enum,
            Reference,
            Struct
        }

        /// <summary>
        /// A value as written in the stream: an intrinsic value, a reference to an object of the graph, or a value
        /// type with its constructor arguments.
        /// </summary>
        private sealed class Value
        {
            public Tag Tag;
            public object Intrinsic;
            public int ReferenceId;
            public Type Type;
            public Arguments Arguments;
        }

        /// <summary>
        /// Named arguments written by a serializer; also the reader that gives them back.
        /// </summary>
        private sealed class Arguments : IArgumentsWriter, IArgumentsReader
        {
            public readonly List<KeyValuePair<string, Value>> Items = new List<KeyValuePair<string, Value>>();
            private readonly GraphWriter writer;
            private GraphReader reader;

            public Arguments( GraphWriter writer )
            {
                this.writer = writer;
            }

            public void AttachReader( GraphReader graphReader )
            {
                this.reader = graphReader;
            }

            private static string Key( string name, string scope )
            {
                return scope == null ? name : scope + "::" + name;
            }

            public void SetValue( string name, object value, string scope = null )
            {
                if ( name == null )
                    throw new ArgumentNullException( "name" );

                string key = Key( name, scope );
                foreach ( KeyValuePair<string, Value> item in this.Items )
                {
                    if ( item.Key == key )
                        throw new PortableSerializationException( string.Format( CultureInfo.InvariantCulture, "The argument \"{0}\" was written twice.", key ) );
                }

                this.Items.Add( new KeyValuePair<string, Value>( key, this.writer.Encode( value ) ) );
            }

            public T GetValue<T>( string name, string scope = null )
            {
                T value;
                this.TryGetValue( name, out value, scope );
                return value;
            }

            public bool TryGetValue<T>( string name, out T value, string scope = null )
            {
                string key = Key( name, scope );
                foreach ( KeyValuePair<string, Value> item in this.Items )
                {
                    if ( item.Key == key )
                    {
                        object decoded = this.reader.Decode( item.Value );
                        if ( decoded != null && !( decoded is T ) )
                        {
                            throw new PortableSerializationException( string.Format( CultureInfo.InvariantCulture,
                                "The argument \"{0}\" holds a {1}, not a {2}.", key, decoded.GetType(), typeof(T) ) );
                        }

                        value = decoded == null ? default(T) : (T) decoded;
                        return true;
                    }
                }

                value = default(T);
                return false;
            }
        }

        /// <summary>
        /// An object of the graph: its type and the arguments its serializer wrote.
        /// </summary>
        private sealed class ObjectRecord
        {
            public object Instance;
            public Type Type;
            public Arguments ConstructorArguments;
            public Arguments InitializationArguments;
            public bool Created;
            public bool Creating;
        }

        #endregion

        #region Writing

        private sealed class GraphWriter
        {
            private readonly PortableFormatter parent;
            private readonly Dictionary<object, int> ids = new Dictionary<object, int>( ReferenceComparer.Instance );
            private readonly List<ObjectRecord> records = new List<ObjectRecord>();
            private int nextToSerialize;

            public GraphWriter( PortableFormatter parent )
            {
                this.parent = parent;
            }

            public Value Encode( object value )
            {
                if ( value == null )
                    return new Value { Tag = Tag.Null };

                Type type = value.GetType();
                Tag tag;
                if ( TryGetIntrinsicTag( value, out tag ) )
                    return new Value { Tag = tag, Intrinsic = value };

                if ( type.IsEnum )
                    return new Value { Tag = Tag.Enum, Type = type, Intrinsic = System.Convert.ToInt64( value, CultureInfo.InvariantCulture ) };

                if ( value is Type typeValue )
                    return new Value { Tag = Tag.Type, Type = typeValue };

                ISerializer serializer = this.parent.GetSerializer( type );

                if ( type.IsValueType )
                {
                    Arguments constructorArguments = new Arguments( this );
                    serializer.SerializeObject( value, constructorArguments, new Arguments( this ) );
                    return new Value { Tag = Tag.Struct, Type = type, Arguments = constructorArguments };
                }

                int id;
                if ( !this.ids.TryGetValue( value, out id ) )
                {
                    id = this.records.Count;
                    this.ids.Add( value, id );
                    this.records.Add( new ObjectRecord { Instance = value, Type = type } );
                }

                return new Value { Tag = Tag.Reference, ReferenceId = id };
            }

            /// <summary>
            /// Serializes the objects of the graph in the order they were found (breadth first from the root).
            /// </summary>
            public void Complete()
            {
                for ( ; this.nextToSerialize < this.records.Count; this.nextToSerialize++ )
                {
                    ObjectRecord record = this.records[this.nextToSerialize];
                    ( record.Instance as ISerializationCallback )?.OnSerializing();

                    record.ConstructorArguments = new Arguments( this );
                    record.InitializationArguments = new Arguments( this );
                    this.parent.GetSerializer( record.Type )
                        .SerializeObject( record.Instance, record.ConstructorArguments, record.InitializationArguments );
                }
            }

            public void Write( BinaryWriter writer, Value root )
            {
                writer.Write( this.records.Count );
                foreach ( ObjectRecord record in this.records )
                {
                    this.WriteType( writer, record.Type );
                    this.WriteArguments( writer, record.ConstructorArguments );
                    this.WriteArguments( writer, record.InitializationArguments );
                }

                this.WriteValue( writer, root );
            }

            private void WriteArguments( BinaryWriter writer, Arguments arguments )
            {
                writer.Write( arguments.Items.Count );
                foreach ( KeyValuePair<string, Value> item in arguments.Items )
                {
                    writer.Write( item.Key );
                    this.WriteValue( writer, item.Value );
                }
            }

            private void WriteType( BinaryWriter writer, Type type )
            {
                string typeName, assemblyName;
                if ( this.parent.MetadataEmitter != null )
                {
                    assemblyName = "<md>";
                    typeName = this.parent.MetadataEmitter.GetMetadataIndex( type ).ToString( "x", CultureInfo.InvariantCulture );
                }
                else
                {
                    this.parent.Binder.BindToName( type, out typeName, out assemblyName );
                }

                writer.Write( typeName );
                writer.Write( assemblyName );
            }

            private void WriteValue( BinaryWriter writer, Value value )
            {
                writer.Write( (byte) value.Tag );
                switch ( value.Tag )
                {
                    case Tag.Null:
                        break;
                    case Tag.Boolean:
                        writer.Write( (bool) value.Intrinsic );
                        break;
                    case Tag.Byte:
                        writer.Write( (byte) value.Intrinsic );
                        break;
                    case Tag.SByte:
                        writer.Write( (sbyte) value.Intrinsic );
                        break;
                    case Tag.Char:
                        writer.Write( (char) value.Intrinsic );
                        break;
                    case Tag.Int16:
                        writer.Write( (short) value.Intrinsic );
                        break;
                    case Tag.UInt16:
                        writer.Write( (ushort) value.Intrinsic );
                        break;
                    case Tag.Int32:
                        writer.Write( (int) value.Intrinsic );
                        break;
                    case Tag.UInt32:
                        writer.Write( (uint) value.Intrinsic );
                        break;
                    case Tag.Int64:
                        writer.Write( (long) value.Intrinsic );
                        break;
                    case Tag.UInt64:
                        writer.Write( (ulong) value.Intrinsic );
                        break;
                    case Tag.Single:
                        writer.Write( (float) value.Intrinsic );
                        break;
                    case Tag.Double:
                        writer.Write( (double) value.Intrinsic );
                        break;
                    case Tag.Decimal:
                        writer.Write( (decimal) value.Intrinsic );
                        break;
                    case Tag.String:
                        writer.Write( (string) value.Intrinsic );
                        break;
                    case Tag.DateTime:
                        writer.Write( ( (DateTime) value.Intrinsic ).ToBinary() );
                        break;
                    case Tag.TimeSpan:
                        writer.Write( ( (TimeSpan) value.Intrinsic ).Ticks );
                        break;
                    case Tag.Guid:
                        writer.Write( ( (Guid) value.Intrinsic ).ToByteArray() );
                        break;
                    case Tag.Type:
                        this.WriteType( writer, value.Type );
                        break;
                    case Tag.Enum:
                        this.WriteType( writer, value.Type );
                        writer.Write( (long) value.Intrinsic );
                        break;
                    case Tag.Reference:
                        writer.Write( value.ReferenceId );
                        break;
                    case Tag.Struct:
                        this.WriteType( writer, value.Type );
                        this.WriteArguments( writer, value.Arguments );
                        break;
                }
            }

            private static bool TryGetIntrinsicTag( object value, out Tag tag )
            {
                switch ( Type.GetTypeCode( value.GetType() ) )
                {
                    case TypeCode.Boolean:
                        tag = Tag.Boolean;
                        break;
                    case TypeCode.Byte:
                        tag = Tag.Byte;
                        break;
                    case TypeCode.SByte:
                        tag = Tag.SByte;
                        break;
                    case TypeCode.Char:
                        tag = Tag.Char;
                        break;
                    case TypeCode.Int16:
                        tag = Tag.Int16;
                        break;
                    case TypeCode.UInt16:
                        tag = Tag.UInt16;
                        break;
                    case TypeCode.Int32:
                        tag = Tag.Int32;
                        break;
                    case TypeCode.UInt32:
                        tag = Tag.UInt32;
                        break;
                    case TypeCode.Int64:
                        tag = Tag.Int64;
                        break;
                    case TypeCode.UInt64:
                        tag = Tag.UInt64;
                        break;
                    case TypeCode.Single:
                        tag = Tag.Single;
                        break;
                    case TypeCode.Double:
                        tag = Tag.Double;
                        break;
                    case TypeCode.Decimal:
                        tag = Tag.Decimal;
                        break;
                    case TypeCode.String:
                        tag = Tag.String;
                        break;
                    case TypeCode.DateTime:
                        tag = Tag.DateTime;
                        break;
                    default:
                        if ( value is TimeSpan )
                            tag = Tag.TimeSpan;
                        else if ( value is Guid )
                            tag = Tag.Guid;
                        else
                        {
                            tag = Tag.Null;
                            return false;
                        }

                        break;
                }

                // Enums have the type code of their underlying type; they are written with their type.
                return !value.GetType().IsEnum;
            }
        }

        #endregion

        #region Reading

        private sealed class GraphReader
        {
            private readonly PortableFormatter parent;
            private readonly BinaryReader reader;
            private ObjectRecord[] records;

            public GraphReader( PortableFormatter parent, BinaryReader reader )
            {
                this.parent = parent;
                this.reader = reader;
            }

            public object Read()
            {
                int count = this.reader.ReadInt32();
                this.records = new ObjectRecord[count];
                for ( int i = 0; i < count; i++ )
                {
                    ObjectRecord record = new ObjectRecord { Type = this.ReadType() };
                    record.ConstructorArguments = this.ReadArguments();
                    record.InitializationArguments = this.ReadArguments();
                    this.records[i] = record;
                }

                Value root = this.ReadValue();

                // First create every object (constructor arguments may reference other objects, which are created
                // first), then fill the fields, deepest objects first so that collections see initialized items.
                for ( int i = 0; i < count; i++ )
                    this.Create( i );

                for ( int i = count - 1; i >= 0; i-- )
                {
                    ObjectRecord record = this.records[i];
                    ISerializer serializer = this.parent.GetSerializer( record.Type );
                    if ( serializer.IsTwoPhase )
                    {
                        object instance = record.Instance;
                        serializer.DeserializeFields( ref instance, record.InitializationArguments );
                        record.Instance = instance;
                    }
                }

                for ( int i = count - 1; i >= 0; i-- )
                    ( this.records[i].Instance as ISerializationCallback )?.OnDeserialized();

                return this.Decode( root );
            }

            private object Create( int id )
            {
                ObjectRecord record = this.records[id];
                if ( record.Created )
                    return record.Instance;

                if ( record.Creating )
                {
                    throw new PortableSerializationException( string.Format( CultureInfo.InvariantCulture,
                        "The object of type {0} is referenced by the constructor arguments of an object it references itself.", record.Type ) );
                }

                record.Creating = true;
                record.Instance = this.parent.GetSerializer( record.Type ).CreateInstance( record.Type, record.ConstructorArguments );
                record.Created = true;
                return record.Instance;
            }

            public object Decode( Value value )
            {
                switch ( value.Tag )
                {
                    case Tag.Null:
                        return null;
                    case Tag.Type:
                        return value.Type;
                    case Tag.Enum:
                        return Enum.ToObject( value.Type, value.Intrinsic );
                    case Tag.Reference:
                        if ( value.ReferenceId < 0 || value.ReferenceId >= this.records.Length )
                            throw new PortableSerializationException( "The stream references an object that it does not hold." );

                        return this.Create( value.ReferenceId );
                    case Tag.Struct:
                        object instance = this.parent.GetSerializer( value.Type ).CreateInstance( value.Type, value.Arguments );
                        ( instance as ISerializationCallback )?.OnDeserialized();
                        return instance;
                    default:
                        return value.Intrinsic;
                }
            }

            private Arguments ReadArguments()
            {
                Arguments arguments = new Arguments( null );
                arguments.AttachReader( this );
                int count = this.reader.ReadInt32();
                for ( int i = 0; i < count; i++ )
                {
                    string key = this.reader.ReadString();
                    arguments.Items.Add( new KeyValuePair<string, Value>( key, this.ReadValue() ) );
                }

                return arguments;
            }

            private Type ReadType()
            {
                string typeName = this.reader.ReadString();
                string assemblyName = this.reader.ReadString();
                if ( assemblyName == "<md>" )
                    throw new PortableSerializationException( "The stream names types by metadata indexes of a woven assembly; it can be read only from that assembly." );

                Type type = this.parent.Binder.BindToType( typeName, assemblyName );
                if ( type == null )
                    throw new PortableSerializationException( string.Format( CultureInfo.InvariantCulture, "Cannot find the type {0}, {1}.", typeName, assemblyName ) );

                return type;
            }

            private Value ReadValue()
            {
                Value value = new Value { Tag = (Tag) this.reader.ReadByte() };
                switch ( value.Tag )
                {
                    case Tag.Null:
                        break;
                    case Tag.Boolean:
                        value.Intrinsic = this.reader.ReadBoolean();
                        break;
                    case Tag.Byte:
                        value.Intrinsic = this.reader.ReadByte();
                        break;
                    case Tag.SByte:
                        value.Intrinsic = this.reader.ReadSByte();
                        break;
                    case Tag.Char:
                        value.Intrinsic = this.reader.ReadChar();
                        break;
                    case Tag.Int16:
                        value.Intrinsic = this.reader.ReadInt16();
                        break;
                    case Tag.UInt16:
                        value.Intrinsic = this.reader.ReadUInt16();
                        break;
                    case Tag.Int32:
                        value.Intrinsic = this.reader.ReadInt32();
                        break;
                    case Tag.UInt32:
                        value.Intrinsic = this.reader.ReadUInt32();
                        break;
                    case Tag.Int64:
                        value.Intrinsic = this.reader.ReadInt64();
                        break;
                    case Tag.UInt64:
                        value.Intrinsic = this.reader.ReadUInt64();
                        break;
                    case Tag.Single:
                        value.Intrinsic = this.reader.ReadSingle();
                        break;
                    case Tag.Double:
                        value.Intrinsic = this.reader.ReadDouble();
                        break;
                    case Tag.Decimal:
                        value.Intrinsic = this.reader.ReadDecimal();
                        break;
                    case Tag.String:
                        value.Intrinsic = this.reader.ReadString();
                        break;
                    case Tag.DateTime:
                        value.Intrinsic = DateTime.FromBinary( this.reader.ReadInt64() );
                        break;
                    case Tag.TimeSpan:
                        value.Intrinsic = new TimeSpan( this.reader.ReadInt64() );
                        break;
                    case Tag.Guid:
                        value.Intrinsic = new Guid( this.reader.ReadBytes( 16 ) );
                        break;
                    case Tag.Type:
                        value.Type = this.ReadType();
                        break;
                    case Tag.Enum:
                        value.Type = this.ReadType();
                        value.Intrinsic = this.reader.ReadInt64();
                        break;
                    case Tag.Reference:
                        value.ReferenceId = this.reader.ReadInt32();
                        break;
                    case Tag.Struct:
                        value.Type = this.ReadType();
                        value.Arguments = this.ReadArguments();
                        break;
                    default:
                        throw new PortableSerializationException( "The stream holds an unknown value tag." );
                }

                return value;
            }
        }

        #endregion

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals( object x, object y )
            {
                return ReferenceEquals( x, y );
            }

            public int GetHashCode( object obj )
            {
                return RuntimeHelpers.GetHashCode( obj );
            }
        }
    }
}
