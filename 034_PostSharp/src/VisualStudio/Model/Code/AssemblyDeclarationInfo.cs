/*
 * Represents an assembly, the root of the declaration tree. It is identified by its project target
 * when one is set, and otherwise by its name compared without regard to case. The hash code is
 * fixed at construction so that it follows the same choice that Equals makes.
 */
using System;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Model.Code
{
  public class AssemblyDeclarationInfo : DeclarationInfo, IEquatable<AssemblyDeclarationInfo>
  {
    private readonly int hashCode;


    public AssemblyDeclarationInfo( string name, string path, PsProjectTargetId projectId ) : base( DeclarationKind.Assembly, name )
    {
      this.Path = path;
      this.ProjectId = projectId;

      if (this.ProjectId.IsNull)
      {
        // Lowercasing before hashing puts names that differ only in case, such as Foo and foo, in
        // the same bucket, which matches the OrdinalIgnoreCase comparison in Equals.
        this.hashCode = this.FullName.ToLowerInvariant().GetHashCode();
      }
      else
      {
        this.hashCode = this.ProjectId.GetHashCode();
      }
    }


    public string Path { get; }

    public PsProjectTargetId ProjectId { get; }

    internal override AssemblyDeclarationInfo Assembly => this;

    public override DeclarationInfo Parent => null;

    public override int GetHashCode()
    {
      return this.hashCode;
    }

    public bool Equals( AssemblyDeclarationInfo other )
    {
      // If the cached hashes differ, the assemblies cannot be equal, so the fuller comparison is
      // skipped.
      if ( other == null || this.hashCode != other.hashCode)
      {
        return false;
      }

      if (!this.ProjectId.IsNull)
      {
        return this.ProjectId == other.ProjectId;
      }
      else
      {
        return string.Equals(this.FullName, other.FullName, StringComparison.OrdinalIgnoreCase);
      }
    }

    public override bool Equals( DeclarationInfo other ) => this.Equals( other as AssemblyDeclarationInfo );

    internal override TypeDeclarationInfo DeclaringType => null;

    internal override MemberDeclarationInfo DeclaringMember => null;

    public override string ToString()
    {
      if ( !ProjectId.IsNull )
      {
        return ProjectId.ToString();
      }
      else
      {
        return FullName;
      }
    }
  }
}
