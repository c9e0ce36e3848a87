using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Debug;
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
        /// get tokens (the writer emits them only where referenced), and the generic parameter constraints take the form
        /// of this module and ask for their rows.
        /// </summary>
        internal void PreCompilationVisit( PreCompilationVisitor visitor )
        {
            this.Tables.AssignTransientTokens();

            foreach ( GenericParameterDeclaration genericParameter in this.Tables.GetDeclarations( TokenType.GenericParam ).OfType<GenericParameterDeclaration>().ToArray() )
            {
                foreach ( GenericParameterConstraintDeclaration constraint in genericParameter.Constraints.ToArray() )
                {
                    constraint.PreCompilationVisit( visitor );
                }
            }
        }
    }

    public sealed partial class GenericParameterDeclaration
    {
        private GenericParameterConstraintDeclarationCollection constraints;

        /// <summary>
        /// Gets the type constraints of the parameter.
        /// </summary>
        public GenericParameterConstraintDeclarationCollection Constraints
            => this.constraints ??= new GenericParameterConstraintDeclarationCollection( this, "constraints" );
    }

    public sealed partial class ModuleReader
    {
        partial void ReadNamedArguments( byte[] blob, MemberValuePairCollection namedArguments )
        {
            if ( blob == null || blob.Length == 0 )
                return;

            unsafe
            {
                fixed ( byte* bytes = blob )
                {
                    BufferReader buffer = new BufferReader( bytes, blob.Length );
                    int count = (int) buffer.ReadCompressedUInt32();
                    for ( int i = 0; i < count; i++ )
                    {
                        MemberKind memberKind = buffer.ReadByte() == 0x53 /* FIELD; 0x54 is PROPERTY */ ? MemberKind.Field : MemberKind.Property;
                        SerializationType type = SerializationType.ReadType( this.module, ref buffer );
                        string name = SerializationStrings.ReadSerString( ref buffer );
                        namedArguments.Add( new MemberValuePair( memberKind, i, name, new SerializedValue( type, type.ReadValue( ref buffer ) ) ) );
                    }
                }
            }
        }

        partial void ReadGenericParameterConstraints()
        {
            foreach ( GenericParameterConstraintHandle handle in Enumerable.Range( 1, this.metadata.GetTableRowCount( TableIndex.GenericParamConstraint ) )
                                                                       .Select( MetadataTokens.GenericParameterConstraintHandle ) )
            {
                GenericParameterConstraint row = this.metadata.GetGenericParameterConstraint( handle );
                GenericParameterDeclaration parameter = this.Get<GenericParameterDeclaration>( row.Parameter );
                ITypeSignature type = this.Get<ITypeSignature>( row.Type );
                if ( parameter == null || type == null )
                    continue;

                GenericParameterConstraintDeclaration constraint = new GenericParameterConstraintDeclaration { ConstraintType = type };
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
    public sealed class GenericParameterConstraintDeclarationCollection : TokenOrderedDeclarationCollection<GenericParameterConstraintDeclaration>
    {
        internal GenericParameterConstraintDeclarationCollection( Declaration parent, string role ) : base( parent, role )
        {
        }

        protected override bool RequiresEmitOrdering => false;
    }
}
