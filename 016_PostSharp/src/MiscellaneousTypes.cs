/// <summary>
/// Declares data-only value types, two generic delegates, a service interface, and a COM-imported
/// interface that hands strings, raw buffers, spans and int tables to a native object. None of the
/// structs declares a method or constructor. An instance therefore starts with zero in every number
/// field and null in every array and string field until a caller assigns them. Declaration order
/// matters in two places: the methods of ISymbolWriter, which fix their native vtable slots, and
/// the fields of the Pack = 1 structs, which fix byte offsets.
/// </summary>
internal struct ImageHeader
{
    internal uint Width;
    internal uint Height;
    internal uint Stride;
    internal byte Depth;
    internal byte Channels;
    internal ushort Flags;
    internal uint Offset;
    internal int Version;
}

/// <summary>
/// Holds two ten-byte Signature values inline, so a ColorPair is twenty bytes of plain bytes with
/// no references to follow.
/// </summary>
internal struct ColorPair
{
    internal Signature Primary;
    internal Signature Secondary;
}

/// <summary>
/// Under the default sequential layout this takes 16 bytes: Line at offset 0, Column at 4, two
/// bytes of padding, Length at 8, Kind at 12, and three bytes of tail padding that keep the size a
/// multiple of the four-byte alignment.
/// </summary>
internal struct RecordLocation
{
    internal int Line;
    internal ushort Column;
    internal int Length;
    internal byte Kind;
}

/// <summary>
/// Takes 12 bytes in sequential layout: Address at 0, Ordinal at 4, two bytes of padding, then
/// Token at 8. ClassInfo stores these inline in its Entries array.
/// </summary>
internal struct IndexEntry
{
    internal uint Address;
    internal ushort Ordinal;
    internal uint Token;
}

/// <summary>
/// The GUID below binds this COM interface to the native object. Because it derives from IUnknown
/// only, each method maps to a vtable slot in declaration order, after the three IUnknown slots.
/// Adding, removing or reordering members shifts every later call to a different native function.
/// SuppressUnmanagedCodeSecurity skips the permission stack walk on calls through it on runtimes
/// that perform one.
/// </summary>
[global::System.Runtime.InteropServices.ComImport]
[global::System.Security.SuppressUnmanagedCodeSecurity]
[global::System.Runtime.InteropServices.Guid("0B97726E-9E6D-4f05-9A26-424022093CAA")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
internal interface ISymbolWriter
{
    /// <summary>
    /// The string goes out as a pointer to a null-terminated UTF-16 copy, and the three Guid values
    /// are passed by address. The returned interface pointer is wrapped as INativeInterface, the
    /// type that DefineSpan and DefineLineTable accept back.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
    INativeInterface CreateWriter([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name, [global::System.Runtime.InteropServices.In] ref global::System.Guid first, [global::System.Runtime.InteropServices.In] ref global::System.Guid second, [global::System.Runtime.InteropServices.In] ref global::System.Guid third);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetOptions([global::System.Runtime.InteropServices.In] int value);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetLevel([global::System.Runtime.InteropServices.In] int value);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void Initialize();

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    int GetCount([global::System.Runtime.InteropServices.In] int value);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetFlags([global::System.Runtime.InteropServices.In] int value);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetPosition([global::System.Runtime.InteropServices.In] int first, [global::System.Runtime.InteropServices.In] int second, [global::System.Runtime.InteropServices.In] int third);

    /// <summary>
    /// data is a raw byte* that the marshaller passes through untouched. The memory it points to
    /// has to stay pinned or unmanaged for the whole call, and only the caller matches it against
    /// size and length.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    unsafe void DefineDocumentData([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name, [global::System.Runtime.InteropServices.In] uint offset, [global::System.Runtime.InteropServices.In] uint size, [global::System.Runtime.InteropServices.In] byte* data, [global::System.Runtime.InteropServices.In] uint length, [global::System.Runtime.InteropServices.In] int startLine, [global::System.Runtime.InteropServices.In] int startColumn, [global::System.Runtime.InteropServices.In] int endLine, [global::System.Runtime.InteropServices.In] int endColumn, [global::System.Runtime.InteropServices.In] int flags);

    /// <summary>
    /// name is a ref ushort, so the native side receives only the address of that one ushort and no
    /// length. DefineSequence, DefineLocal, ReadSignature, RegisterImport and DefineConstant pass
    /// their name-like parameters the same way.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void OpenScope([global::System.Runtime.InteropServices.In] ref ushort name, [global::System.Runtime.InteropServices.In] uint value1, [global::System.Runtime.InteropServices.In] uint value2, [global::System.Runtime.InteropServices.In] uint value3, [global::System.Runtime.InteropServices.In] uint value4, [global::System.Runtime.InteropServices.In] uint value5, [global::System.Runtime.InteropServices.In] uint value6);

    /// <summary>
    /// signature is passed by address only, like name, so signatureLength is the sole count the
    /// native side receives for it.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void DefineSequence([global::System.Runtime.InteropServices.In] uint token, [global::System.Runtime.InteropServices.In] ref ushort name, [global::System.Runtime.InteropServices.In] uint attributes, [global::System.Runtime.InteropServices.In] uint signatureLength, [global::System.Runtime.InteropServices.In] ref byte signature, [global::System.Runtime.InteropServices.In] uint value1, [global::System.Runtime.InteropServices.In] uint value2, [global::System.Runtime.InteropServices.In] uint value3, [global::System.Runtime.InteropServices.In] uint value4);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void DefineLocal([global::System.Runtime.InteropServices.In] ref ushort name, [global::System.Runtime.InteropServices.In] uint attributes, [global::System.Runtime.InteropServices.In] uint signatureLength, [global::System.Runtime.InteropServices.In] ref byte signature, [global::System.Runtime.InteropServices.In] uint value1, [global::System.Runtime.InteropServices.In] uint value2, [global::System.Runtime.InteropServices.In] uint value3, [global::System.Runtime.InteropServices.In] uint value4);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void CloseScope();

    /// <summary>
    /// Like DefineDocumentData, this sends length next to an unmarshalled byte* data, so the count
    /// and the buffer agree only if the caller makes them agree.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    unsafe void WriteBlob([global::System.Runtime.InteropServices.In] uint parent, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name, [global::System.Runtime.InteropServices.In] uint length, [global::System.Runtime.InteropServices.In] byte* data);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void ReadSignature([global::System.Runtime.InteropServices.In] ref ushort value);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void Commit();

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetUserString([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string value);

    /// <summary>
    /// Each end of the span is an interface plus a line and a column, so a span can start and end
    /// in different INativeInterface objects, for example ones returned by CreateWriter.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void DefineSpan([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)] INativeInterface startDocument, [global::System.Runtime.InteropServices.In] uint startLine, [global::System.Runtime.InteropServices.In] uint startColumn, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)] INativeInterface endDocument, [global::System.Runtime.InteropServices.In] uint endLine, [global::System.Runtime.InteropServices.In] uint endColumn);

    /// <summary>
    /// stream is pointer-sized (nint): 4 bytes in a 32-bit process and 8 in a 64-bit one.
    /// RegisterImport takes the same kind of value but passes its build flag as an int rather than
    /// a bool.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetAttribute([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)] object target, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name, [global::System.Runtime.InteropServices.In] nint stream, [global::System.Runtime.InteropServices.In] bool fullBuild);

    /// <summary>
    /// header is marked In and Out, so the native side may both read and fill the NativeBuffer2 it
    /// points to. length comes back through out. data is a raw pointer into caller-owned memory,
    /// and size is the only other number passed in with it.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    unsafe void ReadBuffer([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.Out] NativeBuffer2* header, [global::System.Runtime.InteropServices.In] uint size, out uint length, [global::System.Runtime.InteropServices.Out] byte* data);

    /// <summary>
    /// Each int array crosses as a pointer to its first element with no length attached, so count
    /// is the only length the native side is given. For a three-entry table, count is 3, while
    /// offsets, lines, columns, endLines and endColumns are each passed by address alone.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void DefineLineTable([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)] INativeInterface document, [global::System.Runtime.InteropServices.In] int count, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray)] int[] offsets, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray)] int[] lines, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray)] int[] columns, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray)] int[] endLines, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray)] int[] endColumns);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetLineOffset([global::System.Runtime.InteropServices.In] uint first, [global::System.Runtime.InteropServices.In] uint second);

    /// <summary>
    /// emitter is marshalled as a raw IUnknown pointer. fileName and finalPath follow the
    /// by-address ushort convention, and fullBuild is a plain int here.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void RegisterImport([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.IUnknown)] object emitter, [global::System.Runtime.InteropServices.In] ref ushort fileName, [global::System.Runtime.InteropServices.In] nint stream, [global::System.Runtime.InteropServices.In] int fullBuild, [global::System.Runtime.InteropServices.In] ref ushort finalPath);

    /// <summary>
    /// UnmanagedType.Struct on an object parameter makes the marshaller convert value to a VARIANT
    /// before the call. The runtime type of value decides the VARIANT type, for example VT_I4 for a
    /// boxed int.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void DefineConstant([global::System.Runtime.InteropServices.In] ref ushort name, [global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Struct)] object value, [global::System.Runtime.InteropServices.In] uint signatureLength, [global::System.Runtime.InteropServices.In] ref byte signature);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void Finish();

    /// <summary>
    /// The last three members carry no In attributes on their parameters. By-value arguments are
    /// input-only anyway, so their marshalling is the same as that of the members above.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void DefineSourceDocument([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name, uint value1, uint value2, uint value3, int value4, int value5, int value6, int value7, int value8);

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void DefineNamespace([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name, uint value1, uint value2, uint value3, uint value4, uint value5, uint value6);

    /// <summary>
    /// value has no MarshalAs, and an object parameter on a COM interface is marshalled as a
    /// VARIANT by default. That is the same form DefineConstant requests explicitly.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void SetSymbolAttribute([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name, object value, uint flags);
}

internal interface IProjectResourceProvider2
    : global::PostSharp.Extensibility.IService
{
    global::PostSharp.Extensibility.ProjectResource
    CreateResource(string first, string second, string third);
}

/// <summary>
/// Payload and Label are references, so copying a SectionHeader2 copies only the array reference,
/// and both copies then share one byte array. Nothing in the type ties Size to Payload.Length.
/// </summary>
internal struct SectionHeader2
{
    internal ushort Kind;
    internal ushort Revision;
    internal uint Size;
    internal byte[] Payload;
    internal string Label;
}

/// <summary>
/// Wraps one byte array. default(DataBlock).Data is null, so readers see null rather than an empty
/// array until the field is set.
/// </summary>
internal struct DataBlock
{
    internal byte[] Data;
}

internal struct NamedValue
{
    internal uint Id;
    internal string Name;
}

internal struct Dimensions
{
    internal ushort Rows;
    internal ushort Columns;
}

/// <summary>
/// Uses ten separate byte fields rather than an array, so the value is ten bytes stored inline with
/// no heap allocation, and it is copied whole on every assignment.
/// </summary>
internal struct Signature
{
    internal byte Part0;
    internal byte Part1;
    internal byte Part2;
    internal byte Part3;
    internal byte Part4;
    internal byte Part5;
    internal byte Part6;
    internal byte Part7;
    internal byte Part8;
    internal byte Part9;
}

/// <summary>
/// Container declares no fields of its own. It only scopes the nested Slot2 type, so a Container
/// value carries no data.
/// </summary>
internal struct Container
{
    internal struct Slot2
    {
        internal uint Offset;
        internal SlotValue Value;
    }
}

/// <summary>
/// Holds eight uint fields, a ushort, a byte and a string. The string makes the struct hold a
/// reference, so it cannot be copied to native memory as raw bytes without marshalling.
/// </summary>
internal struct ModuleInfo
{
    internal uint Checksum;
    internal uint Timestamp;
    internal uint Size;
    internal uint Capacity;
    internal uint BaseAddress;
    internal uint Limit;
    internal uint Mask;
    internal uint Hash;
    internal ushort Format;
    internal byte Kind;
    internal string Title;
}

/// <summary>
/// Count starts at 0 and is signed. In an unchecked context, an increment past int.MaxValue wraps
/// to int.MinValue.
/// </summary>
internal struct Counter
{
    internal int Count;
}

internal struct Point16
{
    internal ushort X;
    internal ushort Y;
}

/// <summary>
/// Length and Bytes are independent fields, and nothing in the type keeps Length equal to
/// Bytes.Length.
/// </summary>
internal struct DataRecord
{
    internal uint Length;
    internal byte[] Bytes;
}

internal struct CharBuffer
{
    internal char[] Chars;
}

/// <summary>
/// Takes generic type arguments and generic method arguments as two separate arrays, plus
/// BindingOptions, and returns a T.
/// </summary>
internal delegate T
BindingResolver<T>(global::System.Type[] genericTypeArguments, global::System.Type[]
genericMethodArguments, global::PostSharp.Sdk.CodeModel.BindingOptions options);

internal struct TypeRecord
{
    internal uint Start;
    internal uint End;
    internal ushort Kind;
    internal string Name;
}

/// <summary>
/// Entries stores IndexEntry values inline in the array, 12 bytes each in sequential layout. A
/// default ClassInfo has Entries set to null.
/// </summary>
internal struct ClassInfo
{
    internal uint Id;
    internal uint Version;
    internal ushort Flags;
    internal IndexEntry[] Entries;
}

/// <summary>
/// Total is a uint while Indices.Length is an int, so comparing the two needs a cast. Nothing here
/// keeps them equal.
/// </summary>
internal struct TableInfo
{
    internal ushort First;
    internal ushort Second;
    internal uint Total;
    internal uint[] Indices;
}

internal struct ResourceEntry2
{
    internal uint Position;
    internal uint Span;
    internal ushort Category;
    internal string Text;
}

internal struct Relation
{
    internal RelationTarget Target;
    internal byte Weight;
}

internal struct Pair8
{
    internal byte Low;
    internal byte High;
}

/// <summary>
/// Three uints and a ushort fill 14 bytes. With four-byte alignment the sequential size rounds up
/// to 16, so the last two bytes are padding.
/// </summary>
internal struct Header3
{
    internal uint Left;
    internal uint Top;
    internal uint Right;
    internal ushort Bottom;
}

internal struct NamedRecord
{
    internal ushort Priority;
    internal uint Size;
    internal byte[] Content;
    internal string Caption;
}

/// <summary>
/// Differs from BindingResolver in taking only BindingOptions, with no generic argument arrays.
/// </summary>
internal delegate T
BindingFactory2<T>(global::PostSharp.Sdk.CodeModel.BindingOptions options);

/// <summary>
/// Pack = 1 removes padding between the sixteen PackedEntry fields. Entry1 sits at offset 0, and
/// each later entry starts exactly one PackedEntry size after the previous one. With 8-byte
/// entries, Entry16 would start at 120 and the table would span 128 bytes. Reordering the fields
/// changes every offset after the moved one.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.@Sequential, Pack = 1)]
internal struct PackedTable
{
    public PackedEntry Entry1;
    public PackedEntry Entry2;
    public PackedEntry Entry3;
    public PackedEntry Entry4;
    public PackedEntry Entry5;
    public PackedEntry Entry6;
    public PackedEntry Entry7;
    public PackedEntry Entry8;
    public PackedEntry Entry9;
    public PackedEntry Entry10;
    public PackedEntry Entry11;
    public PackedEntry Entry12;
    public PackedEntry Entry13;
    public PackedEntry Entry14;
    public PackedEntry Entry15;
    public PackedEntry Entry16;
}

/// <summary>
/// Two uints under Pack = 1 put Minimum at offset 0 and Maximum at 4, 8 bytes in all, the same
/// result natural alignment gives. Nothing in the type keeps Minimum at or below Maximum.
/// </summary>
[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.@Sequential, Pack = 1)]
internal struct Interval
{
    public uint Minimum;
    public uint Maximum;
}

/// <summary>
/// Size and Data.Length are independent, as in DataRecord, and copies of the struct share the same
/// Data array.
/// </summary>
internal struct BlobRecord
{
    internal uint Size;
    internal ushort Flags;
    internal byte[] Data;
}

/// <summary>
/// Twelve uint fields take 48 bytes before LanguageId, Kind and Mode. The trailing string makes the
/// struct non-blittable.
/// </summary>
internal struct AssemblyInfo
{
    internal uint Version;
    internal uint Major;
    internal uint Minor;
    internal uint Build;
    internal uint Revision;
    internal uint Alignment;
    internal uint Reserved1;
    internal uint Reserved2;
    internal uint Reserved3;
    internal uint Reserved4;
    internal uint Reserved5;
    internal uint Reserved6;
    internal ushort LanguageId;
    internal byte Kind;
    internal byte Mode;
    internal string Title;
}

internal struct Flags
{
    internal ushort Code;
    internal uint Value;
}

internal struct ValueLayout
{
    internal uint Identifier;
    internal int Left;
    internal int Right;
    internal int Depth;
}

internal struct ByteBlob2
{
    internal byte[] Payload;
}

/// <summary>
/// Delta is a signed 16-bit value, from -32768 to 32767, and defaults to 0.
/// </summary>
internal struct ShortValue
{
    internal short Delta;
}

/// <summary>
/// Count is a uint kept apart from Items, so an empty or null Items array can sit next to any
/// Count.
/// </summary>
internal struct IndexList
{
    internal uint Count;
    internal uint[] Items;
}

internal struct FieldLink
{
    internal uint Key;
    internal FieldDescriptor Field;
}

internal struct Triple
{
    internal uint X;
    internal uint Y;
    internal uint Z;
}

/// <summary>
/// Unlike Triple, these fields are public signed ints, so negative coordinates are representable.
/// </summary>
internal struct Vector3
{
    public int X;
    public int Y;
    public int Z;
}

internal struct ByteValue
{
    internal byte Tag;
}

internal struct Extent
{
    internal uint Start;
    internal uint End;
}

/// <summary>
/// The two ulong halves give 128 bits. The default ValueType.Equals compares both fields, so two
/// keys are equal only when High and Low both match.
/// </summary>
internal struct DualKey
{
    internal ulong High;
    internal ulong Low;
}

/// <summary>
/// Seven uint fields sit around a ushort Flags. In sequential layout, Flags is followed by two
/// bytes of padding before Offset.
/// </summary>
internal struct MethodRecord
{
    internal uint Address;
    internal uint Size;
    internal ushort Flags;
    internal uint Offset;
    internal uint Length;
    internal uint Alignment;
    internal uint Index;
    internal uint Count;
    internal string Name;
}

/// <summary>
/// Code is a signed int, so it can hold negative values, unlike the uint Offset and Length beside
/// it. Message defaults to null.
/// </summary>
internal struct Descriptor
{
    internal int Code;
    internal uint Offset;
    internal uint Length;
    internal ushort Category;
    internal ushort Level;
    internal string Message;
}
