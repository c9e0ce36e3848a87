using System;
using System.Collections.Generic;

namespace PostSharp.Frigate.FileFormat.Access
{
    /// <summary>
    /// A mapped section of a <see cref="LogFile"/> (a <see cref="GrowableMemoryMappedFileSection"/>) split into
    /// pages of <see cref="LogFile.PageSize"/> bytes. Pages are allocated one after the other in a new section,
    /// and opened on demand in an existing one.
    /// </summary>
    internal sealed unsafe class LogFileSection : IDisposable
    {
        private readonly GrowableMemoryMappedFileSection fileSection;
        private readonly LogFilePage[] pages;
        private int allocatedPageCount;
        private bool disposed;

        public LogFileSection( LogFile file, GrowableMemoryMappedFileSection fileSection, bool isNew )
        {
            this.File = file;
            this.fileSection = fileSection;
            this.pages = new LogFilePage[fileSection.Size / file.PageSize];

            // In an existing section, every page may already be in use.
            this.allocatedPageCount = isNew ? 0 : this.pages.Length;
        }

        public LogFile File { get; }

        /// <summary>
        /// Gets the offset of the section from the beginning of the file.
        /// </summary>
        public long Rva => this.fileSection.Rva;

        public long Size => this.fileSection.Size;

        public byte* Address => this.fileSection.Address;

        /// <summary>
        /// Allocates the next free page of the section, or returns <c>null</c> if the section is full.
        /// </summary>
        public LogFilePage AllocatePage( bool isShared )
        {
            lock ( this.pages )
            {
                if ( this.allocatedPageCount >= this.pages.Length )
                {
                    return null;
                }

                var index = this.allocatedPageCount++;
                var page = LogFilePage.CreatePage( this, this.Rva + (long) index * this.File.PageSize, isShared );
                this.pages[index] = page;

                return page;
            }
        }

        /// <summary>
        /// Gets the page that starts at a given RVA, opening it if it was not open yet.
        /// </summary>
        public LogFilePage GetPageByRva( long pageRva )
        {
            var index = (int) ( ( pageRva - this.Rva ) / this.File.PageSize );

            if ( index < 0 || index >= this.pages.Length )
            {
                throw new ArgumentOutOfRangeException( nameof(pageRva) );
            }

            lock ( this.pages )
            {
                return this.pages[index] ??= LogFilePage.OpenPage( this, pageRva );
            }
        }

        public IReadOnlyList<LogFilePage> GetLivePages()
        {
            var livePages = new List<LogFilePage>();

            lock ( this.pages )
            {
                foreach ( var page in this.pages )
                {
                    if ( page != null )
                    {
                        livePages.Add( page );
                    }
                }
            }

            return livePages;
        }

        public void Dispose()
        {
            if ( this.disposed )
            {
                return;
            }

            this.disposed = true;

            foreach ( var page in this.GetLivePages() )
            {
                page.Dispose();
            }

            // The mapped section itself is released by the GrowableMemoryMappedFile, which disposes all its live sections.
            this.File.RemoveSection( this );
        }
    }
}
