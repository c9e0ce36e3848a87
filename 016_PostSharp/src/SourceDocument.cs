/*
 * Holds the identity of one source file: its name plus document-type, language and vendor GUIDs,
 * set in the constructor and exposed through ISourceDocument, with ToString returning the file
 * name.
 */
using System;
using PostSharp.Reflection;

internal unsafe class SourceDocument : ISourceDocument
{
    internal string fileName;
    internal Guid documentType;
    internal Guid language;
    internal Guid languageVendor;

    #region ISourceDocument Members

    internal SourceDocument(string name, Guid doctype, Guid language, Guid vendor)
    {
        this.fileName = name;
        this.documentType = doctype;
        this.language = language;
        this.languageVendor = vendor;
    }

    string ISourceDocument.FileName
    {
        get { return fileName; }
    }

    Guid ISourceDocument.DocumentType
    {
        get { return documentType; }
    }

    Guid ISourceDocument.Language
    {
        get { return language; }
    }

    Guid ISourceDocument.LanguageVendor
    {
        get { return languageVendor; }
    }

    public override string ToString()
    {
        return fileName;
    }

    #endregion
}
