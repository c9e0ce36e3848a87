/*
 * Represents a method parameter and takes its parent, declaring member, declaring type and
 * assembly from the owning method, so avoided-line counts from a parameter reach that method
 * first.
 */
namespace PostSharp.VisualStudio.Model.Code
{
  internal class ParameterDeclarationInfo : DeclarationInfo
  {
    public ParameterDeclarationInfo(string fullName, string parameterName, MethodDeclarationInfo declaringMethod)
      : base(DeclarationKind.Parameter, fullName)
    {
      ParameterName = parameterName;
      ParentMethod = declaringMethod;
    }

    public string ParameterName { get; private set; }

    public MethodDeclarationInfo ParentMethod { get; private set; }

    public override DeclarationInfo Parent => this.ParentMethod;

    /// <summary>
    /// Each of these lookups dereferences ParentMethod, so it must be non-null.
    /// </summary>
    internal override AssemblyDeclarationInfo Assembly => this.ParentMethod.Assembly;

    internal override TypeDeclarationInfo DeclaringType => this.ParentMethod.DeclaringType;

    internal override MemberDeclarationInfo DeclaringMember => this.ParentMethod;
  }
}
