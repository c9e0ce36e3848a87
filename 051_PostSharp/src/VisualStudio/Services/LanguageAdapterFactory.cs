/*
 * Picks the language adapter for a language GUID, or for a declaration through the Visual Studio
 * project that contains it. Only the C# adapter is registered, so any other language yields null.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.CSharp;

namespace PostSharp.VisualStudio.Services
{
  class LanguageAdapterFactory : ILanguageAdapterFactory
  {
    private readonly IModelService modelService;
    /// <summary>
    /// Maps each language GUID to its adapter.
    /// </summary>
    private readonly Dictionary<Guid, BaseLanguageAdapter> languageAdapters = new Dictionary<Guid, BaseLanguageAdapter>();

    public LanguageAdapterFactory( IServiceProvider site )
    {
      ServiceProviderHelper.GetService( site, out this.modelService );

      BaseLanguageAdapter adapter = new CSharpLanguageAdapter(site);
      // The adapter's LanguageGuid string is parsed into the dictionary key.
      this.languageAdapters.Add( new Guid( adapter.LanguageGuid ), adapter );
    }


    public ILanguageAdapter GetLanguageAdapter( Guid languageGuid )
    {
      BaseLanguageAdapter adapter;
      // TryGetValue leaves adapter null for an unregistered language, and that null is returned.
      this.languageAdapters.TryGetValue( languageGuid, out adapter );
      return adapter;
    }

    public ILanguageAdapter GetLanguageAdapter( DeclarationInfo declaration )
    {
      Project project = this.modelService.FindProject( declaration );
      if ( project == null )
      {
        return null;
      }

      // The project's code model reports its language as a GUID string, which is used for the
      // lookup.
      return GetLanguageAdapter( new Guid( project.CodeModel.Language ) );
    }
  }
}
