/*
 * Describes a field, optionally tied to the property it backs, and passes no interface name to the
 * base.
 */
namespace PostSharp.VisualStudio.Model.Code
{   
    internal class FieldDeclarationInfo : MemberDeclarationInfo
    {
        public FieldDeclarationInfo( string fullName, string name, TypeDeclarationInfo declaringType, PropertyDeclarationInfo declaringProperty ) : 
            base( DeclarationKind.Field, fullName, name, null, declaringType )
        {
            this.DeclaringProperty = declaringProperty;
        }

        public PropertyDeclarationInfo DeclaringProperty { get; private set; }

        /// <summary>
        /// Adds the value to this field's own total, then passes the same value up one level: to
        /// the backing property when there is one, otherwise to Parent. For example, 5 on a
        /// property's backing field adds 5 here and 5 to that property, not to Parent directly.
        /// </summary>
        public override void IncrementTotalLinesOfCodeAvoided(int value)
        {
            this.TotalLinesOfCodeAvoided += value;
            // apply delta to containing classes
            
            if ( this.DeclaringProperty != null )
            {
                this.DeclaringProperty.IncrementTotalLinesOfCodeAvoided( value );
            }
            else
            {
                this.Parent.IncrementTotalLinesOfCodeAvoided(value);
            }
        }
        
        protected override string GetXmlDocKeyPrefix()
        {
            return "F";
        }
    }
}
