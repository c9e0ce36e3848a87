/*
 * Defines a closed set of named token-type lists, built only by the static fields below through
 * the private constructor. Each list's order is the encoding: the position of a token type in
 * TokenTypes is the tag that MetadataColumnCodedToken stores in a coded value's low bits. That
 * column class derives the tag width from the list length, turns a stored tag back into a token
 * type by indexing the list, and finds a token type's tag by searching the list.
 */
using System.IO;
using PostSharp.Sdk.CodeModel;


namespace PostSharp.Sdk.Binary.Metadata
{
    /// <summary>
    /// Instances carry no behaviour beyond their name and ordered list.
    /// </summary>
    internal class MetadataCodedTokenType
    {
        public string Name { get; }
        /// <summary>
        /// Order matters: index i is tag i. The params array passed to the constructor is exposed
        /// as it is, and callers read it by position.
        /// </summary>
        public TokenType[] TokenTypes { get; }

        /// <summary>
        /// Private, so the static fields of this class are the only instances.
        /// </summary>
        private MetadataCodedTokenType( string name, params TokenType[] tokenTypes )
        {
            this.Name = name;
            this.TokenTypes = tokenTypes;
        }

        /// <summary>
        /// Three entries need two tag bits. MetadataColumnCodedToken's loop starts at 2, halves it
        /// to 1 then 0, giving shift 2 and mask 3.
        /// </summary>
        public static readonly MetadataCodedTokenType TypeDefOrRef = new MetadataCodedTokenType(
            "TypeDefOrRef",
            TokenType.TypeDef,
            TokenType.TypeRef,
            TokenType.TypeSpec
            );

        public static readonly MetadataCodedTokenType HasConstant = new MetadataCodedTokenType(
            "HasConstant",
            TokenType.FieldDef,
            TokenType.ParamDef,
            TokenType.Property
            );

        /// <summary>
        /// The 22 entries occupy tags 0 to 21. 21 halves five times to reach 0, so this kind uses
        /// five tag bits and a 2-byte column holds rows up to 65535 &gt;&gt; 5 = 2047.
        /// </summary>
        public static readonly MetadataCodedTokenType HasCustomAttribute = new MetadataCodedTokenType(
            "HasCustomAttribute",
            TokenType.MethodDef,
            TokenType.FieldDef,
            TokenType.TypeRef,
            TokenType.TypeDef,
            TokenType.ParamDef,
            TokenType.InterfaceImpl,
            TokenType.MemberRef,
            TokenType.Module,
            TokenType.Permission,
            TokenType.Property,
            TokenType.Event,
            TokenType.Signature,
            TokenType.ModuleRef,
            TokenType.TypeSpec,
            TokenType.Assembly,
            TokenType.AssemblyRef,
            TokenType.File,
            TokenType.ExportedType,
            TokenType.ManifestResource,
            TokenType.GenericParam,
            TokenType.GenericParamConstraint,
            TokenType.MethodSpec
            );

        public static readonly MetadataCodedTokenType HasFieldMarshal = new MetadataCodedTokenType(
            "HasFieldMarshal",
            TokenType.FieldDef,
            TokenType.ParamDef
            );

        public static readonly MetadataCodedTokenType HasDeclSecurity = new MetadataCodedTokenType(
            "HasDeclSecurity",
            TokenType.TypeDef,
            TokenType.MethodDef,
            TokenType.Assembly
            );

        public static readonly MetadataCodedTokenType MemberRefParent = new MetadataCodedTokenType(
            "MemberRefParent",
            TokenType.TypeDef,
            TokenType.TypeRef,
            TokenType.ModuleRef,
            TokenType.MethodDef,
            TokenType.TypeSpec
            );

        /// <summary>
        /// Two entries need a single tag bit: Event is tag 0 and Property is tag 1.
        /// </summary>
        public static readonly MetadataCodedTokenType HasSemantic = new MetadataCodedTokenType(
            "HasSemantic",
            TokenType.Event,
            TokenType.Property
            );

        public static readonly MetadataCodedTokenType MethodDefOrRef = new MetadataCodedTokenType(
            "MethodDefOrRef",
            TokenType.MethodDef,
            TokenType.MemberRef
            );

        public static readonly MetadataCodedTokenType MemberForwarded = new MetadataCodedTokenType(
            "MemberForwarded",
            TokenType.FieldDef,
            TokenType.MethodDef
            );

        public static readonly MetadataCodedTokenType Implementation = new MetadataCodedTokenType(
            "Implementation",
            TokenType.File,
            TokenType.AssemblyRef,
            TokenType.ExportedType
            );

        /// <summary>
        /// The Module entries marked N/A only fill positions 0, 1 and 4, so that MethodDef keeps
        /// tag 2 and MemberRef keeps tag 3. Five entries give the largest tag 4, which needs three
        /// bits.
        /// </summary>
        public static readonly MetadataCodedTokenType CustomAttributeType = new MetadataCodedTokenType(
            "CustomAttributeType",
            TokenType.Module, // N/A
            TokenType.Module, // N/A
            TokenType.MethodDef,
            TokenType.MemberRef,
            TokenType.Module // N/A
            );

        /// <summary>
        /// Four entries give tags 0 to 3 and a two-bit tag.
        /// </summary>
        public static readonly MetadataCodedTokenType ResolutionScope = new MetadataCodedTokenType(
            "ResolutionScope",
            TokenType.Module,
            TokenType.ModuleRef,
            TokenType.AssemblyRef,
            TokenType.TypeRef
            );

        public static readonly MetadataCodedTokenType TypeOrMethodDef = new MetadataCodedTokenType(
            "TypeOrMethodDef",
            TokenType.TypeDef,
            TokenType.MethodDef
            );

        /// <summary>
        /// Starts with the same 22 types in the same order as HasCustomAttribute, so those tags
        /// match. It then adds five more, for 27 entries. The largest tag, 26, halves five times to
        /// reach 0, so this kind also uses five tag bits.
        /// </summary>
        public static readonly MetadataCodedTokenType HasCustomDebugInformation = new MetadataCodedTokenType(
            "HasCustomDebugInformation",
            TokenType.MethodDef,
            TokenType.FieldDef,
            TokenType.TypeRef,
            TokenType.TypeDef,
            TokenType.ParamDef,
            TokenType.InterfaceImpl,
            TokenType.MemberRef,
            TokenType.Module,
            TokenType.Permission,
            TokenType.Property,
            TokenType.Event,
            TokenType.Signature,
            TokenType.ModuleRef,
            TokenType.TypeSpec,
            TokenType.Assembly,
            TokenType.AssemblyRef,
            TokenType.File,
            TokenType.ExportedType,
            TokenType.ManifestResource,
            TokenType.GenericParam,
            TokenType.GenericParamConstraint,
            TokenType.MethodSpec,
            TokenType.Document,
            TokenType.LocalScope,
            TokenType.LocalVariable,
            TokenType.LocalConstant,
            TokenType.ImportScope
            );
    }
}
