using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Collections
{
  /// <summary>
  /// Implementation of <see cref="ISet{T}"/> for strings.
  /// </summary>
  public class StringSet : Set<string>
  {
    /// <summary>
    /// Initializes a new <see cref="StringSet"/>.
    /// </summary>
    /// <param name="capacity">Initial capacity.</param>
    public StringSet( int capacity )
      : base( capacity )
    {
    }

    /// <summary>
    /// Initializes a new <see cref="StringSet"/>.
    /// </summary>
    public StringSet( StringComparer stringComparer )
      : base( 4, stringComparer )
    {
    }

    /// <summary>
    /// Initializes a new <see cref="StringSet"/>.
    /// </summary>
    public StringSet()
      : base()
    {
    }
  }
}
