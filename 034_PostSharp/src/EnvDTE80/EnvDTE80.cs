/*
 * Declares managed views of COM automation interfaces for a code model and its host environment,
 * plus two enums of bit values that some of those members use. Each call goes through the runtime
 * to the underlying COM object. DispId gives each member its IDispatch identity, MarshalAs fixes
 * how strings, interface pointers and variants cross the boundary, and declaration order fixes
 * each member's slot. TypeIdentifier lets the runtime treat each declaration as equivalent to a
 * type with the same identity in another assembly.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace EnvDTE80
{
    /// <summary>
    /// No InterfaceType attribute is given, so the runtime treats this interface as dual. Its
    /// method table holds only the members declared here, in declaration order, which is why Name
    /// appears again rather than being inherited. Reordering these members would send calls to
    /// different native slots.
    /// </summary>
    [ComImport]
    [Guid("0C9A256E-0FF9-4D4A-88E6-304ACF78225F")]
    [TypeIdentifier]
    [DefaultMember("Name")]
    public interface CodeImport : EnvDTE.CodeElement
    {
        /// <summary>
        /// DispId 0 is the IDispatch default-member id and matches DefaultMember("Name"), so a
        /// late-bound caller that invokes the object without naming a member reaches this property.
        /// </summary>
        [DispId(0)]
        string Name
        {
            // The getter and setter both marshal the string as a BSTR, so the string is converted
            // on every crossing.
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// StartPoint and EndPoint have getters only, so they are read-only from managed code. Each
        /// returns an interface pointer wrapped for managed use.
        /// </summary>
        [DispId(10)]
        EnvDTE.TextPoint StartPoint
        {
            [DispId(10)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(11)]
        EnvDTE.TextPoint EndPoint
        {
            [DispId(11)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Late-bound dispatch needs ids to be unique within the interface, and 201 is distinct
        /// from 0, 10 and 11 used above.
        /// </summary>
        [DispId(201)]
        string Namespace
        {
            [DispId(201)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(201)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }

    /// <summary>
    /// Follows the same layout rule as CodeImport: only the members declared here take slots, Name
    /// first and then ParameterKind.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [DefaultMember("Name")]
    [Guid("35CD9E36-7C96-4429-968F-C0C350CB1A47")]
    public interface CodeParameter2 : EnvDTE.CodeParameter
    {
        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// The enum crosses the boundary as its 32-bit underlying value, so OR-ed combinations of
        /// vsCMParameterKind pass through unchanged.
        /// </summary>
        [DispId(200)]
        vsCMParameterKind ParameterKind
        {
            [DispId(200)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(200)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }
    }

    /// <summary>
    /// Declares Name, Getter, Setter and Parent2 in that slot order on top of the CodeProperty
    /// base.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [DefaultMember("Name")]
    [Guid("33770C02-21B7-4224-A577-6877BDBA60EA")]
    public interface CodeProperty2 : EnvDTE.CodeProperty
    {
        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Getter and Setter can both be read and assigned, and each passes a CodeFunction as an
        /// interface pointer in both directions.
        /// </summary>
        [DispId(35)]
        EnvDTE.CodeFunction Getter
        {
            [DispId(35)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [DispId(35)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        [DispId(36)]
        EnvDTE.CodeFunction Setter
        {
            [DispId(36)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
            [DispId(36)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: MarshalAs(UnmanagedType.Interface)]
            set;
        }

        /// <summary>
        /// Parent2 has only a getter, so managed code can read it but not set it.
        /// </summary>
        [DispId(207)]
        EnvDTE.CodeElement Parent2
        {
            [DispId(207)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Every member declared here has only a getter, so this interface lets callers query these
    /// values but not change them.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [DefaultMember("Name")]
    [Guid("2EE1E9FA-0AFE-4348-A89F-ED9CB45C99CF")]
    public interface DTE2 : EnvDTE._DTE
    {
        [DispId(0)]
        string Name
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(100)]
        string Version
        {
            [DispId(100)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(110)]
        EnvDTE.Windows Windows
        {
            [DispId(110)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(111)]
        EnvDTE.Events Events
        {
            [DispId(111)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// To use Solution2 members, cast the returned object; the cast succeeds only if the COM
        /// object answers QueryInterface for Solution2.
        /// </summary>
        [DispId(209)]
        EnvDTE.Solution Solution
        {
            [DispId(209)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(221)]
        EnvDTE.Document ActiveDocument
        {
            [DispId(221)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(246)]
        string Edition
        {
            [DispId(246)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }

    /// <summary>
    /// Adds AddImport on top of the FileCodeModel base. CodeElements is redeclared here so it keeps
    /// its own slot in this interface.
    /// </summary>
    [ComImport]
    [TypeIdentifier]
    [Guid("A65964DF-3A07-45EB-882A-DD04602016B9")]
    public interface FileCodeModel2 : EnvDTE.FileCodeModel
    {
        [DispId(4)]
        EnvDTE.CodeElements CodeElements
        {
            [DispId(4)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Position is marshalled as a VARIANT and marked optional, so a C# caller may leave it out
        /// and Type.Missing is sent instead. Alias has a default, so the shortest call passes only
        /// Name. The result describes the added import as a CodeImport.
        /// </summary>
        [DispId(202)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        CodeImport AddImport(
            [MarshalAs(UnmanagedType.BStr)] string Name,
            [In] [Optional] [MarshalAs(UnmanagedType.Struct)] object Position,
            [In] [MarshalAs(UnmanagedType.BStr)] string Alias = "");
    }

    /// <summary>
    /// DefaultMember("Item") together with DispId 0 on Item makes index-style late-bound access
    /// resolve to Item.
    /// </summary>
    [ComImport]
    [Guid("FA238614-FBB1-4314-A7F7-49AE8BB6C6BA")]
    [TypeIdentifier]
    [DefaultMember("Item")]
    public interface Solution2 : EnvDTE._Solution
    {
        /// <summary>
        /// The index crosses as a VARIANT, so any boxed value can be passed, and the COM
        /// implementation decides which kinds select a project. The method is not PreserveSig, so a
        /// failing HRESULT is thrown as an exception rather than returned.
        /// </summary>
        [DispId(0)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        EnvDTE.Project Item([In] [MarshalAs(UnmanagedType.Struct)] object index);

        [DispId(41)]
        EnvDTE.Projects Projects
        {
            [DispId(41)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// FileName is sent as a BSTR, and a failed lookup that returns a failure HRESULT surfaces
        /// as an exception.
        /// </summary>
        [DispId(42)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        EnvDTE.ProjectItem FindProjectItem([MarshalAs(UnmanagedType.BStr)] string FileName);

        [DispId(102)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        EnvDTE.Project AddSolutionFolder([MarshalAs(UnmanagedType.BStr)] string Name);
    }

    /// <summary>
    /// Each nonzero member is a distinct power of two from 1 to 16, so members can be OR-ed
    /// together, for example Virtual | Sealed = 2 | 16 = 18. No [Flags] attribute is present, so
    /// ToString on 18 prints the number rather than member names.
    /// </summary>
    [Guid("3E30C32D-9E8D-4919-8CC4-C3D75879BC52")]
    [TypeIdentifier("1a31287a-4d7d-413e-8e32-3b374931bd89", "EnvDTE80.vsCMOverrideKind")]
    public enum vsCMOverrideKind
    {
        vsCMOverrideKindNone = 0,
        vsCMOverrideKindAbstract = 1,
        vsCMOverrideKindVirtual = 2,
        vsCMOverrideKindOverride = 4,
        vsCMOverrideKindNew = 8,
        vsCMOverrideKindSealed = 16,
    }

    /// <summary>
    /// Uses the same power-of-two scheme, for example Ref | Optional = 2 | 8 = 10. A test such as
    /// (kind &amp; vsCMParameterKindOut) != 0 checks a single bit.
    /// </summary>
    [Guid("2366AEF3-BA49-4A96-B4A1-B8BF1ACB2600")]
    [TypeIdentifier("1a31287a-4d7d-413e-8e32-3b374931bd89", "EnvDTE80.vsCMParameterKind")]
    public enum vsCMParameterKind
    {
        vsCMParameterKindNone = 0,
        vsCMParameterKindIn = 1,
        vsCMParameterKindRef = 2,
        vsCMParameterKindOut = 4,
        vsCMParameterKindOptional = 8,
        vsCMParameterKindParamArray = 16,
    }
}
