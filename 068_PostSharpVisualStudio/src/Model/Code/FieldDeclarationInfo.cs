/*
 * Models a field, optionally tied to the property that declares it, and passes line-count totals
 * up the declaration tree.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    internal class FieldDeclarationInfo : MemberDeclarationInfo
    {
        public FieldDeclarationInfo(
            string fullName,
            string name,
            TypeDeclarationInfo declaringType,
            PropertyDeclarationInfo declaringProperty)
            : base(DeclarationKind.Field, fullName, name, null, declaringType)
        {
            this.DeclaringProperty = declaringProperty;
        }

        public PropertyDeclarationInfo DeclaringProperty { get; private set; }

        public override void IncrementTotalLinesOfCodeAvoided(int value)
        {
            // The amount is added here and then passed up once: to the declaring property when
            // there is one, otherwise to Parent, so it never goes to both.
            this.TotalLinesOfCodeAvoided += value;
            if (DeclaringProperty != null)
            {
                DeclaringProperty.IncrementTotalLinesOfCodeAvoided(value);
            }
            else
            {
                this.Parent.IncrementTotalLinesOfCodeAvoided(value);
            }
        }

        protected override string GetXmlDocKeyPrefix()
        {
            // F is the XML documentation ID prefix for fields.
            return "F";
        }
    }
}
