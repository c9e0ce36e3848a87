/*
 * Lists the code service operations: adapter lookup by language GUID or declaration, per-file
 * enhanced code elements, and navigation to a declaration, under a fixed interface GUID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EnvDTE;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services
{
    [Guid( "D7026A68-4C80-4248-8013-FD4355D51B53" )]
    public interface ICodeService
    {
        ILanguageAdapter GetLanguageAdapter( Guid languageGUID );
        ILanguageAdapter GetLanguageAdapter( DeclarationInfo declaration );
        ICollection<EnhancedCodeElement> GetEnhancedCodeElements( FileCodeModel fileCodeModel );
        bool NavigateTo( DeclarationInfo declaration );
    }
}
