/*
 * Holds a set of namespace reference symbols that are compared with their own Equals and
 * GetHashCode, through one shared static comparer. Only code in the same assembly can create it,
 * with an initial capacity.
 */
using System;
using PostSharp.Sdk.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
  public sealed class NamespaceReferenceSymbolCollection : Set<NamespaceReferenceSymbol>
  {
    private sealed class NamespaceReferenceSymbolComparer : IEqualityComparer<NamespaceReferenceSymbol>
    {
      public bool Equals( NamespaceReferenceSymbol x, NamespaceReferenceSymbol y )
      {
        // A null x throws NullReferenceException, because Equals is called on it.
        return x.Equals( y );
      }

      public int GetHashCode( NamespaceReferenceSymbol obj )
      {
        return obj.GetHashCode();
      }
    }
    private static readonly NamespaceReferenceSymbolComparer instance = new NamespaceReferenceSymbolComparer();

    internal NamespaceReferenceSymbolCollection( int capacity )
      : base( capacity, instance )
    {

    }
  }
}
