// The table and column schema of MetadataTables (ECMA-335 II.22 and the portable PDB tables), generated from a
// compact list by a one-off script: one property per table and per column, in the order of the physical layout.
namespace PostSharp.Sdk.Binary.Metadata
{
    internal sealed partial class MetadataTables
    {
        /// <summary>
        /// Every property here is get-only and is assigned once, in the private constructor, so the
        /// set of tables and columns cannot change after a MetadataTables is built. Each table
        /// property is followed by the properties of its own columns, listed in the same order as
        /// the column indexes the constructor gives them.
        /// </summary>
        public MetadataTable ModuleTable { get; }
        /// <summary>
        /// Generation is a 2-byte field in the ECMA-335 Module row, which matches the Int16 column
        /// type. The three Guid columns after Name hold indexes into the #GUID heap, where 0 means
        /// no GUID and 1 selects the first 16-byte entry.
        /// </summary>
        public MetadataColumnInt16 ModuleGenerationColumn { get; }
        public MetadataColumnString ModuleNameColumn { get; }
        public MetadataColumnGuid ModuleMvidColumn { get; }
        public MetadataColumnGuid ModuleEncIdColumn { get; }
        public MetadataColumnGuid ModuleEncBaseIdColumn { get; }
        public MetadataTable TypeRefTable { get; }
        /// <summary>
        /// ResolutionScope is a coded index. The low bits of the stored value pick the target table
        /// and the remaining bits give the row. ECMA-335 gives it two tag bits over Module (0),
        /// ModuleRef (1), AssemblyRef (2) and TypeRef (3), so AssemblyRef row 3 is stored as 3 × 4
        /// + 2 = 14.
        /// </summary>
        public MetadataColumnCodedToken TypeRefResolutionScopeColumn { get; }
        /// <summary>
        /// A String column stores an offset into the #Strings heap, not the text itself. In the
        /// file that offset is 2 or 4 bytes wide, depending on the heap-size flags of the table
        /// stream header, so this schema fixes no width.
        /// </summary>
        public MetadataColumnString TypeRefNameColumn { get; }
        public MetadataColumnString TypeRefNamespaceColumn { get; }
        public MetadataTable TypeDefTable { get; }
        public MetadataColumnInt32 TypeDefFlagsColumn { get; }
        public MetadataColumnString TypeDefNameColumn { get; }
        public MetadataColumnString TypeDefNamespaceColumn { get; }
        public MetadataColumnCodedToken TypeDefExtendsColumn { get; }
        /// <summary>
        /// FieldList and MethodList mark where a run starts. A type owns the target rows from its
        /// own value up to, but not including, the next TypeDef row's value, and the last type runs
        /// to the end of the target table. With FieldList values 1 and 4 in TypeDef rows 1 and 2,
        /// type 1 owns Field rows 1 to 3.
        /// </summary>
        public MetadataColumnRowIndex TypeDefFieldListColumn { get; }
        public MetadataColumnRowIndex TypeDefMethodListColumn { get; }
        /// <summary>
        /// A FieldPtr row has one column, a row index naming one Field row. MethodPtr, ParamPtr,
        /// EventPtr and PropertyPtr have the same one-column shape, each pointing into the table
        /// declared right after it.
        /// </summary>
        public MetadataTable FieldPtrTable { get; }
        public MetadataColumnRowIndex FieldPtrFieldColumn { get; }
        public MetadataTable FieldTable { get; }
        public MetadataColumnInt16 FieldFlagsColumn { get; }
        public MetadataColumnString FieldNameColumn { get; }
        /// <summary>
        /// Signature columns here and in MemberRef and StandAloneSig store an offset into the #Blob
        /// heap. The encoded signature sits at that offset, behind a compressed length prefix.
        /// </summary>
        public MetadataColumnBlob FieldSignatureColumn { get; }
        public MetadataTable MethodPtrTable { get; }
        public MetadataColumnRowIndex MethodPtrMethodColumn { get; }
        public MetadataTable MethodTable { get; }
        /// <summary>
        /// RVA is the 4-byte relative virtual address of the method body. ECMA-335 uses 0 for a
        /// method without an IL body, such as an abstract or runtime-implemented one.
        /// </summary>
        public MetadataColumnInt32 MethodRVAColumn { get; }
        /// <summary>
        /// ImplFlags and Flags are both 2-byte bitmasks. In the standard's Method row ImplFlags
        /// comes first, right after RVA, and the indexes 1 and 2 given to them in the constructor
        /// follow that order.
        /// </summary>
        public MetadataColumnInt16 MethodImplFlagsColumn { get; }
        public MetadataColumnInt16 MethodFlagsColumn { get; }
        public MetadataColumnString MethodNameColumn { get; }
        public MetadataColumnBlob MethodSignatureColumn { get; }
        public MetadataColumnRowIndex MethodParamListColumn { get; }
        public MetadataTable ParamPtrTable { get; }
        public MetadataColumnRowIndex ParamPtrParamColumn { get; }
        public MetadataTable ParamTable { get; }
        public MetadataColumnInt16 ParamFlagsColumn { get; }
        /// <summary>
        /// Sequence is 0 for a row that describes the return value and counts from 1 for the
        /// parameters in declaration order. A method with two parameters and a described return
        /// value therefore has rows with Sequence 0, 1 and 2.
        /// </summary>
        public MetadataColumnInt16 ParamSequenceColumn { get; }
        public MetadataColumnString ParamNameColumn { get; }
        public MetadataTable InterfaceImplTable { get; }
        public MetadataColumnRowIndex InterfaceImplClassColumn { get; }
        public MetadataColumnCodedToken InterfaceImplInterfaceColumn { get; }
        public MetadataTable MemberRefTable { get; }
        /// <summary>
        /// MemberRefParent takes three tag bits over TypeDef (0), TypeRef (1), ModuleRef (2),
        /// MethodDef (3) and TypeSpec (4). A member of TypeRef row 5 is stored as 5 × 8 + 1 = 41.
        /// </summary>
        public MetadataColumnCodedToken MemberRefClassColumn { get; }
        public MetadataColumnString MemberRefNameColumn { get; }
        public MetadataColumnBlob MemberRefSignatureColumn { get; }
        public MetadataTable ConstantTable { get; }
        /// <summary>
        /// ECMA-335 stores a 1-byte element type followed by a 1-byte zero pad. The Int16 column
        /// spans both bytes, and in the little-endian file the element type is its low byte.
        /// </summary>
        public MetadataColumnInt16 ConstantTypeColumn { get; }
        public MetadataColumnCodedToken ConstantParentColumn { get; }
        public MetadataColumnBlob ConstantValueColumn { get; }
        public MetadataTable CustomAttributeTable { get; }
        /// <summary>
        /// HasCustomAttribute can point at more than twenty tables, so it needs five tag bits. In
        /// the file such a column is 2 bytes wide only while every target table has fewer than
        /// 2^(16−5) = 2048 rows; otherwise it is 4 bytes.
        /// </summary>
        public MetadataColumnCodedToken CustomAttributeParentColumn { get; }
        /// <summary>
        /// Despite its name, Type points at the attribute's constructor, a MethodDef or MemberRef
        /// row, not at a type row. The blob in Value holds the encoded constructor arguments and
        /// named arguments.
        /// </summary>
        public MetadataColumnCodedToken CustomAttributeTypeColumn { get; }
        public MetadataColumnBlob CustomAttributeValueColumn { get; }
        public MetadataTable FieldMarshalTable { get; }
        public MetadataColumnCodedToken FieldMarshalParentColumn { get; }
        public MetadataColumnBlob FieldMarshalNativeTypeColumn { get; }
        public MetadataTable DeclSecurityTable { get; }
        /// <summary>
        /// Action is a 2-byte security action code. PermissionSet is a blob whose layout depends on
        /// the format of the security declaration.
        /// </summary>
        public MetadataColumnInt16 DeclSecurityActionColumn { get; }
        public MetadataColumnCodedToken DeclSecurityParentColumn { get; }
        public MetadataColumnBlob DeclSecurityPermissionSetColumn { get; }
        public MetadataTable ClassLayoutTable { get; }
        /// <summary>
        /// PackingSize is a 2-byte value and ClassSize a 4-byte value. Parent is a plain row index
        /// into TypeDef, not a coded index, because only type definitions carry a layout.
        /// </summary>
        public MetadataColumnInt16 ClassLayoutPackingSizeColumn { get; }
        public MetadataColumnInt32 ClassLayoutClassSizeColumn { get; }
        public MetadataColumnRowIndex ClassLayoutParentColumn { get; }
        public MetadataTable FieldLayoutTable { get; }
        /// <summary>
        /// OffSet is the 4-byte byte offset of the field inside a type with explicit layout. Field
        /// is a row index into Field.
        /// </summary>
        public MetadataColumnInt32 FieldLayoutOffSetColumn { get; }
        public MetadataColumnRowIndex FieldLayoutFieldColumn { get; }
        public MetadataTable StandAloneSigTable { get; }
        /// <summary>
        /// StandAloneSig has a single column. It names a signature blob that tokens can refer to
        /// without going through a member row.
        /// </summary>
        public MetadataColumnBlob StandAloneSigSignatureColumn { get; }
        public MetadataTable EventMapTable { get; }
        /// <summary>
        /// EventMap ties a TypeDef to the start of its run in Event, using the same run rule as
        /// TypeDef FieldList. Unlike ClassLayout Parent, its Parent gets no trailing true in the
        /// constructor, and the standard requires no sort order for this table; the same holds for
        /// PropertyMap.
        /// </summary>
        public MetadataColumnRowIndex EventMapParentColumn { get; }
        public MetadataColumnRowIndex EventMapEventListColumn { get; }
        public MetadataTable EventPtrTable { get; }
        public MetadataColumnRowIndex EventPtrEventColumn { get; }
        public MetadataTable EventTable { get; }
        /// <summary>
        /// EventFlags is a 2-byte bitmask. EventType is a TypeDefOrRef coded index that names the
        /// event's delegate type.
        /// </summary>
        public MetadataColumnInt16 EventEventFlagsColumn { get; }
        public MetadataColumnString EventNameColumn { get; }
        public MetadataColumnCodedToken EventEventTypeColumn { get; }
        public MetadataTable PropertyMapTable { get; }
        public MetadataColumnRowIndex PropertyMapParentColumn { get; }
        public MetadataColumnRowIndex PropertyMapPropertyListColumn { get; }
        public MetadataTable PropertyPtrTable { get; }
        public MetadataColumnRowIndex PropertyPtrPropertyColumn { get; }
        public MetadataTable PropertyTable { get; }
        public MetadataColumnInt16 PropertyPropFlagsColumn { get; }
        public MetadataColumnString PropertyNameColumn { get; }
        /// <summary>
        /// Despite the name Type, this column stores a #Blob offset to the property's signature,
        /// not a type token.
        /// </summary>
        public MetadataColumnBlob PropertyTypeColumn { get; }
        public MetadataTable MethodSemanticsTable { get; }
        /// <summary>
        /// Semantic is a 2-byte bit set: Setter 0x1, Getter 0x2, Other 0x4, AddOn 0x8, RemoveOn
        /// 0x10 and Fire 0x20. Association uses one tag bit over Event (0) and Property (1), so
        /// Property row 7 is stored as 7 × 2 + 1 = 15.
        /// </summary>
        public MetadataColumnInt16 MethodSemanticsSemanticColumn { get; }
        public MetadataColumnRowIndex MethodSemanticsMethodColumn { get; }
        public MetadataColumnCodedToken MethodSemanticsAssociationColumn { get; }
        public MetadataTable MethodImplTable { get; }
        /// <summary>
        /// Class is the TypeDef row that holds the override. MethodBody and MethodDefDeclaration
        /// are both MethodDefOrRef coded indexes with one tag bit, MethodDef 0 and MemberRef 1. The
        /// first names the implementing method and the second the method it implements.
        /// </summary>
        public MetadataColumnRowIndex MethodImplClassColumn { get; }
        public MetadataColumnCodedToken MethodImplMethodBodyColumn { get; }
        public MetadataColumnCodedToken MethodImplMethodDefDeclarationColumn { get; }
        public MetadataTable ModuleRefTable { get; }
        public MetadataColumnString ModuleRefNameColumn { get; }
        public MetadataTable TypeSpecTable { get; }
        public MetadataColumnBlob TypeSpecSignatureColumn { get; }
        public MetadataTable ImplMapTable { get; }
        /// <summary>
        /// MappingFlags is a 2-byte set of platform-invoke attributes. MemberForwarded is a coded
        /// index over Field and MethodDef. ImportName is the entry-point name, and ImportScope is a
        /// row index into ModuleRef naming the native module.
        /// </summary>
        public MetadataColumnInt16 ImplMapMappingFlagsColumn { get; }
        public MetadataColumnCodedToken ImplMapMemberForwardedColumn { get; }
        public MetadataColumnString ImplMapImportNameColumn { get; }
        public MetadataColumnRowIndex ImplMapImportScopeColumn { get; }
        public MetadataTable FieldRVATable { get; }
        /// <summary>
        /// The RVA column gives the relative virtual address of the field's initial data. Field is
        /// a row index into Field.
        /// </summary>
        public MetadataColumnInt32 FieldRVARVAColumn { get; }
        public MetadataColumnRowIndex FieldRVAFieldColumn { get; }
        public MetadataTable EncLogTable { get; }
        /// <summary>
        /// Token is a 4-byte metadata token. The top byte is the table number and the low three
        /// bytes are the row, so 0x06000003 is Method row 3. It is kept as a plain Int32 because
        /// the table it targets varies from row to row.
        /// </summary>
        public MetadataColumnInt32 EncLogTokenColumn { get; }
        public MetadataColumnInt32 EncLogFuncCodeColumn { get; }
        public MetadataTable EncMapTable { get; }
        public MetadataColumnInt32 EncMapTokenColumn { get; }
        public MetadataTable AssemblyTable { get; }
        public MetadataColumnInt32 AssemblyHashAlgIdColumn { get; }
        public MetadataColumnInt16 AssemblyMajorVersionColumn { get; }
        public MetadataColumnInt16 AssemblyMinorVersionColumn { get; }
        public MetadataColumnInt16 AssemblyBuildNumberColumn { get; }
        public MetadataColumnInt16 AssemblyRevisionNumberColumn { get; }
        public MetadataColumnInt32 AssemblyFlagsColumn { get; }
        public MetadataColumnBlob AssemblyPublicKeyColumn { get; }
        public MetadataColumnString AssemblyNameColumn { get; }
        public MetadataColumnString AssemblyLocaleColumn { get; }
        public MetadataTable AssemblyProcessorTable { get; }
        /// <summary>
        /// AssemblyProcessor and AssemblyOS hold only 4-byte values. AssemblyRefProcessor and
        /// AssemblyRefOS repeat those values and then add a row index into AssemblyRef as their
        /// last column.
        /// </summary>
        public MetadataColumnInt32 AssemblyProcessorProcessorColumn { get; }
        public MetadataTable AssemblyOSTable { get; }
        public MetadataColumnInt32 AssemblyOSOSPlatformIdColumn { get; }
        public MetadataColumnInt32 AssemblyOSOSMajorVersionColumn { get; }
        public MetadataColumnInt32 AssemblyOSOSMinorVersionColumn { get; }
        public MetadataTable AssemblyRefTable { get; }
        /// <summary>
        /// AssemblyRef has no HashAlgId, so its version parts start at index 0, not 1 as in
        /// Assembly. PublicKeyOrToken holds either a full key or an 8-byte token, depending on
        /// whether Flags has the public-key bit 0x0001 set. HashValue is the last column, at index
        /// 8.
        /// </summary>
        public MetadataColumnInt16 AssemblyRefMajorVersionColumn { get; }
        public MetadataColumnInt16 AssemblyRefMinorVersionColumn { get; }
        public MetadataColumnInt16 AssemblyRefBuildNumberColumn { get; }
        public MetadataColumnInt16 AssemblyRefRevisionNumberColumn { get; }
        public MetadataColumnInt32 AssemblyRefFlagsColumn { get; }
        public MetadataColumnBlob AssemblyRefPublicKeyOrTokenColumn { get; }
        public MetadataColumnString AssemblyRefNameColumn { get; }
        public MetadataColumnString AssemblyRefLocaleColumn { get; }
        public MetadataColumnBlob AssemblyRefHashValueColumn { get; }
        public MetadataTable AssemblyRefProcessorTable { get; }
        public MetadataColumnInt32 AssemblyRefProcessorProcessorColumn { get; }
        public MetadataColumnRowIndex AssemblyRefProcessorAssemblyRefColumn { get; }
        public MetadataTable AssemblyRefOSTable { get; }
        public MetadataColumnInt32 AssemblyRefOSOSPlatformIdColumn { get; }
        public MetadataColumnInt32 AssemblyRefOSOSMajorVersionColumn { get; }
        public MetadataColumnInt32 AssemblyRefOSOSMinorVersionColumn { get; }
        public MetadataColumnRowIndex AssemblyRefOSAssemblyRefColumn { get; }
        public MetadataTable FileTable { get; }
        /// <summary>
        /// Flags is 4 bytes, Name is the file name in #Strings, and HashValue is a blob holding the
        /// hash of that file.
        /// </summary>
        public MetadataColumnInt32 FileFlagsColumn { get; }
        public MetadataColumnString FileNameColumn { get; }
        public MetadataColumnBlob FileHashValueColumn { get; }
        public MetadataTable ExportedTypeTable { get; }
        /// <summary>
        /// TypeDefId is a 4-byte index into the TypeDef table of another module. For that reason it
        /// is kept as a plain Int32 and not as a row index into these tables. Implementation is a
        /// coded index over File (0), AssemblyRef (1) and ExportedType (2).
        /// </summary>
        public MetadataColumnInt32 ExportedTypeFlagsColumn { get; }
        public MetadataColumnInt32 ExportedTypeTypeDefIdColumn { get; }
        public MetadataColumnString ExportedTypeTypeNameColumn { get; }
        public MetadataColumnString ExportedTypeTypeNamespaceColumn { get; }
        public MetadataColumnCodedToken ExportedTypeImplementationColumn { get; }
        public MetadataTable ManifestResourceTable { get; }
        /// <summary>
        /// Offset is the byte offset of the resource within the resource data. It applies when
        /// Implementation is 0, meaning the resource lives in this file. Implementation has the
        /// same coded type as ExportedType Implementation.
        /// </summary>
        public MetadataColumnInt32 ManifestResourceOffsetColumn { get; }
        public MetadataColumnInt32 ManifestResourceFlagsColumn { get; }
        public MetadataColumnString ManifestResourceNameColumn { get; }
        public MetadataColumnCodedToken ManifestResourceImplementationColumn { get; }
        public MetadataTable NestedClassTable { get; }
        /// <summary>
        /// Both columns are row indexes into TypeDef. Only NestedClass gets the trailing true,
        /// since the standard sorts this table by the nested type alone.
        /// </summary>
        public MetadataColumnRowIndex NestedClassNestedClassColumn { get; }
        public MetadataColumnRowIndex NestedClassEnclosingClassColumn { get; }
        public MetadataTable GenericParamTable { get; }
        /// <summary>
        /// Number is the 0-based position of the parameter within its owner. Owner uses one tag bit
        /// over TypeDef (0) and MethodDef (1), so MethodDef row 10 is stored as 10 × 2 + 1 = 21.
        /// The standard sorts by Owner and then Number, yet only Owner takes the trailing true.
        /// </summary>
        public MetadataColumnInt16 GenericParamNumberColumn { get; }
        public MetadataColumnInt16 GenericParamFlagsColumn { get; }
        public MetadataColumnCodedToken GenericParamOwnerColumn { get; }
        public MetadataColumnString GenericParamNameColumn { get; }
        public MetadataTable MethodSpecTable { get; }
        /// <summary>
        /// Method is a MethodDefOrRef coded index to the generic method. Instantiation is a blob
        /// listing its type arguments.
        /// </summary>
        public MetadataColumnCodedToken MethodSpecMethodColumn { get; }
        public MetadataColumnBlob MethodSpecInstantiationColumn { get; }
        public MetadataTable GenericParamConstraintTable { get; }
        /// <summary>
        /// Owner is a row index into GenericParam. Constraint is a TypeDefOrRef coded index to the
        /// type that the parameter is constrained to.
        /// </summary>
        public MetadataColumnRowIndex GenericParamConstraintOwnerColumn { get; }
        public MetadataColumnCodedToken GenericParamConstraintConstraintColumn { get; }
        /// <summary>
        /// From here on come the portable PDB tables. Document Name is a Blob, not a String,
        /// because the portable PDB format stores a document name as a blob made of a separator and
        /// parts, each part naming another blob. HashAlgorithm and Language are #GUID indexes.
        /// </summary>
        public MetadataTable DocumentTable { get; }
        public MetadataColumnBlob DocumentNameColumn { get; }
        public MetadataColumnGuid DocumentHashAlgorithmColumn { get; }
        public MetadataColumnBlob DocumentHashColumn { get; }
        public MetadataColumnGuid DocumentLanguageColumn { get; }
        public MetadataTable MethodDebugInformationTable { get; }
        /// <summary>
        /// This table is either empty or has one row per Method row, with row n describing method
        /// n. Document is 0 when a method's sequence points span several documents; the
        /// SequencePoints blob then names them.
        /// </summary>
        public MetadataColumnRowIndex MethodDebugInformationDocumentColumn { get; }
        public MetadataColumnBlob MethodDebugInformationSequencePointsColumn { get; }
        public MetadataTable LocalScopeTable { get; }
        /// <summary>
        /// The standard sorts LocalScope by Method, then StartOffset ascending, then Length
        /// descending, so a scope at 0 with length 20 comes before one at 0 with length 8.
        /// VariableList and ConstantList are run starts, like TypeDef FieldList. StartOffset and
        /// Length give the IL byte range.
        /// </summary>
        public MetadataColumnRowIndex LocalScopeMethodColumn { get; }
        public MetadataColumnRowIndex LocalScopeImportScopeColumn { get; }
        public MetadataColumnRowIndex LocalScopeVariableListColumn { get; }
        public MetadataColumnRowIndex LocalScopeConstantListColumn { get; }
        public MetadataColumnInt32 LocalScopeStartOffsetColumn { get; }
        public MetadataColumnInt32 LocalScopeLengthColumn { get; }
        public MetadataTable LocalVariableTable { get; }
        /// <summary>
        /// Attributes and Index are 2-byte values. Index is the slot of the variable in the
        /// method's local signature.
        /// </summary>
        public MetadataColumnInt16 LocalVariableAttributesColumn { get; }
        public MetadataColumnInt16 LocalVariableIndexColumn { get; }
        public MetadataColumnString LocalVariableNameColumn { get; }
        public MetadataTable LocalConstantTable { get; }
        /// <summary>
        /// LocalConstant has no value column of its own. Signature is a blob that encodes both the
        /// constant's type and its value.
        /// </summary>
        public MetadataColumnString LocalConstantNameColumn { get; }
        public MetadataColumnBlob LocalConstantSignatureColumn { get; }
        public MetadataTable ImportScopeTable { get; }
        /// <summary>
        /// Parent is a row index into ImportScope itself, with 0 for a root scope. Imports is a
        /// blob listing the scope's imports.
        /// </summary>
        public MetadataColumnRowIndex ImportScopeParentColumn { get; }
        public MetadataColumnBlob ImportScopeImportsColumn { get; }
        public MetadataTable StateMachineMethodTable { get; }
        /// <summary>
        /// Both columns are row indexes into Method. MoveNextMethod is the state machine's MoveNext
        /// method, and KickoffMethod is the method that starts it.
        /// </summary>
        public MetadataColumnRowIndex StateMachineMethodMoveNextMethodColumn { get; }
        public MetadataColumnRowIndex StateMachineMethodKickoffMethodColumn { get; }
        public MetadataTable CustomDebugInformationTable { get; }
        /// <summary>
        /// Parent is a HasCustomDebugInformation coded index. Kind is a #GUID index that tells
        /// which format the Value blob uses.
        /// </summary>
        public MetadataColumnCodedToken CustomDebugInformationParentColumn { get; }
        public MetadataColumnGuid CustomDebugInformationKindColumn { get; }
        public MetadataColumnBlob CustomDebugInformationValueColumn { get; }

        /// <summary>
        /// The constructor is private, so only code of MetadataTables itself can create an
        /// instance. Each table is built before its columns because every column constructor takes
        /// its owning table as the first argument. For every table here, the count passed to
        /// MetadataTable equals the number of columns then created for it, and the column indexes
        /// run from 0 up to count − 1 without gaps; a column added to a table needs both updated.
        /// </summary>
        private MetadataTables()
        {
            // Module declares 5 columns, and the five Module columns below take indexes 0 to 4.
            this.ModuleTable = new MetadataTable( this, MetadataTableOrdinal.Module, 5 );
            this.ModuleGenerationColumn = new MetadataColumnInt16( this.ModuleTable, "Generation", 0 );
            this.ModuleNameColumn = new MetadataColumnString( this.ModuleTable, "Name", 1 );
            this.ModuleMvidColumn = new MetadataColumnGuid( this.ModuleTable, "Mvid", 2 );
            this.ModuleEncIdColumn = new MetadataColumnGuid( this.ModuleTable, "EncId", 3 );
            this.ModuleEncBaseIdColumn = new MetadataColumnGuid( this.ModuleTable, "EncBaseId", 4 );
            this.TypeRefTable = new MetadataTable( this, MetadataTableOrdinal.TypeRef, 3 );
            // A coded-token column takes its coded index type before its column index. That type
            // determines which tables the stored value can name.
            this.TypeRefResolutionScopeColumn = new MetadataColumnCodedToken( this.TypeRefTable, "ResolutionScope", MetadataCodedTokenType.ResolutionScope, 0 );
            this.TypeRefNameColumn = new MetadataColumnString( this.TypeRefTable, "Name", 1 );
            this.TypeRefNamespaceColumn = new MetadataColumnString( this.TypeRefTable, "Namespace", 2 );
            this.TypeDefTable = new MetadataTable( this, MetadataTableOrdinal.TypeDef, 6 );
            this.TypeDefFlagsColumn = new MetadataColumnInt32( this.TypeDefTable, "Flags", 0 );
            this.TypeDefNameColumn = new MetadataColumnString( this.TypeDefTable, "Name", 1 );
            this.TypeDefNamespaceColumn = new MetadataColumnString( this.TypeDefTable, "Namespace", 2 );
            this.TypeDefExtendsColumn = new MetadataColumnCodedToken( this.TypeDefTable, "Extends", MetadataCodedTokenType.TypeDefOrRef, 3 );
            // A row-index column takes the ordinal of its target table before its column index.
            // FieldList targets Field and MethodList targets Method, even though both columns live
            // in TypeDef.
            this.TypeDefFieldListColumn = new MetadataColumnRowIndex( this.TypeDefTable, "FieldList", MetadataTableOrdinal.Field, 4 );
            this.TypeDefMethodListColumn = new MetadataColumnRowIndex( this.TypeDefTable, "MethodList", MetadataTableOrdinal.Method, 5 );
            this.FieldPtrTable = new MetadataTable( this, MetadataTableOrdinal.FieldPtr, 1 );
            this.FieldPtrFieldColumn = new MetadataColumnRowIndex( this.FieldPtrTable, "Field", MetadataTableOrdinal.Field, 0 );
            this.FieldTable = new MetadataTable( this, MetadataTableOrdinal.Field, 3 );
            this.FieldFlagsColumn = new MetadataColumnInt16( this.FieldTable, "Flags", 0 );
            this.FieldNameColumn = new MetadataColumnString( this.FieldTable, "Name", 1 );
            this.FieldSignatureColumn = new MetadataColumnBlob( this.FieldTable, "Signature", 2 );
            this.MethodPtrTable = new MetadataTable( this, MetadataTableOrdinal.MethodPtr, 1 );
            this.MethodPtrMethodColumn = new MetadataColumnRowIndex( this.MethodPtrTable, "Method", MetadataTableOrdinal.Method, 0 );
            this.MethodTable = new MetadataTable( this, MetadataTableOrdinal.Method, 6 );
            this.MethodRVAColumn = new MetadataColumnInt32( this.MethodTable, "RVA", 0 );
            this.MethodImplFlagsColumn = new MetadataColumnInt16( this.MethodTable, "ImplFlags", 1 );
            this.MethodFlagsColumn = new MetadataColumnInt16( this.MethodTable, "Flags", 2 );
            this.MethodNameColumn = new MetadataColumnString( this.MethodTable, "Name", 3 );
            this.MethodSignatureColumn = new MetadataColumnBlob( this.MethodTable, "Signature", 4 );
            this.MethodParamListColumn = new MetadataColumnRowIndex( this.MethodTable, "ParamList", MetadataTableOrdinal.Param, 5 );
            this.ParamPtrTable = new MetadataTable( this, MetadataTableOrdinal.ParamPtr, 1 );
            this.ParamPtrParamColumn = new MetadataColumnRowIndex( this.ParamPtrTable, "Param", MetadataTableOrdinal.Param, 0 );
            this.ParamTable = new MetadataTable( this, MetadataTableOrdinal.Param, 3 );
            this.ParamFlagsColumn = new MetadataColumnInt16( this.ParamTable, "Flags", 0 );
            this.ParamSequenceColumn = new MetadataColumnInt16( this.ParamTable, "Sequence", 1 );
            this.ParamNameColumn = new MetadataColumnString( this.ParamTable, "Name", 2 );
            this.InterfaceImplTable = new MetadataTable( this, MetadataTableOrdinal.InterfaceImpl, 2 );
            // The trailing true marks the column that the standards make the primary sort key of
            // its table. The other columns with it are Constant Parent, CustomAttribute Parent,
            // FieldMarshal Parent, DeclSecurity Parent, ClassLayout Parent, FieldLayout Field,
            // MethodSemantics Association, MethodImpl Class, ImplMap MemberForwarded, FieldRVA
            // Field, NestedClass NestedClass, GenericParam Owner, GenericParamConstraint Owner,
            // LocalScope Method, StateMachineMethod MoveNextMethod and CustomDebugInformation
            // Parent.
            this.InterfaceImplClassColumn = new MetadataColumnRowIndex( this.InterfaceImplTable, "Class", MetadataTableOrdinal.TypeDef, 0, true );
            this.InterfaceImplInterfaceColumn = new MetadataColumnCodedToken( this.InterfaceImplTable, "Interface", MetadataCodedTokenType.TypeDefOrRef, 1 );
            this.MemberRefTable = new MetadataTable( this, MetadataTableOrdinal.MemberRef, 3 );
            this.MemberRefClassColumn = new MetadataColumnCodedToken( this.MemberRefTable, "Class", MetadataCodedTokenType.MemberRefParent, 0 );
            this.MemberRefNameColumn = new MetadataColumnString( this.MemberRefTable, "Name", 1 );
            this.MemberRefSignatureColumn = new MetadataColumnBlob( this.MemberRefTable, "Signature", 2 );
            this.ConstantTable = new MetadataTable( this, MetadataTableOrdinal.Constant, 3 );
            this.ConstantTypeColumn = new MetadataColumnInt16( this.ConstantTable, "Type", 0 );
            this.ConstantParentColumn = new MetadataColumnCodedToken( this.ConstantTable, "Parent", MetadataCodedTokenType.HasConstant, 1, true );
            this.ConstantValueColumn = new MetadataColumnBlob( this.ConstantTable, "Value", 2 );
            this.CustomAttributeTable = new MetadataTable( this, MetadataTableOrdinal.CustomAttribute, 3 );
            this.CustomAttributeParentColumn = new MetadataColumnCodedToken( this.CustomAttributeTable, "Parent", MetadataCodedTokenType.HasCustomAttribute, 0, true );
            this.CustomAttributeTypeColumn = new MetadataColumnCodedToken( this.CustomAttributeTable, "Type", MetadataCodedTokenType.CustomAttributeType, 1 );
            this.CustomAttributeValueColumn = new MetadataColumnBlob( this.CustomAttributeTable, "Value", 2 );
            this.FieldMarshalTable = new MetadataTable( this, MetadataTableOrdinal.FieldMarshal, 2 );
            this.FieldMarshalParentColumn = new MetadataColumnCodedToken( this.FieldMarshalTable, "Parent", MetadataCodedTokenType.HasFieldMarshal, 0, true );
            this.FieldMarshalNativeTypeColumn = new MetadataColumnBlob( this.FieldMarshalTable, "NativeType", 1 );
            this.DeclSecurityTable = new MetadataTable( this, MetadataTableOrdinal.DeclSecurity, 3 );
            this.DeclSecurityActionColumn = new MetadataColumnInt16( this.DeclSecurityTable, "Action", 0 );
            this.DeclSecurityParentColumn = new MetadataColumnCodedToken( this.DeclSecurityTable, "Parent", MetadataCodedTokenType.HasDeclSecurity, 1, true );
            this.DeclSecurityPermissionSetColumn = new MetadataColumnBlob( this.DeclSecurityTable, "PermissionSet", 2 );
            this.ClassLayoutTable = new MetadataTable( this, MetadataTableOrdinal.ClassLayout, 3 );
            this.ClassLayoutPackingSizeColumn = new MetadataColumnInt16( this.ClassLayoutTable, "PackingSize", 0 );
            this.ClassLayoutClassSizeColumn = new MetadataColumnInt32( this.ClassLayoutTable, "ClassSize", 1 );
            this.ClassLayoutParentColumn = new MetadataColumnRowIndex( this.ClassLayoutTable, "Parent", MetadataTableOrdinal.TypeDef, 2, true );
            this.FieldLayoutTable = new MetadataTable( this, MetadataTableOrdinal.FieldLayout, 2 );
            this.FieldLayoutOffSetColumn = new MetadataColumnInt32( this.FieldLayoutTable, "OffSet", 0 );
            this.FieldLayoutFieldColumn = new MetadataColumnRowIndex( this.FieldLayoutTable, "Field", MetadataTableOrdinal.Field, 1, true );
            this.StandAloneSigTable = new MetadataTable( this, MetadataTableOrdinal.StandAloneSig, 1 );
            this.StandAloneSigSignatureColumn = new MetadataColumnBlob( this.StandAloneSigTable, "Signature", 0 );
            this.EventMapTable = new MetadataTable( this, MetadataTableOrdinal.EventMap, 2 );
            // EventMap Parent is created without the trailing true, unlike the sort-key columns of
            // sorted tables such as ClassLayout Parent. PropertyMap Parent below is created the
            // same way.
            this.EventMapParentColumn = new MetadataColumnRowIndex( this.EventMapTable, "Parent", MetadataTableOrdinal.TypeDef, 0 );
            this.EventMapEventListColumn = new MetadataColumnRowIndex( this.EventMapTable, "EventList", MetadataTableOrdinal.Event, 1 );
            this.EventPtrTable = new MetadataTable( this, MetadataTableOrdinal.EventPtr, 1 );
            this.EventPtrEventColumn = new MetadataColumnRowIndex( this.EventPtrTable, "Event", MetadataTableOrdinal.Event, 0 );
            this.EventTable = new MetadataTable( this, MetadataTableOrdinal.Event, 3 );
            this.EventEventFlagsColumn = new MetadataColumnInt16( this.EventTable, "EventFlags", 0 );
            this.EventNameColumn = new MetadataColumnString( this.EventTable, "Name", 1 );
            this.EventEventTypeColumn = new MetadataColumnCodedToken( this.EventTable, "EventType", MetadataCodedTokenType.TypeDefOrRef, 2 );
            this.PropertyMapTable = new MetadataTable( this, MetadataTableOrdinal.PropertyMap, 2 );
            this.PropertyMapParentColumn = new MetadataColumnRowIndex( this.PropertyMapTable, "Parent", MetadataTableOrdinal.TypeDef, 0 );
            this.PropertyMapPropertyListColumn = new MetadataColumnRowIndex( this.PropertyMapTable, "PropertyList", MetadataTableOrdinal.Property, 1 );
            this.PropertyPtrTable = new MetadataTable( this, MetadataTableOrdinal.PropertyPtr, 1 );
            this.PropertyPtrPropertyColumn = new MetadataColumnRowIndex( this.PropertyPtrTable, "Property", MetadataTableOrdinal.Property, 0 );
            this.PropertyTable = new MetadataTable( this, MetadataTableOrdinal.Property, 3 );
            this.PropertyPropFlagsColumn = new MetadataColumnInt16( this.PropertyTable, "PropFlags", 0 );
            this.PropertyNameColumn = new MetadataColumnString( this.PropertyTable, "Name", 1 );
            this.PropertyTypeColumn = new MetadataColumnBlob( this.PropertyTable, "Type", 2 );
            this.MethodSemanticsTable = new MetadataTable( this, MetadataTableOrdinal.MethodSemantics, 3 );
            this.MethodSemanticsSemanticColumn = new MetadataColumnInt16( this.MethodSemanticsTable, "Semantic", 0 );
            this.MethodSemanticsMethodColumn = new MetadataColumnRowIndex( this.MethodSemanticsTable, "Method", MetadataTableOrdinal.Method, 1 );
            this.MethodSemanticsAssociationColumn = new MetadataColumnCodedToken( this.MethodSemanticsTable, "Association", MetadataCodedTokenType.HasSemantic, 2, true );
            this.MethodImplTable = new MetadataTable( this, MetadataTableOrdinal.MethodImpl, 3 );
            this.MethodImplClassColumn = new MetadataColumnRowIndex( this.MethodImplTable, "Class", MetadataTableOrdinal.TypeDef, 0, true );
            this.MethodImplMethodBodyColumn = new MetadataColumnCodedToken( this.MethodImplTable, "MethodBody", MetadataCodedTokenType.MethodDefOrRef, 1 );
            this.MethodImplMethodDefDeclarationColumn = new MetadataColumnCodedToken( this.MethodImplTable, "MethodDefDeclaration", MetadataCodedTokenType.MethodDefOrRef, 2 );
            this.ModuleRefTable = new MetadataTable( this, MetadataTableOrdinal.ModuleRef, 1 );
            this.ModuleRefNameColumn = new MetadataColumnString( this.ModuleRefTable, "Name", 0 );
            this.TypeSpecTable = new MetadataTable( this, MetadataTableOrdinal.TypeSpec, 1 );
            this.TypeSpecSignatureColumn = new MetadataColumnBlob( this.TypeSpecTable, "Signature", 0 );
            this.ImplMapTable = new MetadataTable( this, MetadataTableOrdinal.ImplMap, 4 );
            this.ImplMapMappingFlagsColumn = new MetadataColumnInt16( this.ImplMapTable, "MappingFlags", 0 );
            this.ImplMapMemberForwardedColumn = new MetadataColumnCodedToken( this.ImplMapTable, "MemberForwarded", MetadataCodedTokenType.MemberForwarded, 1, true );
            this.ImplMapImportNameColumn = new MetadataColumnString( this.ImplMapTable, "ImportName", 2 );
            this.ImplMapImportScopeColumn = new MetadataColumnRowIndex( this.ImplMapTable, "ImportScope", MetadataTableOrdinal.ModuleRef, 3 );
            this.FieldRVATable = new MetadataTable( this, MetadataTableOrdinal.FieldRva, 2 );
            this.FieldRVARVAColumn = new MetadataColumnInt32( this.FieldRVATable, "RVA", 0 );
            this.FieldRVAFieldColumn = new MetadataColumnRowIndex( this.FieldRVATable, "Field", MetadataTableOrdinal.Field, 1, true );
            this.EncLogTable = new MetadataTable( this, MetadataTableOrdinal.EncLog, 2 );
            this.EncLogTokenColumn = new MetadataColumnInt32( this.EncLogTable, "Token", 0 );
            this.EncLogFuncCodeColumn = new MetadataColumnInt32( this.EncLogTable, "FuncCode", 1 );
            this.EncMapTable = new MetadataTable( this, MetadataTableOrdinal.EncMap, 1 );
            this.EncMapTokenColumn = new MetadataColumnInt32( this.EncMapTable, "Token", 0 );
            // Assembly and AssemblyRef both declare 9 columns, but they differ in layout. Assembly
            // starts with HashAlgId at index 0, while AssemblyRef starts with MajorVersion at
            // index 0 and ends with HashValue at index 8.
            this.AssemblyTable = new MetadataTable( this, MetadataTableOrdinal.Assembly, 9 );
            this.AssemblyHashAlgIdColumn = new MetadataColumnInt32( this.AssemblyTable, "HashAlgId", 0 );
            this.AssemblyMajorVersionColumn = new MetadataColumnInt16( this.AssemblyTable, "MajorVersion", 1 );
            this.AssemblyMinorVersionColumn = new MetadataColumnInt16( this.AssemblyTable, "MinorVersion", 2 );
            this.AssemblyBuildNumberColumn = new MetadataColumnInt16( this.AssemblyTable, "BuildNumber", 3 );
            this.AssemblyRevisionNumberColumn = new MetadataColumnInt16( this.AssemblyTable, "RevisionNumber", 4 );
            this.AssemblyFlagsColumn = new MetadataColumnInt32( this.AssemblyTable, "Flags", 5 );
            this.AssemblyPublicKeyColumn = new MetadataColumnBlob( this.AssemblyTable, "PublicKey", 6 );
            this.AssemblyNameColumn = new MetadataColumnString( this.AssemblyTable, "Name", 7 );
            this.AssemblyLocaleColumn = new MetadataColumnString( this.AssemblyTable, "Locale", 8 );
            this.AssemblyProcessorTable = new MetadataTable( this, MetadataTableOrdinal.AssemblyProcessor, 1 );
            this.AssemblyProcessorProcessorColumn = new MetadataColumnInt32( this.AssemblyProcessorTable, "Processor", 0 );
            this.AssemblyOSTable = new MetadataTable( this, MetadataTableOrdinal.AssemblyOS, 3 );
            this.AssemblyOSOSPlatformIdColumn = new MetadataColumnInt32( this.AssemblyOSTable, "OSPlatformId", 0 );
            this.AssemblyOSOSMajorVersionColumn = new MetadataColumnInt32( this.AssemblyOSTable, "OSMajorVersion", 1 );
            this.AssemblyOSOSMinorVersionColumn = new MetadataColumnInt32( this.AssemblyOSTable, "OSMinorVersion", 2 );
            this.AssemblyRefTable = new MetadataTable( this, MetadataTableOrdinal.AssemblyRef, 9 );
            this.AssemblyRefMajorVersionColumn = new MetadataColumnInt16( this.AssemblyRefTable, "MajorVersion", 0 );
            this.AssemblyRefMinorVersionColumn = new MetadataColumnInt16( this.AssemblyRefTable, "MinorVersion", 1 );
            this.AssemblyRefBuildNumberColumn = new MetadataColumnInt16( this.AssemblyRefTable, "BuildNumber", 2 );
            this.AssemblyRefRevisionNumberColumn = new MetadataColumnInt16( this.AssemblyRefTable, "RevisionNumber", 3 );
            this.AssemblyRefFlagsColumn = new MetadataColumnInt32( this.AssemblyRefTable, "Flags", 4 );
            this.AssemblyRefPublicKeyOrTokenColumn = new MetadataColumnBlob( this.AssemblyRefTable, "PublicKeyOrToken", 5 );
            this.AssemblyRefNameColumn = new MetadataColumnString( this.AssemblyRefTable, "Name", 6 );
            this.AssemblyRefLocaleColumn = new MetadataColumnString( this.AssemblyRefTable, "Locale", 7 );
            this.AssemblyRefHashValueColumn = new MetadataColumnBlob( this.AssemblyRefTable, "HashValue", 8 );
            this.AssemblyRefProcessorTable = new MetadataTable( this, MetadataTableOrdinal.AssemblyRefProcessor, 2 );
            this.AssemblyRefProcessorProcessorColumn = new MetadataColumnInt32( this.AssemblyRefProcessorTable, "Processor", 0 );
            this.AssemblyRefProcessorAssemblyRefColumn = new MetadataColumnRowIndex( this.AssemblyRefProcessorTable, "AssemblyRef", MetadataTableOrdinal.AssemblyRef, 1 );
            this.AssemblyRefOSTable = new MetadataTable( this, MetadataTableOrdinal.AssemblyRefOS, 4 );
            this.AssemblyRefOSOSPlatformIdColumn = new MetadataColumnInt32( this.AssemblyRefOSTable, "OSPlatformId", 0 );
            this.AssemblyRefOSOSMajorVersionColumn = new MetadataColumnInt32( this.AssemblyRefOSTable, "OSMajorVersion", 1 );
            this.AssemblyRefOSOSMinorVersionColumn = new MetadataColumnInt32( this.AssemblyRefOSTable, "OSMinorVersion", 2 );
            this.AssemblyRefOSAssemblyRefColumn = new MetadataColumnRowIndex( this.AssemblyRefOSTable, "AssemblyRef", MetadataTableOrdinal.AssemblyRef, 3 );
            this.FileTable = new MetadataTable( this, MetadataTableOrdinal.File, 3 );
            this.FileFlagsColumn = new MetadataColumnInt32( this.FileTable, "Flags", 0 );
            this.FileNameColumn = new MetadataColumnString( this.FileTable, "Name", 1 );
            this.FileHashValueColumn = new MetadataColumnBlob( this.FileTable, "HashValue", 2 );
            this.ExportedTypeTable = new MetadataTable( this, MetadataTableOrdinal.ExportedType, 5 );
            this.ExportedTypeFlagsColumn = new MetadataColumnInt32( this.ExportedTypeTable, "Flags", 0 );
            // TypeDefId is created as an Int32 column, not as a row index, so no target table
            // ordinal is attached to it.
            this.ExportedTypeTypeDefIdColumn = new MetadataColumnInt32( this.ExportedTypeTable, "TypeDefId", 1 );
            this.ExportedTypeTypeNameColumn = new MetadataColumnString( this.ExportedTypeTable, "TypeName", 2 );
            this.ExportedTypeTypeNamespaceColumn = new MetadataColumnString( this.ExportedTypeTable, "TypeNamespace", 3 );
            this.ExportedTypeImplementationColumn = new MetadataColumnCodedToken( this.ExportedTypeTable, "Implementation", MetadataCodedTokenType.Implementation, 4 );
            this.ManifestResourceTable = new MetadataTable( this, MetadataTableOrdinal.ManifestResource, 4 );
            this.ManifestResourceOffsetColumn = new MetadataColumnInt32( this.ManifestResourceTable, "Offset", 0 );
            this.ManifestResourceFlagsColumn = new MetadataColumnInt32( this.ManifestResourceTable, "Flags", 1 );
            this.ManifestResourceNameColumn = new MetadataColumnString( this.ManifestResourceTable, "Name", 2 );
            this.ManifestResourceImplementationColumn = new MetadataColumnCodedToken( this.ManifestResourceTable, "Implementation", MetadataCodedTokenType.Implementation, 3 );
            this.NestedClassTable = new MetadataTable( this, MetadataTableOrdinal.NestedClass, 2 );
            this.NestedClassNestedClassColumn = new MetadataColumnRowIndex( this.NestedClassTable, "NestedClass", MetadataTableOrdinal.TypeDef, 0, true );
            this.NestedClassEnclosingClassColumn = new MetadataColumnRowIndex( this.NestedClassTable, "EnclosingClass", MetadataTableOrdinal.TypeDef, 1 );
            this.GenericParamTable = new MetadataTable( this, MetadataTableOrdinal.GenericParam, 4 );
            this.GenericParamNumberColumn = new MetadataColumnInt16( this.GenericParamTable, "Number", 0 );
            this.GenericParamFlagsColumn = new MetadataColumnInt16( this.GenericParamTable, "Flags", 1 );
            this.GenericParamOwnerColumn = new MetadataColumnCodedToken( this.GenericParamTable, "Owner", MetadataCodedTokenType.TypeOrMethodDef, 2, true );
            this.GenericParamNameColumn = new MetadataColumnString( this.GenericParamTable, "Name", 3 );
            this.MethodSpecTable = new MetadataTable( this, MetadataTableOrdinal.MethodSpec, 2 );
            this.MethodSpecMethodColumn = new MetadataColumnCodedToken( this.MethodSpecTable, "Method", MetadataCodedTokenType.MethodDefOrRef, 0 );
            this.MethodSpecInstantiationColumn = new MetadataColumnBlob( this.MethodSpecTable, "Instantiation", 1 );
            this.GenericParamConstraintTable = new MetadataTable( this, MetadataTableOrdinal.GenericParamConstraint, 2 );
            this.GenericParamConstraintOwnerColumn = new MetadataColumnRowIndex( this.GenericParamConstraintTable, "Owner", MetadataTableOrdinal.GenericParam, 0, true );
            this.GenericParamConstraintConstraintColumn = new MetadataColumnCodedToken( this.GenericParamConstraintTable, "Constraint", MetadataCodedTokenType.TypeDefOrRef, 1 );
            this.DocumentTable = new MetadataTable( this, MetadataTableOrdinal.Document, 4 );
            // Name is created as a Blob column, unlike the String name columns of the ECMA-335
            // tables above.
            this.DocumentNameColumn = new MetadataColumnBlob( this.DocumentTable, "Name", 0 );
            this.DocumentHashAlgorithmColumn = new MetadataColumnGuid( this.DocumentTable, "HashAlgorithm", 1 );
            this.DocumentHashColumn = new MetadataColumnBlob( this.DocumentTable, "Hash", 2 );
            this.DocumentLanguageColumn = new MetadataColumnGuid( this.DocumentTable, "Language", 3 );
            this.MethodDebugInformationTable = new MetadataTable( this, MetadataTableOrdinal.MethodDebugInformation, 2 );
            this.MethodDebugInformationDocumentColumn = new MetadataColumnRowIndex( this.MethodDebugInformationTable, "Document", MetadataTableOrdinal.Document, 0 );
            this.MethodDebugInformationSequencePointsColumn = new MetadataColumnBlob( this.MethodDebugInformationTable, "SequencePoints", 1 );
            this.LocalScopeTable = new MetadataTable( this, MetadataTableOrdinal.LocalScope, 6 );
            // Only Method takes the trailing true, although the standard orders LocalScope rows by
            // StartOffset and Length as well.
            this.LocalScopeMethodColumn = new MetadataColumnRowIndex( this.LocalScopeTable, "Method", MetadataTableOrdinal.Method, 0, true );
            this.LocalScopeImportScopeColumn = new MetadataColumnRowIndex( this.LocalScopeTable, "ImportScope", MetadataTableOrdinal.ImportScope, 1 );
            this.LocalScopeVariableListColumn = new MetadataColumnRowIndex( this.LocalScopeTable, "VariableList", MetadataTableOrdinal.LocalVariable, 2 );
            this.LocalScopeConstantListColumn = new MetadataColumnRowIndex( this.LocalScopeTable, "ConstantList", MetadataTableOrdinal.LocalConstant, 3 );
            this.LocalScopeStartOffsetColumn = new MetadataColumnInt32( this.LocalScopeTable, "StartOffset", 4 );
            this.LocalScopeLengthColumn = new MetadataColumnInt32( this.LocalScopeTable, "Length", 5 );
            this.LocalVariableTable = new MetadataTable( this, MetadataTableOrdinal.LocalVariable, 3 );
            this.LocalVariableAttributesColumn = new MetadataColumnInt16( this.LocalVariableTable, "Attributes", 0 );
            this.LocalVariableIndexColumn = new MetadataColumnInt16( this.LocalVariableTable, "Index", 1 );
            this.LocalVariableNameColumn = new MetadataColumnString( this.LocalVariableTable, "Name", 2 );
            this.LocalConstantTable = new MetadataTable( this, MetadataTableOrdinal.LocalConstant, 2 );
            this.LocalConstantNameColumn = new MetadataColumnString( this.LocalConstantTable, "Name", 0 );
            this.LocalConstantSignatureColumn = new MetadataColumnBlob( this.LocalConstantTable, "Signature", 1 );
            this.ImportScopeTable = new MetadataTable( this, MetadataTableOrdinal.ImportScope, 2 );
            // Parent targets ImportScope, the same table it belongs to, so import scopes form a
            // tree inside a single table.
            this.ImportScopeParentColumn = new MetadataColumnRowIndex( this.ImportScopeTable, "Parent", MetadataTableOrdinal.ImportScope, 0 );
            this.ImportScopeImportsColumn = new MetadataColumnBlob( this.ImportScopeTable, "Imports", 1 );
            this.StateMachineMethodTable = new MetadataTable( this, MetadataTableOrdinal.StateMachineMethod, 2 );
            this.StateMachineMethodMoveNextMethodColumn = new MetadataColumnRowIndex( this.StateMachineMethodTable, "MoveNextMethod", MetadataTableOrdinal.Method, 0, true );
            this.StateMachineMethodKickoffMethodColumn = new MetadataColumnRowIndex( this.StateMachineMethodTable, "KickoffMethod", MetadataTableOrdinal.Method, 1 );
            this.CustomDebugInformationTable = new MetadataTable( this, MetadataTableOrdinal.CustomDebugInformation, 3 );
            this.CustomDebugInformationParentColumn = new MetadataColumnCodedToken( this.CustomDebugInformationTable, "Parent", MetadataCodedTokenType.HasCustomDebugInformation, 0, true );
            this.CustomDebugInformationKindColumn = new MetadataColumnGuid( this.CustomDebugInformationTable, "Kind", 1 );
            this.CustomDebugInformationValueColumn = new MetadataColumnBlob( this.CustomDebugInformationTable, "Value", 2 );
        }
    }
}
