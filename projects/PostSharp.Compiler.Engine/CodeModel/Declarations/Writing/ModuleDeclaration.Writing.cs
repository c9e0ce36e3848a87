/*
 * Prepares a module's metadata for writing and reads part of it back. PreCompilationVisit first
 * gives tokens to declarations, then walks each kind of declaration in the module tables and asks
 * the visitor for the rows of the auxiliary tables those declarations will fill. Last, it lets
 * each generic parameter constraint visit the visitor. On the reading side, ModuleReader decodes
 * the named arguments of an attribute blob, and turns each GenericParamConstraint row into a
 * constraint declaration added to its parameter's lazily created Constraints collection.
 */
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class ModuleDeclaration
    {
        /// <summary>
        /// Gets or sets the reader of the module's symbols (set by whoever reads them); the writer asks it for the
        /// symbol writer of the output.
        /// </summary>
        internal IDebugReader DebugReader { get; set; }

        /// <summary>
        /// Prepares the module for the writer, which sizes its tables from the visitor: the weakly referenced declarations
        /// get tokens (the writer emits them only where referenced); the tables whose rows no declaration stands for (maps,
        /// layouts, constants, marshalling, data, semantics, P/Invoke maps, local signatures) ask for the rows the
        /// declarations need; the generic parameter constraints take the form of this module and ask for theirs.
        /// </summary>
        internal void PreCompilationVisit( PreCompilationVisitor visitor )
        {
            // Done first, ahead of the walks below that enumerate declarations from these same
            // tables.
            this.Tables.AssignTransientTokens();

            foreach ( TypeDefDeclaration type in this.GetDeclarations<TypeDefDeclaration>( TokenType.TypeDef ) )
            {
                if ( type.Properties.Count > 0 )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.PropertyMap, 1 );
                if ( type.Events.Count > 0 )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.EventMap, 1 );
                if ( type.DeclaringType != null )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.NestedClass, 1 );
                // One ClassLayout row holds both packing and size, so a type with alignment 0 and
                // size 16 still asks for exactly one row.
                if ( type.ExplicitAlignment != 0 || type.ExplicitTypeSize != 0 )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.ClassLayout, 1 );
                // Asked for even when the count is zero; each implemented interface needs its own
                // row.
                visitor.RequireMetadataTable( MetadataTableOrdinal.InterfaceImpl, type.InterfaceImplementations.Count );
            }

            foreach ( FieldDefDeclaration field in this.GetDeclarations<FieldDefDeclaration>( TokenType.FieldDef ) )
            {
                // -1 marks "no explicit offset"; 0 is a real offset and still needs a FieldLayout
                // row.
                if ( field.Offset != -1 )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.FieldLayout, 1 );
                if ( field.MarshalType != null )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.FieldMarshal, 1 );
                if ( field.InitialValue != null )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.FieldRva, 1 );
                if ( field.LiteralValue != null )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.Constant, 1 );
            }

            foreach ( MethodDefDeclaration method in this.GetDeclarations<MethodDefDeclaration>( TokenType.MethodDef ) )
            {
                if ( method.PInvokeMap != null )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.ImplMap, 1 );

                // The signature of the local variables, and of local constants in the symbols.
                visitor.RequireMetadataTable( MetadataTableOrdinal.StandAloneSig, 2 );
                visitor.RequireMetadataTable( MetadataTableOrdinal.MethodImpl, method.InterfaceImplementations.Count );

                // The return parameter is appended when present, because it can carry a default
                // value or marshalling just like the ordinary parameters.
                foreach ( ParameterDeclaration parameter in method.Parameters.Concat( method.ReturnParameter != null ? new[] { method.ReturnParameter } : new ParameterDeclaration[0] ) )
                {
                    if ( parameter.DefaultValue != null )
                        visitor.RequireMetadataTable( MetadataTableOrdinal.Constant, 1 );
                    // Parameter marshalling goes in the same FieldMarshal table as field
                    // marshalling.
                    if ( parameter.MarshalType != null )
                        visitor.RequireMetadataTable( MetadataTableOrdinal.FieldMarshal, 1 );
                }
            }

            foreach ( PropertyDeclaration property in this.GetDeclarations<PropertyDeclaration>( TokenType.Property ) )
            {
                if ( property.DefaultValue != null )
                    visitor.RequireMetadataTable( MetadataTableOrdinal.Constant, 1 );
                // One semantics row per accessor or other member linked to the property; the event
                // loop below does the same.
                visitor.RequireMetadataTable( MetadataTableOrdinal.MethodSemantics, property.Members.Count );
            }

            foreach ( EventDeclaration @event in this.GetDeclarations<EventDeclaration>( TokenType.Event ) )
            {
                visitor.RequireMetadataTable( MetadataTableOrdinal.MethodSemantics, @event.Members.Count );
            }

            foreach ( GenericParameterDeclaration genericParameter in this.GetDeclarations<GenericParameterDeclaration>( TokenType.GenericParam ) )
            {
                // Iterates a copied array, so changes the constraint's visit makes to the
                // collection cannot disturb the loop.
                foreach ( GenericParameterConstraintDeclaration constraint in genericParameter.Constraints.ToArray() )
                {
                    constraint.PreCompilationVisit( visitor );
                }
            }
        }

        /// <summary>
        /// OfType drops rows of that token type that are not a T; ToArray fixes the set before the
        /// caller walks it.
        /// </summary>
        private T[] GetDeclarations<T>( TokenType tokenType ) => this.Tables.GetDeclarations( tokenType ).OfType<T>().ToArray();
    }

    public sealed partial class GenericParameterDeclaration
    {
        /// <summary>
        /// Stays null until Constraints is first read.
        /// </summary>
        private GenericParameterConstraintDeclarationCollection constraints;

        /// <summary>
        /// Gets the type constraints of the parameter.
        /// </summary>
        public GenericParameterConstraintDeclarationCollection Constraints
            => this.constraints ??= new GenericParameterConstraintDeclarationCollection( this, "constraints" );
    }

    public sealed partial class ModuleReader
    {
        private void ReadNamedArguments( byte[] blob, MemberValuePairCollection namedArguments )
        {
            // A missing or empty blob means the attribute has no named arguments, so the
            // collection is left unchanged.
            if ( blob == null || blob.Length == 0 )
                return;

            unsafe
            {
                // Pins the array so BufferReader can read it through a raw pointer; the reader is
                // valid only inside this block.
                fixed ( byte* bytes = blob )
                {
                    BufferReader buffer = new BufferReader( bytes, blob.Length );
                    // The count is read as a compressed unsigned integer; for example, the single
                    // byte 0x02 gives two named arguments.
                    int count = (int) buffer.ReadCompressedUInt32();
                    for ( int i = 0; i < count; i++ )
                    {
                        // Any kind byte other than 0x53 is read as a property.
                        MemberKind memberKind = buffer.ReadByte() == 0x53 /* FIELD; 0x54 is PROPERTY */ ? MemberKind.Field : MemberKind.Property;
                        SerializationType type = SerializationType.ReadType( this.module, ref buffer );
                        string name = SerializationStrings.ReadSerString( ref buffer );
                        // The type is read before the name and drives how many bytes the value
                        // consumes; i records the argument's position in the blob.
                        namedArguments.Add( new MemberValuePair( memberKind, i, name, new SerializedValue( type, type.ReadValue( ref buffer ) ) ) );
                    }
                }
            }
        }

        private void ReadGenericParameterConstraints()
        {
            // Metadata rows are numbered from 1, so a table with 3 rows yields handles 1, 2 and 3;
            // an empty table yields none.
            foreach ( GenericParameterConstraintHandle handle in Enumerable.Range( 1, this.metadata.GetTableRowCount( TableIndex.GenericParamConstraint ) )
                                                                       .Select( MetadataTokens.GenericParameterConstraintHandle ) )
            {
                GenericParameterConstraint row = this.metadata.GetGenericParameterConstraint( handle );
                GenericParameterDeclaration parameter = this.Get<GenericParameterDeclaration>( row.Parameter );
                ITypeSignature type = this.Get<ITypeSignature>( row.Type );
                // A row whose parameter or type cannot be resolved is skipped and never
                // registered.
                if ( parameter == null || type == null )
                    continue;

                GenericParameterConstraintDeclaration constraint = new GenericParameterConstraintDeclaration { ConstraintType = type };
                // Registered under its handle before being attached to the parameter.
                this.Register( constraint, handle );
                parameter.Constraints.Add( constraint );
            }
        }
    }
}

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// The type constraints of a generic parameter.
    /// </summary>
    public sealed partial class GenericParameterConstraintDeclarationCollection : TokenOrderedDeclarationCollection<GenericParameterConstraintDeclaration>
    {
        internal GenericParameterConstraintDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        /// <summary>
        /// Tells the base class that constraints need no reordering when emitted, so they keep the
        /// order in which they were added.
        /// </summary>
        protected override bool RequiresEmitOrdering => false;
    }
}
