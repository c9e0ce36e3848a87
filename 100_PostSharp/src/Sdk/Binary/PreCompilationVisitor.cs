using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Executes operations on the module before binary generation.
    /// </summary>
    internal class PreCompilationVisitor
    {
        private readonly int[] tableSizes;

        /// <summary>
        /// Initializes a new <see cref="PreCompilationVisitor"/>.
        /// </summary>
        /// <param name="module">Module whose table sizes are read.</param>
        /// <param name="metadataOnly">Whether only metadata is generated.</param>
        public PreCompilationVisitor( ModuleDeclaration module, bool metadataOnly )
        {
            this.MetadataOnly = metadataOnly;

            this.tableSizes = new int[56];

            for ( int i = 0 ; i < 56 ; i++ )
            {
                this.tableSizes[i] = module.Tables.GetTableSize( TokenTypeHelper.FromOrdinal( i ) );
            }
        }

        /// <summary>
        /// Returns the array of requested table sizes.
        /// </summary>
        /// <returns>An array of table sizes.</returns>
        public int[] GetTableSizes()
        {
            return (int[]) this.tableSizes.Clone();
        }


        public bool MetadataOnly { get; private set; }

        /// <summary>
        /// Requires a subset size in a metadata table.
        /// </summary>
        /// <param name="table">Metadata table in which we require to increase the size.</param>
        /// <param name="rows">Increment size of the table, in number of rows.</param>
        public void RequireMetadataTable( Metadata.MetadataTableOrdinal table, int rows )
        {
            this.tableSizes[(int) table] += rows;
        }

    }
}
