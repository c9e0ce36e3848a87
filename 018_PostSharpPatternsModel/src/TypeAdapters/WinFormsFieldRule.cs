/*
 * Classifies fields of Windows Forms controls as children, with the declaring control as parent.
 */
using System.Reflection;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    internal sealed class WinFormsFieldRule : FieldRule
    {
        public override RelationshipInfo? GetRelationshipInfo( FieldInfo field )
        {
            // Applies when the declaring type derives from Control and the field is either named
            // components or holds a Control; otherwise null lets later rules decide.
            if ( IsDerivedFrom( field.DeclaringType, "System.Windows.Forms.Control" ) &&
                (field.Name == "components" || IsDerivedFrom( field.FieldType, "System.Windows.Forms.Control" ))

                )
            {
                return new RelationshipInfo( RelationshipKind.Child, RelationshipKind.Parent );
            }
            else
            {
                return null;
            }
        }
    }
}
