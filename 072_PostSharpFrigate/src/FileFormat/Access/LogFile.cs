/*
 * Maps a growable log file into memory and manages it as sections of 32 pages of 1 MiB. Page 0
 * begins with a FileHeader, followed by a shared page whose first record is the ProcessRecord;
 * that record heads linked lists of threads and named indexes. Sections are cached by RVA through
 * weak references, so GetPage reopens a section from the file once the old object has been
 * collected, and RemoveSection drops an entry only if it still refers to the same object. Shared
 * records and strings are reserved from currentProcessPage; when it fills, AllocatePage takes the
 * next page of the last section or maps a new section. A recursive reader/writer lock guards the
 * section map, the header counters and the linked lists.
 */
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;

namespace PostSharp.Frigate.FileFormat.Access
{
    public partial class LogFile : IDisposable
    {
        /// <summary>
        /// Written into FileHeader.Signature of every file created here.
        /// </summary>
        private const ulong signature = 14581720930915917029UL;

        /// <summary>
        /// Points straight into the mapped bytes at offset 0, so writes through it change the file
        /// itself.
        /// </summary>
        private unsafe FileHeader* fileHeader;
        private RecordAddress<ProcessRecord> processAddress;
        /// <summary>
        /// Page from which all shared records and strings are reserved; replaced by a fresh shared
        /// page each time a reservation on it fails.
        /// </summary>
        private LogFilePage currentProcessPage;
        /// <summary>
        /// Recursion is needed: AppendToIndex and AddThread hold the write lock while calling
        /// ReserveSharedRecord and AllocatePage, which enter it again, and GetPage enters the write
        /// lock while holding the upgradeable read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim sync = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly GrowableMemoryMappedFile file;
        /// <summary>
        /// Weak references let a section be garbage-collected once nothing else refers to it;
        /// TryGetExistingSection then reports it missing and GetPage reopens it from the file.
        /// </summary>
        private Dictionary<long, WeakReference<LogFileSection>> sections = new Dictionary<long, WeakReference<LogFileSection>>();
        internal int FileHeaderSize { get; }
        /// <summary>
        /// Strong reference to the section new pages come from, which also keeps that section alive
        /// in the weak map.
        /// </summary>
        LogFileSection lastSection;
        const int pagesPerSection = 32;

        public Model.ProcessModel Process => ModelConversions.ToModel(this.processAddress);
        public long Length => this.file.Length;
        public string Path => this.file.Path;
        public int PageSize { get; }
        public bool IsReadOnly => this.file.IsReadOnly;

        /// <summary>
        /// Filled only by AppendToIndex, so a name maps to the IndexRecord created the first time
        /// that name is used through this object.
        /// </summary>
        private readonly Dictionary<string, RecordAddress<IndexRecord>> indexes = new Dictionary<string, RecordAddress<IndexRecord>>();

        private LogFile( GrowableMemoryMappedFile file, int fileHeaderSize, int pageSize )
        {
            this.file = file;
            this.FileHeaderSize = fileHeaderSize;
            this.PageSize = pageSize;
        }

        [SecuritySafeCritical]
        public static unsafe LogFile Create( string path )
        {
            // 1 MiB pages make a 32 MiB section (33,554,432 bytes), the growth unit of the mapped
            // file.
            int pageSize = 1024 * 1024;
            int sectionSize = pageSize * pagesPerSection;
            LogFile log = new LogFile(
                    GrowableMemoryMappedFile.Create( path, sectionSize ),
                    sizeof(FileHeader),
                    pageSize );
            log.InitializeNewFile();
            return log;
        }

        private unsafe void InitializeNewFile()
        {
            // Section 0 is new, so the file header overlays its first bytes and page 0 is the
            // first page taken from it.
            this.lastSection = new LogFileSection( this, this.file.AllocateSection(), true );
            this.fileHeader = (FileHeader*) (void*) this.lastSection.Address;

            this.fileHeader->FileHeaderSize = this.FileHeaderSize;
            this.fileHeader->SchemaMajorVersion = 1;
            this.fileHeader->SchemaMinorVersion = 0;
            this.fileHeader->PageSize = this.PageSize;
            this.fileHeader->Signature = signature;
            // Set by hand because the first page comes straight from the section rather than
            // through AllocatePage, which is what increments this count.
            this.fileHeader->PageCount = 1;
            this.currentProcessPage = this.lastSection.AllocatePage( true );
            // Registers section 0 at RVA 0 so GetPage finds it instead of reopening it.
            this.sections.Add( 0, new WeakReference<LogFileSection>( this.lastSection ) );
            this.fileHeader->FirstPage = this.currentProcessPage.PageHeaderRecordRef;

            // The ProcessRecord is reserved first on the shared page, right after its page header.
            this.processAddress = this.currentProcessPage.ReserveRecord<ProcessRecord>();
            this.fileHeader->ProcessInfo = this.processAddress;
            this.processAddress.Value->MainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Compares by reference so that a stale section object does not remove the entry of a
        /// newer object opened for the same RVA after the old weak reference died.
        /// </summary>
        internal void RemoveSection( LogFileSection logFileSection )
        {
            try
            {
                this.sync.EnterWriteLock();

                // Nothing to remove when the RVA has no entry or its target has already been
                // collected.
                if (!this.TryGetExistingSection( logFileSection.Rva, out var existingSection ))
                {
                    return;
                }

                if (ReferenceEquals(logFileSection, existingSection))
                {
                    this.sections.Remove( logFileSection.Rva );
                }
            }
            finally
            {
                this.sync.ExitWriteLock();
            }
        }
        

        [SecuritySafeCritical]
        private unsafe void InitializeExistingFile()
        {
            // The file header sits at the very start of page 0, so that page's address is read as
            // a FileHeader.
            this.fileHeader = (FileHeader*) this.GetPage( 0 ).Address;
            this.processAddress = this.GetRecordAddress<ProcessRecord>( (*this.fileHeader).ProcessInfo );
            if ( this.processAddress.IsNull )
                throw new InvalidLogFileException( "Invalid file: no Process record." );
        }

        /// <summary>
        /// The page containing the RVA resolves it, forwarding back here if needed.
        /// </summary>
        internal RecordAddress GetRecordAddress( long rva, RecordKind expectedKind = RecordKind.None )
            => this.GetPage( rva ).GetRecordAddress( rva, expectedKind );


        internal RecordAddress<T> GetRecordAddress<T>( RecordReference<T> reference )
            where T : unmanaged, ILogFileRecord
            => (RecordAddress<T>) this.GetPage( reference.Rva ).GetRecordAddress( reference.Rva, default(T).RecordKind );

        /// <summary>
        /// Rounds the RVA down to its page and section. With 1 MiB pages and 32 MiB sections, RVA
        /// 0x2345678 gives pageRva 0x2300000 and sectionRva 0x2000000.
        /// </summary>
        internal LogFilePage GetPage( long rva )
        {
            long pageRva = rva - rva % this.PageSize;
            long sectionRva = rva - rva % this.file.SectionSize;
            try
            {
                // The upgradeable read lock admits one such caller at a time and lets it enter the
                // write lock to add a missing section without releasing first.
                this.sync.EnterUpgradeableReadLock();

                if (!this.TryGetExistingSection( sectionRva, out var section ))
                {
                    try
                    {
                        this.sync.EnterWriteLock();
                        var fileSection = this.file.OpenSection( sectionRva );
                        section = new LogFileSection( this, fileSection, false );
                        // Indexer assignment replaces a dead weak reference left under the same
                        // RVA, where Add would throw.
                        this.sections[sectionRva] = new WeakReference<LogFileSection>( section );
                    }
                    finally
                    {
                        this.sync.ExitWriteLock();
                    }
                }

               

                return section.GetPageByRva( pageRva );
            }
            finally
            {
                this.sync.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Returns false both when the RVA has no entry and when its section has been collected.
        /// </summary>
        private bool TryGetExistingSection( long sectionRva, out LogFileSection section )
        {
            if (this.sections.TryGetValue( sectionRva, out var weakSection ))
            {
                return weakSection.TryGetTarget( out section );
            }
            else
            {
                section = null;
                return false;
            }
        }


        /// <summary>
        /// Null maps to a null address. On a full page one new shared page is allocated and the
        /// write retried once, and that result is returned as is.
        /// </summary>
        private RecordAddress<StringRecord> WriteSharedString( string str )
        {
            if (str == null)
                return RecordAddress<StringRecord>.Null;

            var tuple = this.currentProcessPage.WriteString( str );
            if (tuple.IsNull)
            {
                this.currentProcessPage = this.AllocatePage( true );
                tuple = this.currentProcessPage.WriteString( str );
            }

            return tuple;
        }

       


        /// <summary>
        /// Finds or creates the IndexRecord for the name, appends an IndexEntryRecord to the tail
        /// of its doubly linked entry list, then reserves an IndexedActivityExtensionRecord
        /// pointing to that entry, all under the write lock.
        /// </summary>
        [SecuritySafeCritical]
        public unsafe void AppendToIndex( string indexName, Model.ActivityModel activity )
        {
            try
            {
                this.sync.EnterWriteLock();

                IndexRecord* indexRecord;

                // First use of the name: create the IndexRecord, give it the name and link it at
                // the tail of the process's index list.
                if (!this.indexes.TryGetValue( indexName, out var newIndexPtr ))
                {
                    newIndexPtr = this.ReserveSharedRecord<IndexRecord>();
                    indexRecord = newIndexPtr.Value;
                    indexRecord->IndexName = this.WriteSharedString( indexName );


                    var processRecord = this.processAddress.Value;
                    var lastIndexRef = processRecord->FirstIndex;

                    if (lastIndexRef.IsNull)
                    {
                        // Empty list: the new index becomes both head and tail.
                        processRecord->FirstIndex = processRecord->LastIndex = newIndexPtr;
                    }
                    else
                    {
                        // Resolved through the process record's page, which forwards to the file
                        // when the tail lies on another page.
                        var lastIndexPtr = processAddress.Page.GetRecordAddress( processRecord->LastIndex );
                        var lastIndex = lastIndexPtr.Value;
                        indexRecord->PreviousIndex = lastIndexPtr;
                        // The chained assignment makes the new index both the old tail's successor
                        // and the new tail.
                        processRecord->LastIndex = lastIndex->NextIndex = newIndexPtr;
                    }

                    processRecord->IndexCount++;
                    this.indexes.Add( indexName, newIndexPtr );

                }
                else
                {
                    indexRecord = newIndexPtr.Value;
                }

                var newEntryPtr = ReserveSharedRecord<IndexEntryRecord>();
                var entryRecord = newEntryPtr.Value;
                entryRecord->Activity = activity.Address;
                entryRecord->Index = newIndexPtr;


                // With no entries yet, the new entry becomes both first and last.
                if (indexRecord->EntryCount == 0)
                {
                    indexRecord->FirstEntry = indexRecord->LastEntry = newEntryPtr;
                }
                else
                {
                    // The old tail may live on another page; GetRecordAddress forwards to the file
                    // in that case.
                    var lastEntry = newEntryPtr.Page.GetRecordAddress( indexRecord->LastEntry ).Value;
                    entryRecord->PreviousEntry = indexRecord->LastEntry;
                    indexRecord->LastEntry = lastEntry->NextEntry = newEntryPtr;
                }

                indexRecord->EntryCount++;


                var activityAddress = ReserveSharedRecord<IndexedActivityExtensionRecord>();
                activityAddress.Value->IndexEntry = newEntryPtr;

            }
            finally
            {
                this.sync.ExitWriteLock();
            }
        }

        /// <summary>
        /// Appends a node for the thread to the tail of the process's singly linked thread list and
        /// increments ThreadCount, under the write lock.
        /// </summary>
        [SecuritySafeCritical]
        internal unsafe void AddThread( RecordReference<ThreadRecord> thread )
        {
            try
            {
                this.sync.EnterWriteLock();

                RecordAddress<ThreadListNodeRecord> newNodePtr = this.ReserveSharedRecord<ThreadListNodeRecord>();
                newNodePtr.Value->Thread = thread;
                var processRecord = this.processAddress.Value;

                var lastNodeRef = processRecord->FirstThread;

                if (lastNodeRef.IsNull)
                {
                    processRecord->FirstThread = processRecord->LastThread = newNodePtr;
                }
                else
                {
                    ThreadListNodeRecord* lastNode = this.processAddress.Page.GetRecordAddress( processRecord->LastThread ).Value;
                    lastNode->NextNode = processRecord->LastThread = newNodePtr;
                }

                processRecord->ThreadCount++;
            }
            finally
            {
                this.sync.ExitWriteLock();
            }
        }

        /// <summary>
        /// Callers must already hold the write lock, else InvalidOperationException; a failed
        /// reservation is retried once on a new shared page.
        /// </summary>
        private unsafe RecordAddress<T> ReserveSharedRecord<T>() where T : unmanaged, ILogFileRecord
        {
            if (!this.sync.IsWriteLockHeld)
            {
                throw new InvalidOperationException();
            }

            var address = this.currentProcessPage.ReserveRecord<T>();
            if (address.IsNull)
            {
                this.currentProcessPage = AllocatePage( true );
                address = this.currentProcessPage.ReserveRecord<T>();
            }

            return address;
        }

        /// <summary>
        /// Increments PageCount on each call, takes the next page from the last section and, when
        /// that section returns null, maps a new section, registers it and allocates from it.
        /// </summary>
        [SecuritySafeCritical]
        internal unsafe LogFilePage AllocatePage(bool isShared = false)
        {
            try
            {
                this.sync.EnterWriteLock();

                this.fileHeader->PageCount++;

                var page = this.lastSection.AllocatePage( isShared );
                if (page != null)
                {
                    return page;
                }

                // Allocate a new section
                this.lastSection = new LogFileSection( this, this.file.AllocateSection(), true );
                this.sections.Add( this.lastSection.Rva, new WeakReference<LogFileSection>( this.lastSection ) );

                return this.lastSection.AllocatePage( isShared );
            }
            finally
            {
                this.sync.ExitWriteLock();
            }
        }

        [SecuritySafeCritical]
        internal unsafe IReadOnlyList<LogFilePage> GetPagesUnsafe()
        {
            // Page i is read at RVA i × PageSize; the long cast keeps that product from
            // overflowing int, which it would from i = 2048 with 1 MiB pages. Each page goes
            // through GetPage, so collected sections are reopened.
            LogFilePage[] pages = new LogFilePage[this.fileHeader->PageCount];

            for (int i = 0; i < pages.Length; i++)
            {
                pages[i] = this.GetPage( (long) i * this.PageSize );
            }

            return pages.ToImmutableList();
        }


        /// <summary>
        /// Snapshots under the read lock the sections whose weak targets are still alive; the
        /// immutable copy is then iterated outside the lock.
        /// </summary>
        private IReadOnlyList<LogFileSection> GetLiveSections()
        {
            var liveSections = new List<LogFileSection>();

            try
            {
                this.sync.EnterReadLock();

                foreach (var weakSectionRef in this.sections.Values)
                {
                    if (weakSectionRef.TryGetTarget( out var section ))
                    {
                        liveSections.Add( section );
                    }
                }

            }
            finally
            {
                this.sync.ExitReadLock();
            }

            return liveSections.ToImmutableList();
        }

        /// <summary>
        /// Flattens the live pages of each live section into one immutable list.
        /// </summary>
        internal IReadOnlyList<LogFilePage> GetLivePages()
        {
            var livePages = new List<LogFilePage>();

            foreach (var section in this.GetLiveSections())
            {
                foreach (var page in section.GetLivePages())
                {
                    livePages.Add( page );
                }
            }

            return livePages.ToImmutableList();
        }

        /// <summary>
        /// Forces a collection and runs finalizers so unreferenced sections and pages are
        /// reclaimed, then waits for the mapped file's own cleanup.
        /// </summary>
        public void Collect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            this.file.WaitForPendingCleanup();
        }

        public void Dispose()
        {
            try
            {
               
                this.sync.EnterWriteLock();

                // GetLiveSections enters the read lock while the write lock is held, which the
                // recursive lock policy permits.
                foreach (var section in this.GetLiveSections())
                {
                    section.Dispose();
                }

                this.file.Dispose();
            }
            finally
            {
                this.sync.ExitWriteLock();
            }
        }
    }
}
