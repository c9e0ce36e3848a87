/*
 * Describes one source document for a Windows PDB: its file name, GUIDs for document type,
 * language, vendor and checksum algorithm, and optional checksum and embedded source bytes. These
 * are fixed at construction, while DocumentWriter can be set afterwards.
 */
using PostSharp.Reflection;
using System;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbDocument : ISourceDocument
    {
        /// <summary>
        /// Shared instance with every GUID empty and no checksum or embedded source; because it is
        /// static, a DocumentWriter set on it is seen by every user.
        /// </summary>
        public static readonly PdbDocument NoDocument = new PdbDocument("", Guid.Empty, Guid.Empty, Guid.Empty,
            Guid.Empty, null, null);

        public string FileName { get; }


        public Guid DocumentType { get; }

        public Guid Language { get; }

        public Guid LanguageVendor { get; }

        public Guid ChecksumAlgorithmId { get; }

        public byte[] Checksum { get; }

        public byte[] EmbeddedSource { get; }

        public ISymUnmanagedDocumentWriter DocumentWriter { get; set; }

        public PdbDocument(string fileName, Guid documentType, Guid language, Guid languageVendor,
            Guid checksumAlgorithmId, byte[] checksum, byte[] embeddedSource)
        {
            FileName = fileName;
            DocumentType = documentType;
            Language = language;
            LanguageVendor = languageVendor;
            ChecksumAlgorithmId = checksumAlgorithmId;
            Checksum = checksum;
            EmbeddedSource = embeddedSource;
        }

        /// <summary>
        /// Returns the file name, so the document prints as its file name in string formatting.
        /// </summary>
        public override string ToString()
        {
            return this.FileName;
        }
    }
}
