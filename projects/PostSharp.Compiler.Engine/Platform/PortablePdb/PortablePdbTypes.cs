using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.PortablePdb
{
    /// <summary>
    /// A row of the Document table of a portable PDB: the source file, its language, the algorithm and value of its
    /// checksum, and the source embedded in the PDB, if any.
    /// </summary>
    internal sealed class PortablePdbDocument : ISourceDocument
    {
        public PortablePdbDocument( MetadataToken token, string fileName, Guid language, Guid hashAlgorithm, byte[] hash, char separator )
        {
            this.MetadataToken = token;
            this.FileName = fileName;
            this.Language = language;
            this.HashAlgorithm = hashAlgorithm;
            this.Hash = hash;
            this.Separator = separator;
        }

        public MetadataToken MetadataToken { get; }

        public int Index => this.MetadataToken.Index;

        public string FileName { get; }

        public Guid Language { get; }

        public Guid HashAlgorithm { get; }

        public byte[] Hash { get; }

        /// <summary>
        /// Gets the separator the document name was written with (<c>\0</c> when the name is one part).
        /// </summary>
        public char Separator { get; }

        public PortablePdbEmbeddedSource EmbeddedSource { get; set; }

        public override string ToString() => this.FileName;
    }

    /// <summary>
    /// Kinds of the imports of an import scope (the first compressed integer of each import of the blob).
    /// </summary>
    internal enum PortablePdbImportScopeKind
    {
        ImportNamespaceMembers = 1,
        ImportNamespaceAssemblyMembers = 2,
        ImportTypeMembers = 3,
        ImportXmlNamespaceMembers = 4,
        ImportAssemblyAlias = 5,
        DefineAssemblyAlias = 6,
        DefineNamespaceAlias = 7,
        DefineNamespaceAssemblyAlias = 8,
        DefineTypeAlias = 9
    }

    /// <summary>
    /// Attributes of a row of the LocalVariable table.
    /// </summary>
    [Flags]
    internal enum PortablePdbLocalVariableAttributes
    {
        None = 0,
        DebuggerHidden = 1
    }

    /// <summary>
    /// Flags of a metadata reference of the compilation (the kind byte of the CompilationMetadataReferences record).
    /// </summary>
    [Flags]
    internal enum PortablePdbEmbedInteropTypesFlags : byte
    {
        None = 0,
        Assembly = 1,
        EmbedInteropTypes = 2
    }
}

namespace PostSharp.Platform.PortablePdb
{
    using System.Collections.Generic;
    using PostSharp.Sdk.Binary.Debug;
    using PostSharp.Sdk.Buffers;
    using PostSharp.Sdk.CodeModel;

    /// <summary>
    /// The kinds (Guids) of the rows of the CustomDebugInformation table that the reader knows.
    /// </summary>
    internal static class PortablePdbCustomDebugInformationKind
    {
        public static readonly Guid StateMachineHoistedLocalScopes = new Guid( "6DA9A61E-F8C7-4874-BE62-68BC5630DF71" );
        public static readonly Guid DynamicLocalVariables = new Guid( "83C563C4-B4F3-47D5-B824-BA5441477EA8" );
        public static readonly Guid DefaultNamespace = new Guid( "58b2eab6-209f-4e4e-a22c-b2d0f910c782" );
        public static readonly Guid EncLocalSlotMap = new Guid( "755F52A8-91C5-45BE-B4B8-209571E552BD" );
        public static readonly Guid EncLambdaAndClosureMap = new Guid( "A643004C-0240-496F-A783-30D64F4979DE" );
        public static readonly Guid EncStateMachineStateMap = new Guid( "8B78CD68-2EDE-420B-980B-E15884B8AAA3" );
        public static readonly Guid TupleElementNames = new Guid( "ED9FDF71-8879-4747-8ED3-FE5EDE3CE710" );
        public static readonly Guid EmbeddedSource = new Guid( "0E8A571B-6926-466E-B4AD-8AB04611F5FE" );
        public static readonly Guid SourceLink = new Guid( "CC110556-A091-4D38-9FEC-25AB9A351A6A" );
        public static readonly Guid AsyncMethodSteppingInformationBlob = new Guid( "54FD2AC5-E925-401A-9C2A-F94F171072F8" );
        public static readonly Guid CompilationOptions = new Guid( "B5FEEC05-8CD0-4A83-96DA-466284BB4BD8" );
        public static readonly Guid CompilationMetadataReferences = new Guid( "7E4D4708-096E-4C5C-AEDA-CB10BA6A740D" );
        public static readonly Guid TypeDefinitionDocuments = new Guid( "932E74BC-DBA9-4478-8D46-0F32A7BAB3D3" );
        public static readonly Guid PrimaryConstructorInformationBlob = new Guid( "9D40ACE1-C703-4D0E-BF41-7243060A8FB5" );
    }

    /// <summary>
    /// The default namespace of the module (Visual Basic), from its custom debug information.
    /// </summary>
    internal sealed class PortablePdbDefaultNamespaceInfo : PortablePdbCustomDebuggingInformation
    {
        public PortablePdbDefaultNamespaceInfo( string defaultNamespace )
        {
            this.DefaultNamespace = defaultNamespace;
        }

        public string DefaultNamespace { get; }

        public override Guid Guid => PortablePdbCustomDebugInformationKind.DefaultNamespace;

        public override void Serialize( BufferWriter writer )
        {
            writer.WriteBytes( System.Text.Encoding.UTF8.GetBytes( this.DefaultNamespace ) );
        }
    }

    /// <summary>
    /// A row of the LocalScope table: an IL range of a method, its variables and constants, its nested scopes.
    /// </summary>
    internal sealed class PortablePdbLocalScope : IDebugLocalScope
    {
        private readonly List<IDebugLocalScope> children = new List<IDebugLocalScope>();

        public PortablePdbLocalScope( int startOffset, int endOffset, IReadOnlyList<IDebugLocalVariable> variables, IReadOnlyList<IDebugLocalConstant> constants )
        {
            this.StartOffset = startOffset;
            this.EndOffset = endOffset;
            this.Variables = variables ?? new IDebugLocalVariable[0];
            this.Constants = constants ?? new IDebugLocalConstant[0];
        }

        public int StartOffset { get; }

        public int EndOffset { get; }

        public IReadOnlyList<IDebugLocalVariable> Variables { get; }

        public IReadOnlyList<IDebugLocalConstant> Constants { get; }

        public IReadOnlyList<IDebugLocalScope> Children => this.children;

        public CustomDebuggingInformation CustomDebuggingInformation { get; set; }

        /// <summary>
        /// Determines whether a scope lies in this one (the table lists a method's scopes by start offset, nested
        /// scopes after their parent).
        /// </summary>
        public bool IsChild( PortablePdbLocalScope scope ) => scope.StartOffset >= this.StartOffset && scope.EndOffset <= this.EndOffset;

        public void AddChild( PortablePdbLocalScope scope ) => this.children.Add( scope );

        public override string ToString() => $"LocalScope [{this.StartOffset:x}, {this.EndOffset:x})";
    }
}
