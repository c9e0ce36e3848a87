/*
 * Gives declarations new metadata tokens, per table, in the order they are first mapped. There is
 * one Table per ordinal, and a token type's top byte selects it. Each Table keeps an
 * old-index-to-new-index array and a new-index-to-declaration array, and hands out new indexes
 * from its growing Size. GetTableSizes reports those counts. Mapping the same declaration again
 * returns the same token. GetNewTokenFromOldToken and GetDeclarationFromNewToken look up the
 * mapping in either direction.
 */
using System;
using System.Collections;
using System.Globalization;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Metadata;

internal sealed class MetadataDeclarationMapping : IDisposable
{
    private readonly Table[] tables;
    private readonly ModuleDeclaration module;

    public MetadataDeclarationMapping( ModuleDeclaration module, int[] newTableSizes )
    {
        this.module = module;
        this.tables = new Table[56];
        for ( var i = 0; i < this.tables.Length; i++ )
        {
            // Shifting the ordinal into the top byte forms the token type; for example, i = 2
            // gives 0x02000000.
            var tokenType = (TokenType) (i << 24);
            // Old capacity is the module's current table size; new capacity comes from
            // newTableSizes, which needs at least 56 entries.
            this.tables[i] = new Table( tokenType, module.Tables.GetTableSize( (MetadataTableOrdinal) i ), newTableSizes[i] );
        }
    }

    /// <summary>
    /// Maps a <see cref="MetadataDeclaration"/> and returns its new token.
    /// </summary>
    /// <param name="declaration">The declaration to be mapped to a new token.</param>
    /// <returns>The new metadata token of <paramref name="declaration"/>.</returns>
    public MetadataToken MapDeclaration( MetadataDeclaration declaration )
    {
        MetadataToken newToken;
        var create = true;
        // create is always true here, so an unmapped declaration is appended; whether that
        // happened is not reported.
        this.GetTable( declaration.MetadataToken.TokenType ).MapDeclaration( declaration, ref create, out newToken );
        return newToken;
    }

    public MetadataDeclaration GetDeclarationFromNewToken( MetadataToken token )
    {
        return this.GetTable( token.TokenType ).GetDeclarationFromNewToken( token );
    }

    /// <summary>
    /// Maps a <see cref="MetadataDeclaration"/> and returns its new token.
    /// </summary>
    /// <param name="declaration">The declaration to be mapped to a new token.</param>
    /// <param name="token">The new metadata token of <paramref name="declaration"/>.</param>
    /// <param name="created">Whether a new mapping was created for <paramref name="declaration"/>.</param>
    public void MapDeclaration( MetadataDeclaration declaration, out MetadataToken token, out bool created )
    {
        if ( declaration == null )
        {
            token = MetadataToken.Null;
            created = false;
        }
        else
        {
            bool create = true;
            this.GetTable( declaration.MetadataToken.TokenType ).MapDeclaration( declaration, ref create, out token );

            // GetNewIndex resets create to false when a mapping already existed, so created is
            // true only when this call appended it.
            created = create;
        }
    }

    public int GetTableSize( MetadataTableOrdinal table )
    {
        return this.tables[(int) table].Size;
    }

    public int[] GetTableSizes()
    {
        int[] sizes = new int[this.tables.Length];
        for ( int i = 0; i < sizes.Length; i++ )
        {
            sizes[i] = this.tables[i].Size;
        }

        return sizes;
    }

    public Range<MetadataToken> MapDeclarations( TokenType tokenType, IEnumerable declarations )
    {
        // With an empty sequence both ends stay Null. The ends are the tokens of the first and
        // last declarations enumerated, which are consecutive only when each was newly appended.
        MetadataToken firstNewToken = MetadataToken.Null;
        MetadataToken lastNewToken = MetadataToken.Null;
        Table table = this.GetTable( tokenType );
        foreach ( MetadataDeclaration declaration in declarations )
        {
            var create = true;
            table.MapDeclaration( declaration, ref create, out lastNewToken );
            if ( firstNewToken.IsNull )
                firstNewToken = lastNewToken;
        }

        return new Range<MetadataToken>( firstNewToken, lastNewToken );
    }

    public MetadataToken GetNewTokenFromOldToken( MetadataToken oldToken )
    {
        if ( oldToken.IsNull )
            return MetadataToken.Null;
        Table table = this.GetTable( oldToken.TokenType );
        if ( table != null )
            return table.GetNewTokenFromOldToken( oldToken );
        else
            return MetadataToken.Null;
    }

    private Table GetTable( TokenType tokenType )
    {
        var tableIndex = GetTableIndex( tokenType );

        return this.tables[tableIndex];
    }

    private static int GetTableIndex( TokenType tokenType )
    {
        // For example, 0x06000000 >> 24 gives table index 6.
        int tableIndex = (int) tokenType >> 24;
        return tableIndex;
    }

    #region IDisposable Members
    public void Dispose()
    {
        // Do nothing
    }
    #endregion

    private sealed class Table
    {
        /// <summary>
        /// Stores new index plus one, so the default 0 means "not mapped yet".
        /// </summary>
        private readonly int[] oldTokenToNewIndex;
        /// <summary>
        /// Indexed by new row index; filled as mappings are appended.
        /// </summary>
        private readonly MetadataDeclaration[] newIndexToDeclarations;
        private readonly TokenType tokenType;

        public int Size { get; private set; }

        public Table( TokenType tokenType, int oldTableCapacity, int newTableCapacity )
        {
            this.oldTokenToNewIndex = new int[oldTableCapacity];
            this.newIndexToDeclarations = new MetadataDeclaration[newTableCapacity];
            this.tokenType = tokenType;
        }

        public void MapDeclaration( MetadataDeclaration declaration, ref bool create, out MetadataToken newToken )
        {
            // The key is the declaration's current token index in the source module.
            var newIndex = this.GetNewIndex( ref create, declaration.MetadataToken.Index, declaration );

            // -1 arises only when create is false and nothing is mapped.
            if ( newIndex == -1 )
            {
                newToken = MetadataToken.Null;
            }
            else
            {
                newToken = MetadataToken.CreateFromIndex( this.tokenType, newIndex );
            }
        }

        public MetadataToken GetNewTokenFromOldToken( MetadataToken oldToken )
        {
            if ( oldToken.Index < 0 || oldToken.Index >= this.oldTokenToNewIndex.Length )
                throw new ArgumentException( $"Value {oldToken} out of bounds.", nameof(oldToken) );

            // Subtracting one undoes the +1 offset stored by GetNewIndex.
            return MetadataToken.CreateFromIndex( this.tokenType, this.oldTokenToNewIndex[oldToken.Index] - 1 );
        }

        public MetadataDeclaration GetDeclarationFromNewToken( MetadataToken newToken )
        {
            return this.newIndexToDeclarations[newToken.Index];
        }

        public override string ToString()
        {
            return string.Format( CultureInfo.InvariantCulture, "{{Mapping TokenType={0}, Capacity={1}, Size={2}}}", this.tokenType, this.oldTokenToNewIndex.Length, this.Size );
        }

        private int GetNewIndex( ref bool create, int oldIndex, MetadataDeclaration oldDeclaration  )
        {
            // An old index outside the module's table size is an assertion failure, not a silent
            // miss.
            if ( oldIndex < 0 || oldIndex >= this.oldTokenToNewIndex.Length )
            {
                throw new AssertionFailedException( $"Metadata token for {oldDeclaration} ({oldDeclaration.MetadataToken}) is out of bounds (map size is {this.oldTokenToNewIndex.Length})." );
            }

            int old = this.oldTokenToNewIndex[oldIndex];
            if ( old == 0 )
            {
                if ( create )
                {

                    // This token is only used for the trace line; callers build the returned token
                    // themselves.
                    var newToken = MetadataToken.CreateFromIndex( this.tokenType, this.Size );

                    CoreTrace.ModuleWriter?.WriteLine( $"Original token {oldDeclaration.MetadataToken} is now mapped to {newToken}." );
                    var newIndex = this.Size;
                    // Example: with Size 0, old index 7 stores 1 at slot 7, puts the declaration
                    // at new index 0, raises Size to 1 and returns 0. Mapping index 7 again finds
                    // 1, clears create and returns 0.
                    this.oldTokenToNewIndex[oldIndex] = newIndex + 1;
                    this.newIndexToDeclarations[newIndex] = oldDeclaration;
                    this.Size++;


                    return newIndex;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                create = false;
                return old - 1;
            }
        }
    }
}
