/*
 * Base of the declaration tree: each declaration has a full name and a kind, and links up through
 * Parent to its assembly. Equality and hashing combine the full name with the owning assembly, and
 * counts of avoided lines bubble up the Parent chain.
 */
using System;
using PostSharp.Patterns.Contracts;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Model.Aspects;

namespace PostSharp.VisualStudio.Model.Code
{
  public abstract class DeclarationInfo : IEquatable<DeclarationInfo>, ICodeLocation
  {
    // ReSharper disable once InconsistentNaming
    private static readonly char[] forbiddenCharsInFullName = new[] { ':', '#', '+' };

    private int hashCode;


    internal abstract TypeDeclarationInfo DeclaringType { get; }

    internal abstract MemberDeclarationInfo DeclaringMember { get; }

    internal abstract AssemblyDeclarationInfo Assembly { get; }

    public abstract DeclarationInfo Parent { get; }


    protected DeclarationInfo( DeclarationKind kind, [Required] string fullName )
    {
      this.FullName = fullName;
      this.Kind = kind;
    }

    public int TotalLinesOfCodeAvoided { get; set; }

    public virtual void IncrementTotalLinesOfCodeAvoided( int value )
    {
      this.TotalLinesOfCodeAvoided += value;
      // The walk stops at the assembly, whose Parent is null; subclasses may override this method
      // to send the count along another route.
      if ( this.Parent != null )
      {
        this.Parent.IncrementTotalLinesOfCodeAvoided( value );
      }
    }

    public string FullName { get; private set; }

    public DeclarationKind Kind { get; private set; }

    public virtual bool Equals( DeclarationInfo other )
    {
      if ( ReferenceEquals( this, other ) )
        return true;

      if ( other == null )
        return false;

      if ( !string.Equals( this.FullName, other.FullName, StringComparison.OrdinalIgnoreCase ))
        return false;

      // An assembly is its own Assembly, so this check is skipped for it; any other declaration
      // also needs an equal assembly.
      if ( !ReferenceEquals(this, this.Assembly) && !this.Assembly.Equals( other.Assembly ) )
        return false;

      return true;
    }

    public override string ToString() => this.FullName;

    public override bool Equals( object obj ) => this.Equals( obj as DeclarationInfo );

    public override int GetHashCode()
    {
      // Zero marks a hash that has not been computed yet; a computed zero is stored as -1 so it is
      // not recomputed on every call.
      if ( this.hashCode == 0 )
      {
        this.hashCode = this.FullName.GetHashCode() + this.Assembly.GetHashCode();
        if ( this.hashCode == 0 )
        {
          this.hashCode = -1;
        }
      }

      return this.hashCode;
    }

    public string GetRelativeName( DeclarationInfo parent )
    {
      if ( parent != null && parent.FullName != this.FullName && this.FullName.StartsWith( parent.FullName ) )
      {
        // Skips the parent's name plus one separator character; for example, parent N.T and this
        // N.T.M give M.
        return this.FullName.Substring( parent.FullName.Length + 1 );
      }
      else
      {
        return this.FullName;
      }
    }
  }
}
