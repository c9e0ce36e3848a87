using System.Linq;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    internal partial class PreCompilationVisitor
    {
        /// <summary>
        /// Requires the rows of the tables that hold no declarations of their own (maps, layouts, semantics, constants,
        /// marshalling, P/Invoke maps, local signatures) and of the owned rows the module's tables do not count: as many as
        /// the declarations may ask for. The writer writes only the rows it allocates, so these are upper bounds.
        /// </summary>
        private void RequireOwnedRows( ModuleDeclaration module )
        {
            TypeDefDeclaration[] types = module.Tables.GetDeclarations( TokenType.TypeDef ).OfType<TypeDefDeclaration>().ToArray();
            MethodDefDeclaration[] methods = module.Tables.GetDeclarations( TokenType.MethodDef ).OfType<MethodDefDeclaration>().ToArray();
            int fields = module.Tables.GetTableSize( TokenType.FieldDef );
            int parameters = module.Tables.GetTableSize( TokenType.ParamDef );
            int properties = module.Tables.GetTableSize( TokenType.Property );

            // The module is the one row of its table; the writer maps it by its token like the other declarations.
            if ( module.Tables.GetDeclaration( module.MetadataToken ) == null )
            {
                module.Tables.AddReadDeclaration( module );
                this.tableSizes[(int) MetadataTableOrdinal.Module] = module.Tables.GetTableSize( TokenType.Module );
            }

            this.RequireIfUncounted( module, MetadataTableOrdinal.PropertyMap, types.Count( t => t.Properties.Count > 0 ) );
            this.RequireIfUncounted( module, MetadataTableOrdinal.EventMap, types.Count( t => t.Events.Count > 0 ) );
            this.RequireIfUncounted( module, MetadataTableOrdinal.NestedClass, types.Length );
            this.RequireIfUncounted( module, MetadataTableOrdinal.ClassLayout, types.Length );
            this.RequireIfUncounted( module, MetadataTableOrdinal.InterfaceImpl, types.Sum( t => t.InterfaceImplementations.Count ) );
            this.RequireIfUncounted( module, MetadataTableOrdinal.MethodImpl, methods.Sum( m => m.InterfaceImplementations.Count ) );
            this.RequireIfUncounted( module, MetadataTableOrdinal.ImplMap, methods.Length );
            this.RequireIfUncounted( module, MetadataTableOrdinal.FieldLayout, fields );
            this.RequireIfUncounted( module, MetadataTableOrdinal.FieldRva, fields );
            this.RequireIfUncounted( module, MetadataTableOrdinal.FieldMarshal, fields + parameters );
            this.RequireIfUncounted( module, MetadataTableOrdinal.Constant, fields + parameters + properties );
            this.RequireIfUncounted( module, MetadataTableOrdinal.MethodSemantics,
                                     module.Tables.GetDeclarations( TokenType.Property ).OfType<PropertyDeclaration>().Sum( p => p.Members.Count ) +
                                     module.Tables.GetDeclarations( TokenType.Event ).OfType<EventDeclaration>().Sum( e => e.Members.Count ) );

            // A local-variable signature per method body, and as many again for the local constants of the symbols.
            this.RequireMetadataTable( MetadataTableOrdinal.StandAloneSig, 2 * methods.Length );
        }

        private void RequireIfUncounted( ModuleDeclaration module, MetadataTableOrdinal table, int rows )
        {
            if ( module.Tables.GetTableSize( table ) == 0 )
                this.RequireMetadataTable( table, rows );
        }
    }
}
