/*
 * Holds module declarations, unique by name, under a parent element and role. Lazy loading is
 * switched off, so modules must be added explicitly, and the loading hook throws if called.
 */
#region using

using System;
using System.Diagnostics;
using PostSharp.Reflection;
using PostSharp.Sdk.Collections;

#endregion

namespace PostSharp.Sdk.CodeModel.Collections {
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel;

/// <summary>
/// Collection of <see cref="ModuleDeclaration"/>.
/// </summary>
[DebuggerTypeProxy(typeof(CollectionDebuggerTypeProxy))]
[DebuggerDisplay("{GetType().Name}, Count={Count}")]
public sealed class ModuleDeclarationCollection : UniquelyNamedElementCollection<ModuleDeclaration>
{
  /// <summary>
  /// Internal, so instances are created only within this assembly.
  /// </summary>
  internal ModuleDeclarationCollection(Element parent, string role)
      : base(parent, role)
  {

  }

  #region Collection implementation

  protected override bool IsLazyLoadingSupported
  {
    get { return false; }
  }

  protected override void DoLazyLoading()
  {
    throw new NotSupportedException();
  }

  #endregion
}

}
