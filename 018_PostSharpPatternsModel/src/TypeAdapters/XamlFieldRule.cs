/*
 * Classifies a field as a child of its declaring object when both the declaring type and the field
 * type derive from System.Windows.UIElement.
 */
using System.Reflection;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    internal sealed class XamlFieldRule : FieldRule
    {
        public override RelationshipInfo? GetRelationshipInfo( FieldInfo field )
        {
            if ( IsDerivedFrom( field.DeclaringType, "System.Windows.UIElement" ) &&
                 IsDerivedFrom( field.FieldType, "System.Windows.UIElement" ) )
            {
                return new RelationshipInfo( RelationshipKind.Child, RelationshipKind.Parent );
            }
            else
            {
                // Null lets the next rule in the queue decide.
                return null;
            }
        }
    }
}
