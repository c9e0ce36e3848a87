using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// The token map of a module (<see cref="ModuleDeclaration.Tables"/>): each metadata declaration of the module by its
    /// token. The reader files the declarations it reads under their tokens; a declaration added later gets the next free
    /// token of its table (weakly referenced declarations, which the writer emits only when used, are kept apart).
    /// </summary>
    public sealed partial class MetadataDeclarationTables
    {
        private readonly Dictionary<TokenType, List<MetadataDeclaration>> tables = new Dictionary<TokenType, List<MetadataDeclaration>>();
        private readonly HashSet<MetadataDeclaration> transient = new HashSet<MetadataDeclaration>();

        private List<MetadataDeclaration> GetTable( TokenType tokenType )
        {
            if ( !this.tables.TryGetValue( tokenType, out List<MetadataDeclaration> table ) )
            {
                table = new List<MetadataDeclaration>();
                this.tables.Add( tokenType, table );
            }

            return table;
        }

        /// <summary>
        /// Files a declaration under the token it already has (the reader's path).
        /// </summary>
        public void AddReadDeclaration( MetadataDeclaration declaration )
        {
            MetadataToken token = declaration.MetadataToken;
            List<MetadataDeclaration> table = this.GetTable( token.TokenType );
            while ( table.Count <= token.Index )
                table.Add( null );
            table[token.Index] = declaration;
        }

        /// <summary>
        /// Gives a new declaration the next token of its table, and returns it.
        /// </summary>
        public MetadataToken AddStronglyReferencedDeclaration( MetadataDeclaration declaration )
        {
            TokenType tokenType = declaration.GetTokenType();
            List<MetadataDeclaration> table = this.GetTable( tokenType );
            table.Add( declaration );
            MetadataToken token = new MetadataToken( tokenType, table.Count - 1 );
            declaration.SetMetadataTokenCore( token, false );
            return token;
        }

        public void AddTransientDeclaration( MetadataDeclaration declaration ) => this.transient.Add( declaration );

        /// <summary>
        /// Gives the weakly referenced declarations that have none a token of their table (they stay weakly referenced:
        /// the writer emits them only where something references them), so that the writer's token map covers them.
        /// </summary>
        internal void AssignTransientTokens()
        {
            foreach ( MetadataDeclaration declaration in this.transient.ToArray() )
            {
                if ( !declaration.MetadataToken.IsNull )
                    continue;

                TokenType tokenType = declaration.GetTokenType();
                List<MetadataDeclaration> table = this.GetTable( tokenType );
                table.Add( declaration );
                declaration.SetMetadataTokenCore( new MetadataToken( tokenType, table.Count - 1 ), false );
            }
        }

        public void RemoveTransientDeclaration( MetadataDeclaration declaration ) => this.transient.Remove( declaration );

        public void RemoveDeclaration( MetadataDeclaration declaration )
        {
            MetadataToken token = declaration.MetadataToken;
            if ( this.tables.TryGetValue( token.TokenType, out List<MetadataDeclaration> table ) && token.Index < table.Count &&
                 table[token.Index] == declaration )
            {
                table[token.Index] = null;
            }

            this.transient.Remove( declaration );
        }

        public MetadataDeclaration GetDeclaration( MetadataToken token )
        {
            if ( token.IsNull || !this.tables.TryGetValue( token.TokenType, out List<MetadataDeclaration> table ) || token.Index >= table.Count )
                return null;

            return table[token.Index];
        }

        /// <summary>
        /// Gets the method of a MethodDef or MemberRef token.
        /// </summary>
        public IMethod GetMethod( MetadataToken token ) => this.GetDeclaration( token ) as IMethod;

        public int GetTableSize( TokenType tokenType ) => this.tables.TryGetValue( tokenType, out List<MetadataDeclaration> table ) ? table.Count : 0;

        public int GetTableSize( Binary.Metadata.MetadataTableOrdinal ordinal ) => this.GetTableSize( TokenTypeHelper.FromOrdinal( (int) ordinal ) );

        /// <summary>
        /// Enumerates the declarations of a table in token order.
        /// </summary>
        public IEnumerator<MetadataDeclaration> GetEnumerator( TokenType tokenType ) => this.GetDeclarations( tokenType ).GetEnumerator();

        public IEnumerable<MetadataDeclaration> GetDeclarations( TokenType tokenType )
        {
            if ( !this.tables.TryGetValue( tokenType, out List<MetadataDeclaration> table ) )
                yield break;

            // A copy: callers may add declarations while they enumerate.
            foreach ( MetadataDeclaration declaration in table.ToArray() )
            {
                if ( declaration != null )
                    yield return declaration;
            }
        }
    }
}
