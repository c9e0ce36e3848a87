/*
 * Represents an assembly as the root of the declaration tree: it is its own Assembly, has no
 * parent, uses its full name as its unique id and has no XML doc key prefix.
 */
namespace PostSharp.VisualStudio.Model.Code.Declarations
{
    public class AssemblyDeclarationInfo : DeclarationInfo
    {
        public AssemblyDeclarationInfo( string name )
            : base(DeclarationKind.Assembly, name)
        {
        }

        internal override AssemblyDeclarationInfo Assembly => this;

        public override DeclarationInfo Parent => null;

        internal override string GetUniqueId()
        {
            return this.FullName;
        }

        protected override string GetXmlDocKeyPrefix()
        {
            return null;
        }
        
    }
}
