/*
 * Describes a field, optionally tied to the property it belongs to, and gives it the standard "F"
 * XML-doc prefix.
 */
namespace PostSharp.VisualStudio.Model.Code
{
  internal class FieldDeclarationInfo : MemberDeclarationInfo
  {
    public FieldDeclarationInfo(string fullName, string name, TypeDeclarationInfo declaringType, PropertyDeclarationInfo declaringProperty) : base (
      DeclarationKind.Field, fullName, name, null, declaringType )
    {
      DeclaringProperty = declaringProperty;
    }

    public PropertyDeclarationInfo DeclaringProperty { get; private set; }

    /// <summary>
    /// Adds the value to this field's total, then forwards it to the declaring property if there is
    /// one, otherwise to Parent. For example, 3 lines on a field with a declaring property are
    /// counted on the field and passed to the property, not to Parent from here.
    /// </summary>
    public override void IncrementTotalLinesOfCodeAvoided( int value )
    {
      TotalLinesOfCodeAvoided += value;

      if (DeclaringProperty != null)
      {
        DeclaringProperty.IncrementTotalLinesOfCodeAvoided(value);
      }
      else
      {
        Parent.IncrementTotalLinesOfCodeAvoided(value);
      }
    }

    protected override string GetXmlDocKeyPrefix()
    {
      return "F";
    }
  }
}
