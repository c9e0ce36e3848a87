/*
 * Lays out a module's unmanaged resources as a PE resource section in a single reserved block of
 * the main writer. Resources are first grouped into a tree, keyed by (type, version) and then by
 * name. The tree's node count fixes the size of the directory and data tables, which are reserved
 * together before anything is filled in. Directory headers, entries and data records are then
 * placed in that block by advancing shared cursors, and each data record is remembered with a
 * placeholder offset and size. A final pass writes the resource bytes after the tables and patches
 * those records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.CodeModel;
using System.IO;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Writes all the native resources to the image.
    /// </summary>
    internal sealed unsafe class UnmanagedResourceImageWriter
    {
        /// <summary>
        /// Pairs each reserved data record's address with the resource whose bytes go there, in the
        /// order the records were allocated; the final loop of WriteResourceSection walks it in
        /// that order.
        /// </summary>
        private readonly List<KeyValuePair<IntPtr, UnmanagedResource>> resources = new List<KeyValuePair<IntPtr, UnmanagedResource>>();
        private const uint magic = 0;
        private const uint timestamp = 0;

        private readonly PeWriter imageWriter;
        private readonly uint resourceSectionRVA;
        private readonly SegmentedBufferWriter mainWriter;

        /// <summary>
        /// Start of the reserved block; SetOffsetToData calls store each entry's target relative to
        /// this pointer.
        /// </summary>
        private ResourceDirectory* resourceSection;
        private int resourceSectionOffset;

        /// <summary>
        /// Cursors into the reserved block: the next free directory header slot and the next free
        /// record in the data table.
        /// </summary>
        private ResourceDirectory* nextResourceDirectory;
        private ResourceData* nextResourceData;

        public UnmanagedResourceImageWriter( PeWriter imageWriter, SegmentedBufferWriter mainWriter, uint resourceSectionRVA )
        {
            this.imageWriter = imageWriter;
            this.mainWriter = mainWriter;
            this.resourceSectionRVA = resourceSectionRVA;
        }

        public void WriteResourceSection()
        {
            // Sort resources into a tree.
            // Directory path = (res.Type, res.Version), res.Name
            ClassifyingTreeItem<UnmanagedResource> root = new ClassifyingTreeItem<UnmanagedResource>( null );
            foreach (UnmanagedResource resource in imageWriter.Module.UnmanagedResources)
                root.Classify( resource, 0, r => new Tuple<UnmanagedResourceName, Version>( r.Type, r.Version ), r => r.Name );

            int resourceCount = imageWriter.Module.UnmanagedResources.Count;
            int subdirectoryCount = 0;

            // Counts every node below the root at all depths (each type node and each name node),
            // since each needs one header of its own and one entry in its parent.
            root.VisitSubdirectories( item => subdirectoryCount++ );

            // One header per subdirectory plus the root, and one entry per subdirectory plus one
            // per resource. Example: types A (names X, Y) and B (name Z), three resources: 5
            // subdirectories, so 6 headers and 2 + 2 + 1 + 3 = 8 entries.
            int resourceTableSize =
                sizeof( ResourceDirectory ) * ( subdirectoryCount + 1 ) +
                sizeof( ResourceDirectoryEntry ) * ( subdirectoryCount + resourceCount );

            int dataTableSize = sizeof( ResourceData ) * resourceCount;

            // Offset is read here, before Move, so it marks the start of the section that later
            // relative offsets are measured from.
            this.resourceSection = (ResourceDirectory*) this.mainWriter.GetAddress( resourceTableSize + dataTableSize );
            this.resourceSectionOffset = this.mainWriter.Offset;

            // The root header is filled here because WriteResourceDirectory only initializes the
            // headers it allocates for children.
            this.resourceSection->MajorVersion = 4;
            this.resourceSection->MinorVersion = 0;
            this.resourceSection->Characteristics = 0;
            this.resourceSection->TimeDateStamp = 0;

            // Moving past the whole reservation makes anything the writer emits afterwards,
            // including the resource bytes in the final loop, land after the data table.
            this.mainWriter.Move( resourceTableSize + dataTableSize );

            // Prepare pointers to write new subrecords.
            ResourceDirectoryEntry* nextDirectoryEntry = (ResourceDirectoryEntry*)(this.resourceSection + 1);
            // The root's entries follow its header directly, so the first free header slot lies
            // past root.Children.Count entries.
            this.nextResourceDirectory = (ResourceDirectory*) (((ResourceDirectoryEntry*) (this.resourceSection + 1)) + root.Children.Count);
            // The data table starts right after the directory tables, at byte offset
            // resourceTableSize.
            this.nextResourceData = (ResourceData*) (((byte*)this.resourceSection) + resourceTableSize);

            // Type nodes are visited in order of their type name; each writes one root entry and
            // allocates its own header.
            foreach ( ClassifyingTreeItem<UnmanagedResource> resourceTypeItem in root.Children.Values.OrderBy( item => ( (Tuple<UnmanagedResourceName, Version>) item.Key ).Item1 ) )
            {
                Tuple<UnmanagedResourceName, Version> key = (Tuple<UnmanagedResourceName, Version>) resourceTypeItem.Key;
                Version version = key.Item2;
                ResourceDirectory* typeDirectory;
                ResourceDirectoryEntry* nextLanguageDirectoryEntry;

                this.WriteResourceDirectory(
                    resourceSection,
                    resourceTypeItem,
                    key.Item1,
                    version,
                    ref nextDirectoryEntry,
                    out typeDirectory,
                    out nextLanguageDirectoryEntry
                    );

                foreach ( ClassifyingTreeItem<UnmanagedResource> languageItem in resourceTypeItem.Children.Values.OrderBy( item => item.Key  ) )
                {
                    ResourceDirectory* languageDirectory;
                    ResourceDirectoryEntry* nextResourceDirectoryEntry;

                    // Second-level nodes are keyed by the resource Name; each gets an entry in the
                    // type directory and its own header.
                    this.WriteResourceDirectory( typeDirectory, languageItem, (UnmanagedResourceName) languageItem.Key, version, ref nextLanguageDirectoryEntry, out languageDirectory, out nextResourceDirectoryEntry );

                    foreach ( UnmanagedResource resource in languageItem.Items.OrderBy( item => item.Language ) )
                    {
                        // Leaf entries are keyed by the resource's Language; WriteResource
                        // advances the entry cursor itself through the ref.
                        this.WriteResource( languageDirectory, resource, new UnmanagedResourceName( resource.Language ), ref nextResourceDirectoryEntry );
                    }

                    // After the call, this cursor still points at the entry just written, so it is
                    // moved here to the type directory's next slot.
                    nextLanguageDirectoryEntry++;
                }

                nextDirectoryEntry++;
            }

            // Write resources
            foreach ( KeyValuePair<IntPtr, UnmanagedResource> resource in resources )
            {
                ResourceData* resourceData = (ResourceData*)resource.Key.ToPointer();
                // OffsetToData becomes an RVA: the writer's distance past the section start plus
                // the section RVA. Example: RVA 0x5000, section offset 200, writer at 500 gives
                // 0x5000 + 300 = 0x512C.
                resourceData->OffsetToData = (uint)( this.mainWriter.Offset - this.resourceSectionOffset + this.resourceSectionRVA );

                uint resourceStartOffset = (uint)this.mainWriter.Offset;
                resource.Value.Write( this.mainWriter );
                // Size is the number of bytes the resource's own Write emitted.
                resourceData->Size = (uint)( this.mainWriter.Offset - resourceStartOffset );
            }
        }

        /// <summary>
        /// Fills the parent's entry at nextDirectoryEntry so it points to a newly allocated header,
        /// and returns that header and a cursor to its first entry.
        /// </summary>
        private void WriteResourceDirectory( ResourceDirectory* parentDirectory, ClassifyingTreeItem<UnmanagedResource> item, 
            UnmanagedResourceName name, Version version, ref ResourceDirectoryEntry* nextDirectoryEntry, 
            out ResourceDirectory* newDirectory, out ResourceDirectoryEntry* newDirectoryEntry )
        {
            nextDirectoryEntry->IsDirectory = true;
            // Named and numeric entries are tallied in separate counters on the parent header.
            if ( name.IsName )
            {
                parentDirectory->NumberOfNamedEntries++;
                nextDirectoryEntry->SetName( this.resourceSectionOffset, name.Name, this.mainWriter );
            }
            else
            {
                parentDirectory->NumberOfIdEntries++;
                nextDirectoryEntry->Id = (UInt16)name.Id;
            }

            newDirectory = this.nextResourceDirectory;
            newDirectoryEntry = (ResourceDirectoryEntry*)(this.nextResourceDirectory + 1);
            // The new header's entries follow it immediately and are sized for its child nodes
            // plus its direct items, so the next free header goes after them.
            this.nextResourceDirectory = (ResourceDirectory*)(newDirectoryEntry + (item.Children.Count + item.Items.Count));

            nextDirectoryEntry->SetOffsetToData( this.resourceSection, newDirectory );

            newDirectory->Characteristics = 0;
            newDirectory->MajorVersion = (Int16) version.Major;
            newDirectory->MinorVersion = (Int16) version.Minor;
            newDirectory->TimeDateStamp = 0;
            newDirectory->NumberOfIdEntries = 0;
            newDirectory->NumberOfNamedEntries = 0;
        }

        /// <summary>
        /// Writes a leaf entry pointing at the next data record, advancing both the data cursor and
        /// the caller's entry cursor.
        /// </summary>
        private void WriteResource( ResourceDirectory* parentDirectory, UnmanagedResource resource, UnmanagedResourceName name, ref ResourceDirectoryEntry* nextDirectoryEntry )
        {
            if ( name.IsName )
            {
                parentDirectory->NumberOfNamedEntries++;
                nextDirectoryEntry->SetName( this.resourceSectionOffset, name.Name, this.mainWriter );
            }
            else
            {
                parentDirectory->NumberOfIdEntries++;
                nextDirectoryEntry->Id = (UInt16)name.Id;
            }


            nextDirectoryEntry->IsDirectory = false;

            ResourceData* newResource = this.nextResourceData;
            newResource->Reserved = 0;
            newResource->CodePage = (uint)resource.CodePage;
            // Offset and size are unknown until the bytes are written; the final loop in
            // WriteResourceSection overwrites both.
            newResource->OffsetToData = uint.MaxValue; // Needs to be fixed
            newResource->Size = uint.MaxValue; // Needs to be fixed

            this.nextResourceData++;
            nextDirectoryEntry->SetOffsetToData( this.resourceSection, newResource );
            nextDirectoryEntry++;

            // The record's address is kept as an IntPtr because a pointer type can't be a generic
            // type argument.
            this.resources.Add( new KeyValuePair<IntPtr, UnmanagedResource>( new IntPtr( newResource ), resource ) );
        }
    }

    /// <summary>
    /// Item in a tree which classifies resources into directories based on the keys.
    /// </summary>
    /// <typeparam name="ItemType">The type of item to classify.</typeparam>
    internal class ClassifyingTreeItem<ItemType>
    {
        /// <summary>
        /// The root of a tree is created with a null key; every other node carries the classifier
        /// result that routed items to it.
        /// </summary>
        public ClassifyingTreeItem(object key)
        {
            this.Key = key;
            this.Children = new Dictionary<object, ClassifyingTreeItem<ItemType>>();
            this.Items = new List<ItemType>();
        }

        public object Key { get; private set; }
        public Dictionary<object, ClassifyingTreeItem<ItemType>> Children { get; private set; }
        public List<ItemType> Items { get; private set; }

        /// <summary>
        /// Visits subdirectories (items in <see cref="Children"/>).
        /// </summary>
        /// <param name="action">Action performed on the subdirectories.</param>
        public void VisitSubdirectories( Action<ClassifyingTreeItem<ItemType>> action )
        {
            if ( Children != null )
            {
                // Pre-order walk: the action runs on a child before that child's descendants, and
                // the node it starts from is never passed to the action.
                foreach ( KeyValuePair<object, ClassifyingTreeItem<ItemType>> pair in Children )
                {
                    action( pair.Value );
                    pair.Value.VisitSubdirectories( action );
                }
            }
        }

        /// <summary>
        /// Classifies an item using a list of functions which return classification keys, and adds it to <see cref="Children"/> or <see cref="Items"/>.
        /// </summary>
        /// <param name="resource">Resource to classify.</param>
        /// <param name="classifierIndex">Index of classification classifierIndex in <paramref name="classifiers"/>.</param>
        /// <param name="classifiers">List of classification functions.</param>
        public void Classify( ItemType resource, int classifierIndex, params Func<ItemType, object>[] classifiers )
        {
            // Each tree level consumes one classifier. An item stops at the node where the
            // classifiers run out or a classifier returns null, and lands in that node's Items.
            // Example with two classifiers: root, then type child, then name child, stored in the
            // name child's Items.
            if ( classifierIndex < classifiers.Length )
            {
                if ( Children == null )
                    Children = new Dictionary<object, ClassifyingTreeItem<ItemType>>();

                object key = classifiers[ classifierIndex ]( resource );

                ClassifyingTreeItem<ItemType> child;

                if ( key != null )
                {
                    // Items whose key is equal at the same level share one child, so they are
                    // grouped under the same directory.
                    if ( !Children.TryGetValue( key, out child ) )
                    {
                        child = new ClassifyingTreeItem<ItemType>( key );
                        Children.Add( key, child );
                    }

                    child.Classify( resource, classifierIndex + 1, classifiers );
                    return;
                }
            }

            Items.Add( resource );
        }
    }
}
