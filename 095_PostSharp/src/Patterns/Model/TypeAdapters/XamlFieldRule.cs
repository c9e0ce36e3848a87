using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Defines a set of rules aimed at correctly identifying children of fields of XAML/WPF/SL classes.
    /// </summary>
    internal sealed class XamlFieldRule : FieldRule
    {
        public override RelationshipInfo? GetRelationshipInfo( FieldInfo field )
        {
            if (IsDerivedFrom(field.DeclaringType, "System.Windows.UIElement") && IsDerivedFrom(field.FieldType, "System.Windows.UIElement"))
            {
                return new RelationshipInfo(RelationshipKind.None, RelationshipKind.ChildOrParentSurrogate);
            }

            return null;
        }
    }
}
