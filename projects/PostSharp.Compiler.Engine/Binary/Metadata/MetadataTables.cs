using System;
using System.Collections.Generic;
using PostSharp.Sdk.Binary.NativeStructures;

namespace PostSharp.Sdk.Binary.Metadata
{
    /// <summary>
    /// The metadata tables of a module (the <c>#~</c> stream), laid over raw memory: each table is a run of fixed-size
    /// rows whose column widths follow from the row counts and the heap sizes. The same schema serves reading an image
    /// (<see cref="GetInstance(MetadataReader)"/>) and writing one (<see cref="GetInstance(MetadataWriter,HeapSizes,int[],MetadataTableMask,int[])"/>,
    /// then <see cref="SetAddress"/> and <see cref="Copy"/>).
    /// </summary>
    internal sealed unsafe partial class MetadataTables : IDisposable
    {
        /// <summary>
        /// Tables that have a primary key and are sorted by it in a valid image.
        /// </summary>
        private MetadataTableMask sortedTables;

        /// <summary>
        /// Gets the tables by ordinal (<see cref="MetadataTableOrdinal"/>); tables of the schema only, others are null.
        /// </summary>
        public MetadataTable[] Tables { get; } = new MetadataTable[64];

        /// <summary>
        /// Gets the reader of the heaps when the tables were read from an image, otherwise null.
        /// </summary>
        public MetadataReader MetadataReader { get; private set; }

        /// <summary>
        /// Gets the writer of the heaps when the tables are written, otherwise null.
        /// </summary>
        public MetadataWriter MetadataWriter { get; private set; }

        /// <summary>
        /// Gets the size in bytes of all rows of all tables.
        /// </summary>
        public uint TotalSize { get; private set; }

        /// <summary>
        /// Gets the heap-size flags the column widths were computed from.
        /// </summary>
        public HeapSizes HeapSizes { get; private set; }

        /// <summary>
        /// Opens the tables of an image or of a standalone portable PDB, as located by the reader.
        /// </summary>
        public static MetadataTables GetInstance( MetadataReader metadataReader )
        {
            var tables = new MetadataTables();
            tables.MetadataReader = metadataReader;
            tables.sortedTables = metadataReader.SortedTables;
            tables.Initialize( metadataReader.HeapSizes, metadataReader.TableSizes, metadataReader.ReferencedTableSizes );
            tables.SetAddress( metadataReader.TablesAddress );

            for ( int i = 0; i < tables.Tables.Length; i++ )
            {
                var table = tables.Tables[i];
                if ( table != null && table.PrimaryKeyColumn != null && tables.sortedTables.Contains( i ) )
                {
                    table.IsSorted = true;
                }
            }

            return tables;
        }

        /// <summary>
        /// Creates tables of given row counts to be filled and written; the memory is given later by <see cref="SetAddress"/>.
        /// </summary>
        /// <param name="referenceTableSizes">For a portable PDB stream, the row counts of the type-system tables of the
        /// module it describes, which size the columns that point into them.</param>
        public static MetadataTables GetInstance( MetadataWriter metadataWriter, HeapSizes heapSizes, int[] tableSizes,
                                                  MetadataTableMask sortedTables = default, int[] referenceTableSizes = null )
        {
            var tables = new MetadataTables();
            tables.MetadataWriter = metadataWriter;
            tables.sortedTables = sortedTables;
            tables.Initialize( heapSizes, tableSizes, referenceTableSizes );
            return tables;
        }

        private void Initialize( HeapSizes heapSizes, int[] tableSizes, int[] referenceTableSizes )
        {
            this.HeapSizes = heapSizes;

            // Column widths depend on the row counts of the tables they point to; a PDB stream points into the tables
            // of its module, whose counts come separately.
            var sizes = new int[this.Tables.Length];
            Array.Copy( tableSizes, sizes, Math.Min( tableSizes.Length, sizes.Length ) );
            if ( referenceTableSizes != null )
            {
                for ( int i = 0; i < Math.Min( referenceTableSizes.Length, sizes.Length ); i++ )
                {
                    if ( sizes[i] == 0 )
                    {
                        sizes[i] = referenceTableSizes[i];
                    }
                }
            }

            uint totalSize = 0;
            for ( int i = 0; i < this.Tables.Length; i++ )
            {
                var table = this.Tables[i];
                if ( table == null )
                {
                    continue;
                }

                int offset = 0;
                foreach ( var column in table.Columns )
                {
                    column.Initialize( offset, sizes, heapSizes );
                    offset += column.Size;
                }

                table.RowSize = offset;
                table.RowCount = i < tableSizes.Length ? tableSizes[i] : 0;
                table.Reset();
                totalSize += (uint) ( table.RowSize * table.RowCount );
            }

            this.TotalSize = totalSize;
        }

        /// <summary>
        /// Places the tables one after the other from the given address, in the order of their ordinals.
        /// </summary>
        public void SetAddress( IntPtr address )
        {
            byte* position = (byte*) address;
            foreach ( var table in this.Tables )
            {
                if ( table == null )
                {
                    continue;
                }

                table.Address = position;
                position += table.RowSize * table.RowCount;
            }
        }

        /// <summary>
        /// Gets the tables that are (or, once copied, will be) sorted by their primary key.
        /// </summary>
        public MetadataTableMask GetSortedTables()
        {
            if ( this.MetadataReader != null )
            {
                return this.sortedTables;
            }

            var mask = default(MetadataTableMask);
            for ( int i = 0; i < this.Tables.Length; i++ )
            {
                if ( this.Tables[i]?.PrimaryKeyColumn != null )
                {
                    mask.Value |= 1UL << i;
                }
            }

            return mask;
        }

        /// <summary>
        /// Tables sorted before the others because sorted tables point into them (custom attributes into generic
        /// parameters, interface implementations and security declarations; constraints into generic parameters;
        /// custom debugging information into local scopes).
        /// </summary>
        private static readonly MetadataTableOrdinal[] firstSortedTables =
        {
            MetadataTableOrdinal.GenericParam, MetadataTableOrdinal.GenericParamConstraint, MetadataTableOrdinal.InterfaceImpl,
            MetadataTableOrdinal.DeclSecurity, MetadataTableOrdinal.LocalScope
        };

        /// <summary>
        /// Copies the rows of every table into tables of another layout (typically from wide columns into compressed
        /// ones). Tables that need sorting are sorted by their primary key on the way. A table's references into the
        /// tables reordered before it are remapped before it is itself sorted, so that a sort sees final indexes; the
        /// recorded token references (in method bodies) are remapped too.
        /// </summary>
        public static void Copy( MetadataTables source, MetadataTables target )
        {
            var indexMap = new MetadataColumnIndexMap();

            var order = new List<int>();
            foreach ( var ordinal in firstSortedTables )
            {
                order.Add( (int) ordinal );
            }

            for ( int i = 0; i < target.Tables.Length; i++ )
            {
                if ( !order.Contains( i ) )
                {
                    order.Add( i );
                }
            }

            foreach ( int i in order )
            {
                var targetTable = target.Tables[i];
                var sourceTable = source.Tables[i];
                if ( targetTable == null || sourceTable == null || targetTable.RowCount == 0 )
                {
                    continue;
                }

                int count = Math.Min( targetTable.RowCount, sourceTable.RowCount );

                foreach ( var column in sourceTable.Columns )
                {
                    column.Remap( indexMap );
                }

                if ( sourceTable.GetSortedRows( count, out var rows ) )
                {
                    var sourceBase = sourceTable.GetRow( 0 ).Address;
                    var newIndexes = new int[sourceTable.RowCount];
                    for ( int j = 0; j < newIndexes.Length; j++ )
                    {
                        newIndexes[j] = j;
                    }

                    for ( int newIndex = 0; newIndex < count; newIndex++ )
                    {
                        int oldIndex = (int) ( ( rows[newIndex].Address - sourceBase ) / sourceTable.RowSize );
                        newIndexes[oldIndex] = newIndex;
                    }

                    indexMap.SetIndexMap( (MetadataTableOrdinal) i, newIndexes );
                    sourceTable.RemapTokenReferences( newIndexes );
                }

                var sourceColumns = sourceTable.Columns;
                var targetColumns = targetTable.Columns;
                for ( int j = 0; j < count; j++ )
                {
                    var sourceRow = rows[j];
                    var targetRow = targetTable.GetRow( j );
                    for ( int c = 0; c < sourceColumns.Length; c++ )
                    {
                        sourceColumns[c].Copy( sourceRow, targetColumns[c], targetRow );
                    }
                }

                targetTable.IsSorted = targetTable.PrimaryKeyColumn != null;
            }
        }

        public void Dispose()
        {
            foreach ( var table in this.Tables )
            {
                if ( table != null )
                {
                    table.Address = null;
                }
            }

            this.MetadataReader = null;
            this.MetadataWriter = null;
        }
    }
}
