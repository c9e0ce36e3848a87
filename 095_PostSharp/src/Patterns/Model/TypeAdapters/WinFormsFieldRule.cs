using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Defines a set of rules aimed at correctly identifying children of fields of WinForm classes.
    /// </summary>
    internal sealed class WinFormsFieldRule : FieldRule
    {
        public override RelationshipInfo? GetRelationshipInfo( FieldInfo field )
        {
            if (IsDerivedFrom(field.DeclaringType, "System.Windows.Forms.Control"))
            {
                if (field.Name == "components" || IsDerivedFrom(field.FieldType, "System.Windows.Forms.Control"))
                {
                    return new RelationshipInfo(RelationshipKind.None, RelationshipKind.ChildOrParentSurrogate);
                }
            }

            return null;
        }
    }
}
