/*
 * Declares the interop surface and shared value types that the rest of the program builds on: two
 * COM interfaces over CLR runtime services, small data structs, and flag and option enums for
 * hosting, binary reading, IL writing and the code model. Only the Sym* element collections
 * contain behaviour. Each one gives ElementCollection a list factory that its static constructor
 * stores, and each reports lazy loading as unsupported. The SymEvolution collection also builds an
 * element and inserts it in a single call.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

/// <summary>
/// PreserveSig makes every method here return its HRESULT as a plain int, so a failure comes back
/// as a negative code, not an exception, and each caller has to test it. In a COM import interface
/// the declaration order fixes each method's vtable slot, so reordering, inserting or removing a
/// member sends calls to the wrong native function. SuppressUnmanagedCodeSecurity removes the
/// per-call stack walk for unmanaged-code permission.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D")]
[SuppressUnmanagedCodeSecurity]
internal unsafe interface IClrStrongName
{
    /// <summary>
    /// Each hash method writes into a caller-owned buffer pbHash that has room for cchHash bytes.
    /// It reports the number of bytes it wrote through pchHash, so a short buffer is found by
    /// checking the returned code.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetHashFromAssemblyFile([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetHashFromAssemblyFileW([MarshalAs(UnmanagedType.LPWStr)] string pwzFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetHashFromBlob(byte* pbBlob, uint cchBlob, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetHashFromFile([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetHashFromFileW([MarshalAs(UnmanagedType.LPWStr)] string pwzFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetHashFromHandle(IntPtr hFile, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameCompareAssemblies([MarshalAs(UnmanagedType.LPWStr)] string pwzAssembly1, [MarshalAs(UnmanagedType.LPWStr)] string pwzAssembly2, out uint pdwResult);
    /// <summary>
    /// Buffers that the runtime hands back through out byte* parameters, such as key, public-key,
    /// signature and token blobs, are owned by the runtime and are released through this call, not
    /// through managed memory APIs.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameFreeBuffer(byte* pbMemory);
    /// <summary>
    /// pcbBlob is a pointer rather than an out parameter, so it carries the buffer capacity in and
    /// the written size back.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameGetBlob([MarshalAs(UnmanagedType.LPWStr)] string pwzFilePath, byte* pbBlob, uint* pcbBlob);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameGetBlobFromImage(byte* pbBase, uint dwLength, byte* pbBlob, uint* pcbBlob);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameGetPublicKey([MarshalAs(UnmanagedType.LPWStr)] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbPublicKeyBlob, out uint pcbPublicKeyBlob);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameHashSize(uint ulHashAlg, out uint pcbSize);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameKeyDelete([MarshalAs(UnmanagedType.LPWStr)] string pwzKeyContainer);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameKeyGen([MarshalAs(UnmanagedType.LPWStr)] string pwzKeyContainer, uint dwFlags, out byte* ppbKeyBlob, out uint pcbKeyBlob);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameKeyGenEx([MarshalAs(UnmanagedType.LPWStr)] string pwzKeyContainer, uint dwFlags, uint dwKeySize, out byte* ppbKeyBlob, out uint pcbKeyBlob);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameKeyInstall([MarshalAs(UnmanagedType.LPWStr)] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob);
    /// <summary>
    /// The signature blob comes back in runtime-owned memory in ppbSignatureBlob, with its length
    /// in pcbSignatureBlob. Release it with StrongNameFreeBuffer once it is read.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameSignatureGeneration([MarshalAs(UnmanagedType.LPWStr)] string pwzFilePath, [MarshalAs(UnmanagedType.LPWStr)] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbSignatureBlob, out uint pcbSignatureBlob);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameSignatureGenerationEx([MarshalAs(UnmanagedType.LPWStr)] string wszFilePath, [MarshalAs(UnmanagedType.LPWStr)] string wszKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbSignatureBlob, out uint pcbSignatureBlob, uint dwFlags);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameSignatureSize(byte* pbPublicKeyBlob, uint cbPublicKeyBlob, out uint pcbSize);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameSignatureVerification([MarshalAs(UnmanagedType.LPWStr)] string pwzFilePath, uint dwInFlags, out uint pdwOutFlags);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameSignatureVerificationEx([MarshalAs(UnmanagedType.LPWStr)] string pwzFilePath, bool fForceVerification, bool* pfWasVerified);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameSignatureVerificationFromImage(byte* pbBase, uint dwLength, uint dwInFlags, out uint pdwOutFlags);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameTokenFromAssembly([MarshalAs(UnmanagedType.LPWStr)] string pwzFilePath, out byte* ppbStrongNameToken, out uint pcbStrongNameToken);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameTokenFromAssemblyEx([MarshalAs(UnmanagedType.LPWStr)] string pwzFilePath, out byte* ppbStrongNameToken, out uint pcbStrongNameToken, out byte* ppbPublicKeyBlob, out uint pcbPublicKeyBlob);
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int StrongNameTokenFromPublicKey(byte* pbPublicKeyBlob, uint cbPublicKeyBlob, out byte* ppbStrongNameToken, out uint pcbStrongNameToken);
}

/// <summary>
/// Because this is a struct, copying it copies only the array reference, so every copy shares and
/// can change the same bytes. A default instance has Data null.
/// </summary>
internal struct ByteBlob
{
    internal byte[] Data;
}

/// <summary>
/// Offset is unsigned, so subtracting past zero wraps around to a large value instead of going
/// negative.
/// </summary>
internal struct SectionEntry
{
    internal uint Offset;
    internal arj Header;
}

/// <summary>
/// A default instance holds 0 and 0, so an unset pair cannot be told apart from an explicit zero
/// pair.
/// </summary>
internal struct IdPair
{
    internal uint Major;
    internal uint Minor;
}

/// <summary>
/// Start and Length are 32-bit unsigned, so Start + Length wraps past uint.MaxValue in unchecked
/// arithmetic. For example, 0xFFFFFFF0 + 0x20 gives 0x10. Text defaults to null.
/// </summary>
internal struct ModuleRecord
{
    internal ushort Kind;
    internal ushort Level;
    internal uint Start;
    internal uint Length;
    internal string Text;
}

/// <summary>
/// Two 64-bit halves with no behaviour of their own. A default instance has both set to zero.
/// </summary>
internal struct UlongPair
{
    internal ulong Low;
    internal ulong High;
}

internal struct UlongValue
{
    internal ulong Value;
}

internal struct ByteValue
{
    internal byte Flag;
}

/// <summary>
/// As with the strong-name interface, member order is the vtable order and must not change.
/// StringBuilder arguments are marshaled as wide-character buffers sized by the builder's capacity,
/// so callers set a large enough capacity before the call.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("BD39D1D2-BA2F-486a-89B0-B4B0CB466891")]
[SuppressUnmanagedCodeSecurity]
internal interface IClrRuntimeInfo
{
    int GetVersionString([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwzBuffer, out int pcchBuffer);
    int GetRuntimeDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwzBuffer, out int pcchBuffer);
    int IsLoaded(IntPtr hndProcess, out bool pbLoaded);
    int LoadErrorString(int iResourceID, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwzBuffer, out int pcchBuffer, int iLocaleID);
    int LoadLibrary([MarshalAs(UnmanagedType.LPWStr)] string pwzDllName, out IntPtr phndModule);
    /// <summary>
    /// The procedure name is marshaled as an ANSI string because native export names are
    /// narrow-character, unlike the wide strings used elsewhere in this interface.
    /// </summary>
    int GetProcAddress([MarshalAs(UnmanagedType.LPStr)] string pszProcName, out IntPtr ppProc);
    /// <summary>
    /// Both GUIDs go by reference, as the native signature expects. The result is a raw IntPtr
    /// interface pointer that the caller wraps or releases itself.
    /// </summary>
    int GetInterface(ref Guid rclsid, ref Guid riid, out IntPtr ppUnk);
    int IsLoadable(out bool pbLoadable);
    int SetDefaultStartupFlags(int dwStartupFlags, [MarshalAs(UnmanagedType.LPWStr)] string pwzHostConfigFile);
    int GetDefaultStartupFlags(out int pdwStartupFlags, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwzHostConfigFile, out int pcchHostConfigFile);
    int BindAsLegacyV2Runtime();
    int IsStarted(out bool pbStarted, out int pdwStartupFlags);
}

/// <summary>
/// Position and Size are unsigned, and Label defaults to null in a default instance.
/// </summary>
internal struct NameRecord
{
    internal uint Position;
    internal uint Size;
    internal string Label;
}

/// <summary>
/// A value struct, so assigning it copies all six fields, and the Title string reference is shared
/// between copies.
/// </summary>
internal struct DebugRecord
{
    internal uint Address;
    internal uint Extent;
    internal uint Flags;
    internal uint Checksum;
    internal ushort Ordinal;
    internal string Title;
}

namespace PostSharp.Hosting
{
    /// <summary>
    /// Implementers receive the Platform instance through Initialize. The interface sets no other
    /// contract.
    /// </summary>
    public interface IPlatformExtension
    {
        void Initialize(Platform platform);
    }
    /// <summary>
    /// Bit values, so SignAll | TestSign = 3 asks for both, and Default (0) sets neither.
    /// </summary>
    [Flags]
    [Obfuscation(Exclude = true)]
    internal enum StrongNameFlags
    {
        Default = 0,
        SignAll = 1,
        TestSign = 2
    }
}
namespace PostSharp.Sdk
{
    namespace Binary
    {
        /// <summary>
        /// None is zero, so default(LoadAssemblyOptions) means no option. LazyLoading |
        /// MetadataOnly = 3 combines both.
        /// </summary>
        [Flags]
        public enum LoadAssemblyOptions
        {
            None = 0,
            LazyLoading = 1,
            MetadataOnly = 2,
        }
        namespace Debug
        {
            [Obfuscation(Exclude = true)]
            internal interface IDebugConstant
            {
                /// <summary>
                /// Value is typed object, so a constant of any type comes back boxed. TypeToken is
                /// returned alongside it as a separate uint.
                /// </summary>
                [Obfuscation(Exclude = true)]
                string Name { get; }
                [Obfuscation(Exclude = true)]
                object Value { get; }
                [Obfuscation(Exclude = true)]
                uint TypeToken { get; }
            }
            /// <summary>
            /// GetChildren returns more IDebugScope instances, so walking all the scopes under a
            /// root means recursing through this interface. StartOffset and EndOffset give each
            /// scope's range as ints.
            /// </summary>
            [Obfuscation(Exclude = true)]
            internal interface IDebugScope
            {
                [Obfuscation(Exclude = true)]
                IDebugScope[] GetChildren();
                [Obfuscation(Exclude = true)]
                IDebugVariable[] GetVariables();
                [Obfuscation(Exclude = true)]
                IDebugConstant[] GetConstants();
                [Obfuscation(Exclude = true)]
                int StartOffset { get; }
                [Obfuscation(Exclude = true)]
                int EndOffset { get; }
            }
            /// <summary>
            /// Describes one variable by name, ordinal and a flag for whether it is
            /// compiler-generated.
            /// </summary>
            [Obfuscation(Exclude = true)]
            internal interface IDebugVariable
            {
                [Obfuscation(Exclude = true)]
                string Name { get; }
                [Obfuscation(Exclude = true)]
                bool IsCompilerGenerated { get; }
                [Obfuscation(Exclude = true)]
                int Ordinal { get; }
            }
        }
        /// <summary>
        /// The single-bit members are independent switches, and the named presets are unions of
        /// them. For example, MsRoundtrip = 10499 = 8192 + 2048 + 256 + 2 + 1, which is
        /// PreserveOrdering, DisableLocalVariablePruning, EmitForwardDeclarations, EmitTypeList and
        /// ForceWriteTypePacking.
        /// </summary>
        [Flags]
        [Obfuscation(Exclude = true)]
        internal enum ILWriterCompatibility
        {
            Default = 0,
            ForceWriteTypePacking = 1,
            /// <summary>
            /// Ms has the same value as ForbidVerboseCustomAttribute (1024), so a HasFlag test for
            /// either one is also true for the other.
            /// </summary>
            Ms = 1024,
            Bugs = 8196,
            EmitTypeList = 2,
            EmitMethodSemanticsBySemanticOrder = 4,
            IgnoreEscapeQuestionMark = 8,
            LowerCaseFloat = 16,
            AllDigitsFloat = 32,
            MsRoundtrip = 10499,
            /// <summary>
            /// Mono = 9848 = 8192 + 1024 + 512 + 64 + 32 + 16 + 8. That is PreserveOrdering, the
            /// 1024 bit, IgnoreMscorlibHeader, IgnoreCilQualifierInDataSection, AllDigitsFloat,
            /// LowerCaseFloat and IgnoreEscapeQuestionMark.
            /// </summary>
            [Obfuscation(Exclude = true)]
            Mono = 9848,
            /// <summary>
            /// MonoRoundtrip is Mono plus DisableLocalVariablePruning and ForceBreakBeforeBlobs:
            /// 9848 + 2048 + 128 = 12024.
            /// </summary>
            MonoRoundtrip = 12024,
            IgnoreCilQualifierInDataSection = 64,
            ForceBreakBeforeBlobs = 128,
            EmitForwardDeclarations = 256,
            IgnoreMscorlibHeader = 512,
            ForbidVerboseCustomAttribute = 1024,
            DisableLocalVariablePruning = 2048,
            DisableOptimizations = 4096,
            PreserveOrdering = 8192,
            DisableDebuggerExtensions = 16384
        }
    }
        namespace ObfuscationAwareness
        {
        /// <summary>
        /// MemberCount is a signed int, and nothing in the struct keeps it non-negative.
        /// </summary>
        public struct DirectoryHeader
        {
            public DirectorySignature Signature;
            public int MemberCount;
        }
        /// <summary>
        /// Signature can hold any int, so a header holding neither value can still be represented.
        /// It is recognised only by comparing against these two members.
        /// </summary>
        public enum DirectorySignature
        {
            RunTime = 1173310720,
            BuildTime = 1173310721
        }
        public struct InfoEntry
        {
            public int DeclaringAssembly;
            public int Namespace;
            public int Type;
            public uint Hint;
        }
        public struct NameEntry
        {
            public int Name;
            public int Signature;
        }
    }
        namespace WeavingSymbols.Collections
    {
        using System.Reflection;
        using PostSharp.Sdk.CodeModel.Collections;
        using PostSharp.Sdk.Collections;
        using PostSharp.Sdk.CodeModel;


        /// <summary>
        /// A collection of <see cref="SymAnnotation"/> instances.
        /// </summary>
        public sealed partial class SymAnnotationCollection : ElementCollection<SymAnnotation>
        {
            /// <summary>
            /// The constructor is internal, so only code in this assembly can create the collection
            /// for a parent element and role.
            /// </summary>
            internal SymAnnotationCollection(Element parent, string role)
                : base(parent, role)
            {
            }

            /// <summary>
            /// Returns the static factory that the static constructor set. A static constructor
            /// runs before the first instance is created, so this never sees the factory unset.
            /// </summary>
            internal override ICollectionFactory<SymAnnotation> GetFactory()
            {
                return AnnotationFactory;
            }

            /// <summary>
            /// Lazy loading is switched off here, and the DoLazyLoading override below throws
            /// NotSupportedException if it is reached anyway.
            /// </summary>
            protected override bool IsLazyLoadingSupported
            {
                get { return false; }
            }

            protected override void DoLazyLoading()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Runs once per closed type, and the same ListFactory default is then shared by every
            /// instance of this collection.
            /// </summary>
            static SymAnnotationCollection()
            {
                AnnotationFactory = ListFactory<SymAnnotation>.Default;
            }
        }

        /// <summary>
        /// A collection of <see cref="SymAspectInstance"/> instances.
        /// </summary>
        public sealed partial class SymAspectInstanceCollection : ElementCollection<SymAspectInstance>
        {
            /// <summary>
            /// Same pattern as the annotation collection: internal creation, a static list factory
            /// and no lazy loading.
            /// </summary>
            internal SymAspectInstanceCollection(Element parent, string role)
                : base(parent, role)
            {
            }

            internal override ICollectionFactory<SymAspectInstance> GetFactory()
            {
                return AspectInstanceFactory;
            }

            protected override bool IsLazyLoadingSupported
            {
                get { return false; }
            }

            protected override void DoLazyLoading()
            {
                throw new NotSupportedException();
            }

            static SymAspectInstanceCollection()
            {
                AspectInstanceFactory = ListFactory<SymAspectInstance>.Default;
            }
        }

        /// <summary>
        /// A collection of <see cref="SymAspectUsage"/> instances.
        /// </summary>
        public partial class SymAspectUsageCollection : ElementCollection<SymAspectUsage>
        {
            internal SymAspectUsageCollection(Element parent, string role)
                : base(parent, role)
            {
            }

            internal override ICollectionFactory<SymAspectUsage> GetFactory()
            {
                return AspectUsageFactory;
            }

            protected override bool IsLazyLoadingSupported
            {
                get { return false; }
            }

            protected override void DoLazyLoading()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Installs the shared factory before GetFactory can first be called.
            /// </summary>
            static SymAspectUsageCollection()
            {
                AspectUsageFactory = ListFactory<SymAspectUsage>.Default;
            }
        }

        /// <summary>
        /// A collection of <see cref="SymEvolution"/> instances.
        /// </summary>
        public sealed partial class SymEvolutionCollection : ElementCollection<SymEvolution>
        {
            internal SymEvolutionCollection(Element parent, string role)
                : base(parent, role)
            {
            }

            internal override ICollectionFactory<SymEvolution> GetFactory()
            {
                return EvolutionFactory;
            }

            /// <summary>
            /// Creates the element, inserts it and returns it, so the caller can go on configuring
            /// an element that is already in the collection.
            /// </summary>
            public SymEvolution Add(MetadataDeclaration source, SymEvolutionKind kind)
            {
                SymEvolution symEvolution = new SymEvolution(source, kind);
                this.Add(symEvolution);
                return symEvolution;
            }

            /// <summary>
            /// The target is set before insertion, so the element joins the collection already
            /// carrying its target. If SetTarget throws, nothing is added.
            /// </summary>
            public SymEvolution Add(MetadataDeclaration source, SymEvolutionKind kind, MetadataDeclaration target)
            {
                SymEvolution symEvolution = new SymEvolution(source, kind);
                symEvolution.SetTarget(target);
                this.Add(symEvolution);
                return symEvolution;
            }

            protected override bool IsLazyLoadingSupported
            {
                get { return false; }
            }

            protected override void DoLazyLoading()
            {
                throw new NotSupportedException();
            }

            static SymEvolutionCollection()
            {
                EvolutionFactory = ListFactory<SymEvolution>.Default;
            }
        }

        /// <summary>
        /// Collection of <see cref="SymJoinPoint"/> instances.
        /// </summary>
        public sealed partial class SymJoinPointCollection : ElementCollection<SymJoinPoint>
        {
            /// <summary>
            /// Same structure as the other collections: a static list factory, and lazy loading
            /// reported as unsupported.
            /// </summary>
            internal SymJoinPointCollection(Element parent, string role)
                : base(parent, role)
            {
            }

            internal override ICollectionFactory<SymJoinPoint> GetFactory()
            {
                return JoinPointFactory;
            }

            protected override bool IsLazyLoadingSupported
            {
                get { return false; }
            }

            protected override void DoLazyLoading()
            {
                throw new NotSupportedException();
            }

            static SymJoinPointCollection()
            {
                JoinPointFactory = ListFactory<SymJoinPoint>.Default;
            }
        }
    }
    namespace CodeModel
    {
        using System.Diagnostics;
        using System.Runtime.ConstrainedExecution;
        using PostSharp.Sdk.CodeModel;
        using PostSharp.Sdk.CodeModel.Collections;
        using PostSharp.Sdk.Collections;
        using PostSharp.Sdk.CodeModel.Helpers;
        using System.Runtime.InteropServices;
        using System.Text;
        using System.Reflection;
        using System.Runtime.Versioning;
        using PostSharp.Sdk.Binary;
        using PostSharp.Sdk.Extensibility;
        using PostSharp.CompilerServices;
        using PostSharp.Reflection;

        /// <summary>
        /// None is zero, so a reason field that was never assigned reads as None.
        /// </summary>
        public enum AssemblyLoadExceptionReason
        {
            None,
            ProcessorArchitectureMismatch,
            MixedAssembly,
            CannotLoadModule,
            ShouldNotLoadAssembly,
            CultureMismatch,
            PublicKeyMismatch,
            VersionMismatch
        }
        /// <summary>
        /// Flags influencing how assemblies are located.
        /// </summary>
        [Flags()]
        public enum AssemblyLocatorOptions
        {
            /// <summary>
            /// Don't perform any specific operation.
            /// </summary>
            None = 0,
            /// <summary>
            /// Probe the GAC.
            /// </summary>
            ProbeGlobalCache = 1,
            /// <summary>
            /// Probe the current application domain.
            /// </summary>
            ProbeAppDomain = 2,
            /// <summary>
            /// Checks assembly binding policies.
            /// </summary>
            EvaluateSystemPolicies = 4,
            /// <summary>
            /// Checks platform compatibility.
            /// </summary>
            CheckPlatformCompatibility = 8,
            /// <summary>
            /// Probes the current application domain directories.
            /// </summary>
            ProbeAppDomainDirectories = 16,
            /// <summary>
            /// Probe the GAC first.
            /// </summary>
            ProbeGlobalCacheFirst = 32,
            /// <summary>
            /// Options commonly used for CLR loading.
            /// </summary>
            ForClrLoading = ProbeGlobalCache | ProbeAppDomain | EvaluateSystemPolicies | CheckPlatformCompatibility | ProbeGlobalCacheFirst,
            /// <summary>
            /// Represents the default option, considered to be the value of all flags enabled.
            /// </summary>
            Default = -1
        }
        public interface IAssemblyBindingPolicy
        {
            bool Matches(IAssemblyName assemblyName);
            IAssemblyName Apply(IAssemblyName oldAssemblyName);
            string OldName { get; }
        }
        /// <summary>
        /// Describes the general kind (data model) of a PE image.
        /// </summary>
        public enum PortableExecutableKind : ushort
        {
            /// <summary>
            /// The file is a conventional PE.
            /// </summary>
            PE32 = 0x010B,
            /// <summary>
            /// The file is a PE+.
            /// </summary>
            PE32Plus = 0x020B
        }
        /// <summary>
        /// Obsolete. Defines the options of the resolution of required referenced modules or assemblies.
        /// </summary>
        [Obsolete]
        [Flags]
        public enum ReflectionLoadOptions
        {
            /// <summary>
            /// No option defined.
            /// </summary>
            None = 0,
            /// <summary>
            /// Default behavior.
            /// </summary>
            ForExecution = 1,
            /// <summary>
            /// Loads the assemblies in the reflection-only context.
            /// </summary>
            ForReflectionOnly = 2,
            /// <summary>
            /// Perform resolution for all supported contexts.
            /// </summary>
            All = -1
        }

        /// <summary>
        /// Strategy used to read a module.
        /// </summary>
        public enum ReadModuleStrategy
        {
            /// <summary>
            /// FromMemoryImage is zero, so a default ReadModuleStrategy means reading from a memory
            /// image.
            /// </summary>
            FromMemoryImage,
            FromDisk
        }
    }
}
namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Each kind is a separate bit, and the composite members are unions used as masks. The
    /// 0x01000000 bit sits far above every kind bit, so it can travel in the same value without
    /// overlapping any kind.
    /// </summary>
    [Flags]
    public enum TypeClassifications
    {
        None = 0,
        Interface = 2,
        Class = 4,
        Struct = 8,
        Enum = 16,
        Module = 32,
        Delegate = 64,
        /// <summary>
        /// Pointer = ManagedPointer | NativePointer = 128 + 256 = 384. C# allows it to be declared
        /// before its parts because enum members are constants.
        /// </summary>
        Pointer = ManagedPointer | NativePointer,
        ManagedPointer = 128,
        NativePointer = 256,
        MethodPointer = 512,
        Array = 1024,
        Boxed = 2048,
        GenericTypeInstance = 4096,
        GenericParameter = 8192,
        Intrinsic = 16384,
        Signature = ManagedPointer | NativePointer | MethodPointer | Array | Boxed | GenericParameter | GenericTypeInstance | Intrinsic,
        ReferenceType = Interface | Class | Delegate | Array | Boxed,
        /// <summary>
        /// ValueType includes the pointer kinds and MethodPointer, so a mask test with ValueType
        /// counts pointers as value types.
        /// </summary>
        ValueType = Struct | Enum | ManagedPointer | NativePointer | MethodPointer,
        /// <summary>
        /// Any leaves out Module (32) and the 0x01000000 bit, so a Module classification is not
        /// matched by Any.
        /// </summary>
        Any = Interface | Class | Struct | Enum | Delegate | Pointer | MethodPointer | Array | Boxed | GenericParameter | GenericTypeInstance | Intrinsic,
        /// <summary>
        /// NoAutoBoxing and Flags share the same value, so testing for either one also reports the
        /// other.
        /// </summary>
        NoAutoBoxing = 0x01000000,
        Flags = 0x01000000
    }
}
namespace PostSharp.Sdk.Extensibility
{
    using System.Reflection;
    using PostSharp.Sdk.CodeModel;
    using System;
    /// <summary>
    /// Auto is 0, Pdb is 1 and None is 2, so a zeroed field means Auto, not None.
    /// </summary>
    public enum DebugOption
    {
        Auto = 0, Pdb, None
    }
}
namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Default is zero, so an unset backend field selects Default.
    /// </summary>
    public enum CompileBackend
    {
        Default,
        Ilasm,
        BuiltIn
    }
}
