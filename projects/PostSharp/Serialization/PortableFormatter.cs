/*
 * Writes an object graph as a tagged binary stream and rebuilds it later; GraphWriter and
 * GraphReader walk the graph in exactly the same order. Each value begins with a Tag byte.
 * Reference-type objects and arrays get ids in the order they are first met, and any later
 * occurrence writes only the id. Types have a separate id table, in the order in which their
 * writing finishes. Serializers, found through the provider chain, give each object constructor
 * arguments and initialization arguments; the reader creates the object before it reads the
 * initialization arguments, so cycles through those arguments come back intact.
 */
using System;
using PostSharp.Extensibility;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using PostSharp.Reflection;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Serializes a graph of objects to a stream and reads it back, keeping shared references and cycles. Each object
    /// goes through the serializer of its type (see <see cref="SerializerAttribute"/>, <see cref="PSerializableAttribute"/>);
    /// primitive values, strings, enums, arrays, types and reflection objects are written directly.
    /// </summary>
    public sealed class PortableFormatter
    {
        private const uint Magic = 0x52455350; // "PSER"
        /// <summary>
        /// Written after the magic number. Deserialize accepts only a stream that carries exactly
        /// this value.
        /// </summary>
        private const byte FormatVersion = 1;

        /// <summary>
        /// Shared by all formatters. Each formatter copies it in its constructor, so replacing it
        /// later leaves existing formatters on their old binder.
        /// </summary>
        private static PortableSerializationBinder defaultBinder = new PortableSerializationBinder();

        /// <summary>
        /// Gets or sets the binder that formatters created later use to name types.
        /// </summary>
        public static PortableSerializationBinder DefaultBinder
        {
            get => defaultBinder;
            set => defaultBinder = value ?? throw new ArgumentNullException( nameof(value) );
        }

        public PortableFormatter()
        {
            this.Binder = DefaultBinder;
        }

        /// <summary>
        /// WriteType uses it to name types that have no metadata index, and ReadType uses it to
        /// turn those names back into types. The reading binder must map names the way the writing
        /// binder did.
        /// </summary>
        public PortableSerializationBinder Binder { get; set; }

        /// <summary>
        /// Gets or sets, at build time, what gives the indexes under which types and members of the assembly being
        /// built are written (instead of their names).
        /// </summary>
        public IMetadataEmitter MetadataEmitter { get; set; }

        /// <summary>
        /// Gets or sets, at run time, what gives back the types and members written as indexes.
        /// </summary>
        public IMetadataDispenser MetadataDispenser { get; set; }

        /// <summary>
        /// Writes the header, then a single root value. A null root gives the header followed only
        /// by the Null tag.
        /// </summary>
        public void Serialize( object obj, Stream stream )
        {
            if ( stream == null )
                throw new ArgumentNullException( nameof(stream) );

            // leaveOpen is true, so disposing the writer leaves the caller's stream open.
            using ( BinaryWriter writer = new BinaryWriter( stream, Encoding.UTF8, true ) )
            {
                writer.Write( Magic );
                writer.Write( FormatVersion );
                new GraphWriter( this, writer ).WriteValue( obj );
            }
        }

        /// <summary>
        /// Checks the header, reads one root value, and only then runs the deserialization
        /// callbacks, so each callback sees the whole graph.
        /// </summary>
        public object Deserialize( Stream stream )
        {
            if ( stream == null )
                throw new ArgumentNullException( nameof(stream) );

            using ( BinaryReader reader = new BinaryReader( stream, Encoding.UTF8, true ) )
            {
                if ( reader.ReadUInt32() != Magic )
                    throw new PortableSerializationException( "The stream was not written by the portable formatter." );

                byte version = reader.ReadByte();

                if ( version != FormatVersion )
                    throw new PortableSerializationException( $"Unsupported version {version} of the portable serialization format." );

                GraphReader graphReader = new GraphReader( this, reader );
                object result = graphReader.ReadValue();
                graphReader.CompleteDeserialization();
                return result;
            }
        }

        /// <summary>
        /// Written as one byte before every value. The numbers follow member order, so inserting or
        /// reordering members changes the meaning of existing streams.
        /// </summary>
        private enum Tag : byte
        {
            Null,
            Boolean,
            Char,
            SByte,
            Byte,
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
            Enum,
            Type,
            Array,
            Reference,
            Object,
            Struct,
            Method,
            Constructor,
            Field,
            Property,
            Event,
            Parameter,
            Location
        }

        /// <summary>
        /// Written as one byte before every type. Reference points into the table of types already
        /// written in this stream.
        /// </summary>
        private enum TypeTag : byte
        {
            Reference,
            Named,
            Metadata,
            GenericInstance,
            Array
        }

        /// <summary>
        /// Walks the provider chain from its head through NextProvider and builds the serializer
        /// from the first factory returned. If no provider returns a factory, the method throws. It
        /// is called for the exact runtime type of each object written or read.
        /// </summary>
        private static ISerializer GetSerializer( Type type )
        {
            SerializerFactoryProvider.Instance.ImportSerializers( type );

            // Inside the weaver, the serializers of the types being woven come first.
            ISerializerFactoryProvider first = SerializerFactoryProvider.Instance;
            // With no current project, or no such service, the runtime chain is searched
            // unchanged.
            IBuildTimeSerializerLocatorFactory buildTimeFactory = PostSharpEnvironment.CurrentProject?.GetService<IBuildTimeSerializerLocatorFactory>( false );
            if ( buildTimeFactory != null )
                first = buildTimeFactory.Create( first );

            for ( ISerializerFactoryProvider provider = first; provider != null; provider = provider.NextProvider )
            {
                ISerializerFactory factory = provider.GetSerializerFactory( type );

                if ( factory != null )
                    return factory.CreateSerializer( type );
            }

            throw new PortableSerializationException( $"The type {type} is not serializable by the portable formatter: " +
                                                      "it has no [PSerializable] or [Serializer] attribute." );
        }

        /// <summary>
        /// Writes values depth first. objectIds numbers reference objects and arrays in the order
        /// they are first met, and typeIds numbers types in the order their writing finishes. The
        /// reader rebuilds both tables in the same order, so the ids match without being stored
        /// beside the objects.
        /// </summary>
        private sealed class GraphWriter
        {
            private readonly PortableFormatter formatter;
            private readonly BinaryWriter writer;
            /// <summary>
            /// Compares by identity. Two distinct but equal objects, such as two lists with the
            /// same items, still get separate ids and are both written in full.
            /// </summary>
            private readonly Dictionary<object, int> objectIds = new Dictionary<object, int>( ReferenceEqualityComparer.Instance );
            private readonly Dictionary<Type, int> typeIds = new Dictionary<Type, int>();

            public GraphWriter( PortableFormatter formatter, BinaryWriter writer )
            {
                this.formatter = formatter;
                this.writer = writer;
            }

            /// <summary>
            /// Null, strings, enums, types and reflection objects are written by value and never
            /// get an object id, so one string referenced twice is written twice.
            /// </summary>
            public void WriteValue( object value )
            {
                switch ( value )
                {
                    case null:
                        this.WriteTag( Tag.Null );
                        return;

                    case string s:
                        this.WriteTag( Tag.String );
                        this.writer.Write( s );
                        return;

                    // An enum is written as its type followed by its value widened to a long; a
                    // value 3 of a byte-based enum goes out as the long 3. ReadValue rebuilds it
                    // with Enum.ToObject.
                    case Enum e:
                        this.WriteTag( Tag.Enum );
                        this.WriteType( e.GetType() );
                        this.writer.Write( System.Convert.ToInt64( e, System.Globalization.CultureInfo.InvariantCulture ) );
                        return;

                    case Type t:
                        this.WriteTag( Tag.Type );
                        this.WriteType( t );
                        return;

                    // Type derives from MemberInfo, so the Type case must stay above this one.
                    case MemberInfo member:
                        this.WriteMember( member );
                        return;

                    // Written as its owning method or constructor, under that member's own tag,
                    // followed by the position. The return parameter has position -1.
                    case ParameterInfo parameter:
                        this.WriteTag( Tag.Parameter );
                        this.WriteMember( parameter.Member );
                        this.writer.Write( parameter.Position );
                        return;

                    case LocationInfo location:
                        this.WriteTag( Tag.Location );
                        this.WriteValue( location.UnderlyingReflectionObject );
                        return;
                }

                if ( this.TryWritePrimitive( value ) )
                    return;

                Type type = value.GetType();

                // Value types get no id and are written in full at each occurrence. ReadStruct
                // does not register them either.
                if ( !type.IsValueType )
                {
                    // A repeat occurrence writes only the id. For a list that holds the same
                    // object twice, the object is written in full at the first position and as a
                    // Reference with its id at the second.
                    if ( this.objectIds.TryGetValue( value, out int id ) )
                    {
                        this.WriteTag( Tag.Reference );
                        this.writer.Write( id );
                        return;
                    }

                    // The id is taken before the contents are written, so a cycle that leads back
                    // here while the contents are being written comes out as a Reference. The id
                    // is the count before adding: the first object gets 0, the second gets 1.
                    this.objectIds.Add( value, this.objectIds.Count );
                }

                if ( value is Array array )
                {
                    if ( array.Rank != 1 )
                        throw new PortableSerializationException( "Only single-dimension arrays can be serialized." );

                    this.WriteTag( Tag.Array );
                    // The element type is written once. Each element carries its own tag, so an
                    // object[] can hold mixed values.
                    this.WriteType( type.GetElementType() );
                    this.writer.Write( array.Length );

                    foreach ( object item in array )
                    {
                        this.WriteValue( item );
                    }

                    return;
                }

                ISerializer serializer = GetSerializer( type );
                ( value as ISerializationCallback )?.OnSerializing();

                ArgumentsCollection constructorArguments = new ArgumentsCollection();
                ArgumentsCollection initializationArguments = new ArgumentsCollection();
                // The serializer fills both argument sets before anything is written, so the tag
                // and type below still come ahead of the arguments in the stream.
                serializer.SerializeObject( value, constructorArguments, initializationArguments );

                this.WriteTag( type.IsValueType ? Tag.Struct : Tag.Object );
                this.WriteType( type );
                this.WriteArguments( constructorArguments );

                // For a value type, only the constructor arguments are written. ReadStruct
                // rebuilds the value from CreateInstance alone, so anything the serializer put in
                // the initialization arguments is dropped.
                if ( !type.IsValueType )
                    this.WriteArguments( initializationArguments );
            }

            /// <summary>
            /// Writes a primitive, decimal, DateTime, TimeSpan or Guid after its tag and returns
            /// true; any other value returns false. Each case has a matching case in ReadValue that
            /// reads the same width.
            /// </summary>
            private bool TryWritePrimitive( object value )
            {
                switch ( value )
                {
                    case bool v:
                        this.WriteTag( Tag.Boolean );
                        this.writer.Write( v );
                        return true;
                    case char v:
                        this.WriteTag( Tag.Char );
                        this.writer.Write( (ushort) v );
                        return true;
                    case sbyte v:
                        this.WriteTag( Tag.SByte );
                        this.writer.Write( v );
                        return true;
                    case byte v:
                        this.WriteTag( Tag.Byte );
                        this.writer.Write( v );
                        return true;
                    case short v:
                        this.WriteTag( Tag.Int16 );
                        this.writer.Write( v );
                        return true;
                    case ushort v:
                        this.WriteTag( Tag.UInt16 );
                        this.writer.Write( v );
                        return true;
                    case int v:
                        this.WriteTag( Tag.Int32 );
                        this.writer.Write( v );
                        return true;
                    case uint v:
                        this.WriteTag( Tag.UInt32 );
                        this.writer.Write( v );
                        return true;
                    case long v:
                        this.WriteTag( Tag.Int64 );
                        this.writer.Write( v );
                        return true;
                    case ulong v:
                        this.WriteTag( Tag.UInt64 );
                        this.writer.Write( v );
                        return true;
                    case float v:
                        this.WriteTag( Tag.Single );
                        this.writer.Write( v );
                        return true;
                    case double v:
                        this.WriteTag( Tag.Double );
                        this.writer.Write( v );
                        return true;
                    case decimal v:
                        this.WriteTag( Tag.Decimal );
                        this.writer.Write( v );
                        return true;
                    case DateTime v:
                        this.WriteTag( Tag.DateTime );
                        this.writer.Write( v.ToBinary() );
                        return true;
                    case TimeSpan v:
                        this.WriteTag( Tag.TimeSpan );
                        this.writer.Write( v.Ticks );
                        return true;
                    case Guid v:
                        this.WriteTag( Tag.Guid );
                        // ToByteArray gives 16 bytes, which is the count ReadValue reads back.
                        this.writer.Write( v.ToByteArray() );
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// A member is written as its declaring type plus what identifies it within that type.
            /// Fields, properties and events use their name. Methods use their name and signature.
            /// Constructors use the static flag and their signature instead of a name.
            /// </summary>
            private void WriteMember( MemberInfo member )
            {
                switch ( member )
                {
                    case ConstructorInfo constructor:
                        this.WriteTag( Tag.Constructor );
                        this.WriteType( constructor.DeclaringType );
                        this.writer.Write( constructor.IsStatic );
                        this.WriteParameterTypes( constructor );
                        return;

                    case MethodInfo method:
                        this.WriteTag( Tag.Method );
                        this.WriteType( method.DeclaringType );
                        this.writer.Write( method.Name );
                        this.WriteParameterTypes( method );
                        return;

                    case FieldInfo field:
                        this.WriteTag( Tag.Field );
                        this.WriteType( field.DeclaringType );
                        this.writer.Write( field.Name );
                        return;

                    case PropertyInfo property:
                        this.WriteTag( Tag.Property );
                        this.WriteType( property.DeclaringType );
                        this.writer.Write( property.Name );
                        return;

                    case EventInfo @event:
                        this.WriteTag( Tag.Event );
                        this.WriteType( @event.DeclaringType );
                        this.writer.Write( @event.Name );
                        return;

                    default:
                        throw new PortableSerializationException( $"Cannot serialize the reflection object {member}." );
                }
            }

            /// <summary>
            /// Writes the generic arguments, then the parameter types of the generic method
            /// definition as text. For M&lt;T&gt;(T x) closed over int, it writes one argument,
            /// int, and the parameter text "T", which matches the definition that FindMethod
            /// compares against.
            /// </summary>
            private void WriteParameterTypes( MethodBase method )
            {
                // Generic methods are written as their definition with their arguments.
                Type[] genericArguments = method.IsGenericMethod ? method.GetGenericArguments() : Type.EmptyTypes;
                MethodBase definition = method is MethodInfo methodInfo && method.IsGenericMethod ? methodInfo.GetGenericMethodDefinition() : method;
                ParameterInfo[] parameters = definition.GetParameters();

                this.writer.Write( genericArguments.Length );

                foreach ( Type argument in genericArguments )
                {
                    this.WriteType( argument );
                }

                this.writer.Write( parameters.Length );

                foreach ( ParameterInfo parameter in parameters )
                {
                    // Parameter types go out as Type.ToString() text rather than through
                    // WriteType, so they add nothing to the type table.
                    this.writer.Write( parameter.ParameterType.ToString() );
                }
            }

            /// <summary>
            /// Writes the entry count. For each entry it then writes the name, a flag telling
            /// whether a scope follows, the scope if there is one, and the value.
            /// </summary>
            private void WriteArguments( ArgumentsCollection arguments )
            {
                this.writer.Write( arguments.Entries.Count );

                foreach ( ArgumentsCollection.Entry entry in arguments.Entries )
                {
                    this.writer.Write( entry.Name );
                    this.writer.Write( entry.Scope != null );

                    if ( entry.Scope != null )
                        this.writer.Write( entry.Scope );

                    this.WriteValue( entry.Value );
                }
            }

            /// <summary>
            /// A type is written in the first form that applies: back-reference, array, constructed
            /// generic type, metadata index, or binder name. The type's own id is taken after its
            /// parts, so when List&lt;int&gt; is first met, List&lt;&gt; gets 0, int gets 1 and
            /// List&lt;int&gt; gets 2. ReadType fills its table in the same order.
            /// </summary>
            private void WriteType( Type type )
            {
                if ( this.typeIds.TryGetValue( type, out int id ) )
                {
                    this.writer.Write( (byte) TypeTag.Reference );
                    this.writer.Write( id );
                    return;
                }

                if ( type.IsArray )
                {
                    this.writer.Write( (byte) TypeTag.Array );
                    this.WriteType( type.GetElementType() );
                }
                else if ( type.IsGenericType && !type.IsGenericTypeDefinition )
                {
                    this.writer.Write( (byte) TypeTag.GenericInstance );
                    this.WriteType( type.GetGenericTypeDefinition() );
                    Type[] arguments = type.GetGenericArguments();
                    this.writer.Write( arguments.Length );

                    foreach ( Type argument in arguments )
                    {
                        this.WriteType( argument );
                    }
                }
                else if ( this.formatter.MetadataEmitter != null && this.formatter.MetadataEmitter.GetMetadataIndex( type ) is int index && index >= 0 )
                {
                    this.writer.Write( (byte) TypeTag.Metadata );
                    this.writer.Write( index );
                }
                else
                {
                    this.formatter.Binder.BindToName( type, out string typeName, out string assemblyName );
                    this.writer.Write( (byte) TypeTag.Named );
                    this.writer.Write( typeName );
                    this.writer.Write( assemblyName );
                }

                this.typeIds.Add( type, this.typeIds.Count );
            }

            private void WriteTag( Tag tag ) => this.writer.Write( (byte) tag );
        }

        /// <summary>
        /// Mirrors GraphWriter. objects is indexed by the writer's object ids and types by its type
        /// ids, and both must grow in exactly the writer's order.
        /// </summary>
        private sealed class GraphReader
        {
            /// <summary>
            /// Placeholder for an object whose id is already reserved but whose instance is not
            /// created yet. ReadReference refuses to return it.
            /// </summary>
            private static readonly object NotCreated = new object();

            private readonly PortableFormatter formatter;
            private readonly BinaryReader reader;
            private readonly List<object> objects = new List<object>();
            private readonly List<Type> types = new List<Type>();
            /// <summary>
            /// Holds objects and structs that implement the callback, in the order their reading
            /// finished. A nested object finishes before the object that holds it.
            /// </summary>
            private readonly List<ISerializationCallback> callbacks = new List<ISerializationCallback>();

            public GraphReader( PortableFormatter formatter, BinaryReader reader )
            {
                this.formatter = formatter;
                this.reader = reader;
            }

            public void CompleteDeserialization()
            {
                foreach ( ISerializationCallback callback in this.callbacks )
                {
                    callback.OnDeserialized();
                }
            }

            public object ReadValue()
            {
                Tag tag = (Tag) this.reader.ReadByte();

                switch ( tag )
                {
                    case Tag.Null:
                        return null;
                    case Tag.Boolean:
                        return this.reader.ReadBoolean();
                    case Tag.Char:
                        return (char) this.reader.ReadUInt16();
                    case Tag.SByte:
                        return this.reader.ReadSByte();
                    case Tag.Byte:
                        return this.reader.ReadByte();
                    case Tag.Int16:
                        return this.reader.ReadInt16();
                    case Tag.UInt16:
                        return this.reader.ReadUInt16();
                    case Tag.Int32:
                        return this.reader.ReadInt32();
                    case Tag.UInt32:
                        return this.reader.ReadUInt32();
                    case Tag.Int64:
                        return this.reader.ReadInt64();
                    case Tag.UInt64:
                        return this.reader.ReadUInt64();
                    case Tag.Single:
                        return this.reader.ReadSingle();
                    case Tag.Double:
                        return this.reader.ReadDouble();
                    case Tag.Decimal:
                        return this.reader.ReadDecimal();
                    case Tag.String:
                        return this.reader.ReadString();
                    case Tag.DateTime:
                        return DateTime.FromBinary( this.reader.ReadInt64() );
                    case Tag.TimeSpan:
                        return new TimeSpan( this.reader.ReadInt64() );
                    case Tag.Guid:
                        return new Guid( this.reader.ReadBytes( 16 ) );
                    case Tag.Enum:
                        return Enum.ToObject( this.ReadType(), this.reader.ReadInt64() );
                    case Tag.Type:
                        return this.ReadType();
                    case Tag.Reference:
                        return this.ReadReference();
                    case Tag.Array:
                        return this.ReadArray();
                    case Tag.Object:
                        return this.ReadObject();
                    case Tag.Struct:
                        return this.ReadStruct();
                    case Tag.Method:
                    case Tag.Constructor:
                    case Tag.Field:
                    case Tag.Property:
                    case Tag.Event:
                        return this.ReadMember( tag );
                    case Tag.Parameter:
                        MethodBase method = (MethodBase) this.ReadMember( (Tag) this.reader.ReadByte() );
                        int position = this.reader.ReadInt32();
                        // Position -1 is the return parameter, which only a MethodInfo has.
                        return position < 0 ? ( (MethodInfo) method ).ReturnParameter : method.GetParameters()[position];
                    case Tag.Location:
                        // The wrapped object is read as an ordinary value. Only a field, property
                        // or parameter is accepted.
                        switch ( this.ReadValue() )
                        {
                            case FieldInfo field:
                                return new LocationInfo( field );
                            case PropertyInfo property:
                                return new LocationInfo( property );
                            case ParameterInfo parameter:
                                return new LocationInfo( parameter );
                            default:
                                throw new PortableSerializationException( "Invalid location in the stream." );
                        }

                    default:
                        throw new PortableSerializationException( $"Invalid tag {(byte) tag} in the stream." );
                }
            }

            /// <summary>
            /// Resolves an id to an object that is already registered. An id that still holds the
            /// placeholder belongs to an object still being created, which happens only when its
            /// own constructor arguments lead back to it.
            /// </summary>
            private object ReadReference()
            {
                int id = this.reader.ReadInt32();

                if ( id < 0 || id >= this.objects.Count )
                    throw new PortableSerializationException( $"Invalid object reference {id} in the stream." );

                object value = this.objects[id];

                if ( value == NotCreated )
                    throw new PortableSerializationException( "An object refers to itself through the constructor arguments of its serializer." );

                return value;
            }

            private object ReadArray()
            {
                // The id is reserved before any contents are read, just as the writer assigned it.
                // The array replaces the placeholder once it exists, so elements that refer back
                // to it find the array.
                int id = this.objects.Count;
                this.objects.Add( NotCreated );
                Type elementType = this.ReadType();
                Array array = Array.CreateInstance( elementType, this.reader.ReadInt32() );
                this.objects[id] = array;

                for ( int i = 0; i < array.Length; i++ )
                {
                    array.SetValue( ConvertElement( this.ReadValue(), elementType ), i );
                }

                return array;
            }

            /// <summary>
            /// Rebuilds a reference object in two steps: CreateInstance with the constructor
            /// arguments, then registration under its id, then DeserializeFields with the
            /// initialization arguments. Values in the initialization arguments that refer back to
            /// the object get the instance. Values in the constructor arguments that do so hit the
            /// placeholder and throw.
            /// </summary>
            private object ReadObject()
            {
                int id = this.objects.Count;
                this.objects.Add( NotCreated );
                Type type = this.ReadType();
                ISerializer serializer = GetSerializer( type );

                object obj = serializer.CreateInstance( type, this.ReadArguments() );
                this.objects[id] = obj;
                // DeserializeFields takes the object by reference and may replace it, so the id is
                // stored again afterwards for any later references.
                serializer.DeserializeFields( ref obj, this.ReadArguments() );
                this.objects[id] = obj;

                if ( obj is ISerializationCallback callback )
                    this.callbacks.Add( callback );

                return obj;
            }

            /// <summary>
            /// A struct gets no id. It is built by CreateInstance from the single argument set the
            /// writer puts out for value types.
            /// </summary>
            private object ReadStruct()
            {
                Type type = this.ReadType();
                object value = GetSerializer( type ).CreateInstance( type, this.ReadArguments() );

                if ( value is ISerializationCallback callback )
                    this.callbacks.Add( callback );

                return value;
            }

            /// <summary>
            /// Each entry's value may be a whole nested object, read depth first before the next
            /// entry.
            /// </summary>
            private ArgumentsCollection ReadArguments()
            {
                ArgumentsCollection arguments = new ArgumentsCollection();
                int count = this.reader.ReadInt32();

                for ( int i = 0; i < count; i++ )
                {
                    string name = this.reader.ReadString();
                    string scope = this.reader.ReadBoolean() ? this.reader.ReadString() : null;
                    arguments.SetValue( name, this.ReadValue(), scope );
                }

                return arguments;
            }

            /// <summary>
            /// Reads the declaring type, then whatever identifies the member, in the writer's
            /// order. DeclaredOnly limits the search to members the type declares itself, which
            /// matches the DeclaringType that was written. A member that is not found throws.
            /// </summary>
            private object ReadMember( Tag tag )
            {
                Type declaringType = this.ReadType();
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static |
                                         BindingFlags.DeclaredOnly;
                MemberInfo member;

                switch ( tag )
                {
                    case Tag.Constructor:
                        bool isStatic = this.reader.ReadBoolean();
                        // The candidate query is lazy. FindMethod reads the signature from the
                        // stream before it runs the query.
                        member = this.FindMethod( declaringType.GetConstructors( all ).Where( c => c.IsStatic == isStatic ) );
                        break;

                    case Tag.Method:
                        string name = this.reader.ReadString();
                        member = this.FindMethod( declaringType.GetMethods( all ).Where( m => m.Name == name ) );
                        break;

                    case Tag.Field:
                        member = declaringType.GetField( this.reader.ReadString(), all );
                        break;

                    case Tag.Property:
                        member = declaringType.GetProperty( this.reader.ReadString(), all );
                        break;

                    case Tag.Event:
                        member = declaringType.GetEvent( this.reader.ReadString(), all );
                        break;

                    default:
                        throw new PortableSerializationException( $"Invalid tag {(byte) tag} in the stream." );
                }

                return member ?? throw new PortableSerializationException( $"Cannot find a member of {declaringType} read from the stream." );
            }

            /// <summary>
            /// Reads the generic arguments and the parameter type text before testing any
            /// candidate, so the stream stays in step even when nothing matches. A candidate must
            /// agree on whether it is generic and on its generic arity, and its parameter texts
            /// must equal the written ones in order. The first match is returned, closed over the
            /// generic arguments if there are any; with no match the result is null.
            /// </summary>
            private MethodBase FindMethod( IEnumerable<MethodBase> candidates )
            {
                Type[] genericArguments = new Type[this.reader.ReadInt32()];

                for ( int i = 0; i < genericArguments.Length; i++ )
                {
                    genericArguments[i] = this.ReadType();
                }

                string[] parameterTypes = new string[this.reader.ReadInt32()];

                for ( int i = 0; i < parameterTypes.Length; i++ )
                {
                    parameterTypes[i] = this.reader.ReadString();
                }

                foreach ( MethodBase candidate in candidates )
                {
                    if ( candidate.IsGenericMethodDefinition != genericArguments.Length > 0 ||
                         ( candidate.IsGenericMethodDefinition && candidate.GetGenericArguments().Length != genericArguments.Length ) )
                        continue;

                    if ( candidate.GetParameters().Select( p => p.ParameterType.ToString() ).SequenceEqual( parameterTypes ) )
                        return genericArguments.Length > 0 ? ( (MethodInfo) candidate ).MakeGenericMethod( genericArguments ) : candidate;
                }

                return null;
            }

            /// <summary>
            /// Mirrors WriteType. A type joins the table only after its parts, so the ids follow
            /// the writer's numbering. A Reference returns at once and adds nothing.
            /// </summary>
            private Type ReadType()
            {
                TypeTag tag = (TypeTag) this.reader.ReadByte();
                Type type;

                switch ( tag )
                {
                    case TypeTag.Reference:
                        return this.types[this.reader.ReadInt32()];

                    case TypeTag.Array:
                        type = this.ReadType().MakeArrayType();
                        break;

                    case TypeTag.GenericInstance:
                        Type definition = this.ReadType();
                        Type[] arguments = new Type[this.reader.ReadInt32()];

                        for ( int i = 0; i < arguments.Length; i++ )
                        {
                            arguments[i] = this.ReadType();
                        }

                        type = definition.MakeGenericType( arguments );
                        break;

                    case TypeTag.Metadata:
                        int index = this.reader.ReadInt32();

                        if ( this.formatter.MetadataDispenser == null )
                            throw new PortableSerializationException( "The stream refers to metadata, but the formatter has no metadata dispenser." );

                        type = (Type) this.formatter.MetadataDispenser.GetMetadata( index );
                        break;

                    case TypeTag.Named:
                        string typeName = this.reader.ReadString();
                        string assemblyName = this.reader.ReadString();
                        type = this.formatter.Binder.BindToType( typeName, assemblyName ) ??
                               throw new PortableSerializationException( $"Cannot find the type {typeName}, {assemblyName}." );
                        break;

                    default:
                        throw new PortableSerializationException( $"Invalid type tag {(byte) tag} in the stream." );
                }

                this.types.Add( type );
                return type;
            }

            /// <summary>
            /// Null values and values already of the element type pass through unchanged. For an
            /// enum element type, other values go through Enum.ToObject. Anything else is passed to
            /// SetValue as it is.
            /// </summary>
            private static object ConvertElement( object value, Type elementType )
            {
                if ( value == null || elementType.IsInstanceOfType( value ) )
                    return value;

                return elementType.IsEnum ? Enum.ToObject( elementType, value ) : value;
            }
        }

        /// <summary>
        /// Uses identity for equality and the runtime identity hash for hashing, so objects that
        /// override Equals or GetHashCode are still told apart.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            /// <summary>
            /// new hides the static object.Equals(object, object). This instance method is the one
            /// that the interface uses.
            /// </summary>
            public new bool Equals( object x, object y ) => ReferenceEquals( x, y );

            public int GetHashCode( object obj ) => RuntimeHelpers.GetHashCode( obj );
        }
    }
}
