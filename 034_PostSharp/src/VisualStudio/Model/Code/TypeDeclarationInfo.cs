/*
 * Represents a type declaration under its assembly and records the type and namespace names. The
 * assembly is both its Parent and its Assembly, and it has no declaring type or member.
 */
using System;
using System.ComponentModel;
using PostSharp.VisualStudio.Model.Document;

namespace PostSharp.VisualStudio.Model.Code
{
  [Description( "TypeDeclarationInfo" )]
  internal sealed class TypeDeclarationInfo : DeclarationInfo
  {
    private readonly AssemblyDeclarationInfo assembly;
    // ReSharper disable once InconsistentNaming
    private static readonly char[] forbiddenCharsInNamespace = new[] { '<', '>' };


    public TypeDeclarationInfo( string fullName, string ns, string typeName, AssemblyDeclarationInfo assembly ) : base( DeclarationKind.Type, fullName )
    {
      // A null namespace passes; one whose IndexOfAny match for '<' or '>' lies past index 0
      // throws ArgumentOutOfRangeException.
      if ( ns != null && ns.IndexOfAny( forbiddenCharsInNamespace ) > 0 )
        throw new ArgumentOutOfRangeException( nameof( ns ) );

      this.assembly = assembly;
      this.TypeName = typeName;
      this.Namespace = ns;
    }

    public string TypeName { get; private set; }

    public string Namespace { get; private set; }

    internal override AssemblyDeclarationInfo Assembly => this.assembly;

    public override DeclarationInfo Parent => this.assembly;

    internal override TypeDeclarationInfo DeclaringType => null;

    internal override MemberDeclarationInfo DeclaringMember => null;
  }
}
