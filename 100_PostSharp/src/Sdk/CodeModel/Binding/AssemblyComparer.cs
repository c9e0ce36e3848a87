/*
 * Decides whether two assembly references name the same assembly, through one shared instance used
 * as an equality comparer. Equals checks name, version, culture and public key token in turn and
 * stops at the first difference. A culture difference also stores CultureMismatch in the shared
 * AssemblyLoadHelper.LastExceptionReason, which AssemblyLoadException falls back on when it is
 * built without a reason.
 */
using System;
using System.Collections.Generic;
using PostSharp.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Binding
{
  /// <summary>
  /// Provides a method to compare assemblies by name, version, culture and public key token.
  /// </summary>
  public class AssemblyComparer : IEqualityComparer<IAssemblyName>
  {
    private static readonly AssemblyComparer instance = new AssemblyComparer();

    private AssemblyComparer()
    {
    }

    public static AssemblyComparer GetInstance()
    {
      return instance;
    }

    #region IEqualityComparer Membres


    public bool Equals( IAssemblyName x, IAssemblyName y )
    {
      // A null on either side, even when both are null, counts as unequal.
      if ( x == null || y == null )
        return false;

      if ( !string.Equals( x.Name, y.Name, StringComparison.OrdinalIgnoreCase ) )
        return false;

      if (x.Version != y.Version)
        return false;

      // A null or empty culture reads as "neutral" at this step, so an unnamed culture matches an
      // explicit "neutral"; case must match exactly.
      string xCulture = !string.IsNullOrEmpty(x.Culture) ? x.Culture : "neutral";
      string yCulture = !string.IsNullOrEmpty(y.Culture) ? y.Culture : "neutral";
      if (!xCulture.Equals( yCulture, StringComparison.Ordinal))
        {
            AssemblyLoadHelper.LastExceptionReason = AssemblyMatchResult.CultureMismatch;
        return false;
        }

      if ( !CompareExtensions.CompareBytes( x.GetPublicKeyToken(), y.GetPublicKeyToken() ) )
        return false;

      // Raw cultures are compared again, so a null culture against "neutral" passes the earlier
      // check but returns false here.
      if ( ( x.Culture ?? "" ) != ( y.Culture ?? "" ) )
        return false;

      return true;
    }

    public int GetHashCode( IAssemblyName obj )
    {
      return FastStringComparer.GetHashCode( obj.Name );
    }

    #endregion
  }
}
