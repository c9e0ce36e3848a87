/*
 * Holds the events of a type, ordered by token and unique by name. Events are not read up front:
 * lazy loading asks the declaring type's module reader to import them.
 */
#region using

using System.Diagnostics;
using PostSharp.Sdk.Collections;


#endregion

namespace PostSharp.Sdk.CodeModel.Collections {
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel;
/// <summary>
/// Collection of <see cref="EventDeclaration"/>.
/// </summary>
[DebuggerTypeProxy( typeof( CollectionDebuggerTypeProxy ) )]
[DebuggerDisplay( "{GetType().Name}, Count={Count}" )]
public sealed class EventDeclarationCollection : UniquelyNamedTokenOrderedDeclarationCollection<EventDeclaration>
{
  internal EventDeclarationCollection( Declaration parent, string role )
      : base( parent, role )
  {
  }

  #region Collection implementation

  protected override bool RequiresEmitOrdering
  {
    get { return false; }
  }

  protected override bool IsLazyLoadingSupported
  {
    get { return true; }
  }

  protected override void DoLazyLoading()
  {
    // Lazy loading assumes the owner is a type definition; any other owner makes this cast throw.
    TypeDefDeclaration declaringType = (TypeDefDeclaration)this.Owner;

    declaringType.Module.ModuleReader.ImportEvents( declaringType );
  }

  #endregion
}
}
