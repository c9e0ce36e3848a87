/*
 * Root of the declaration tree: an assembly is its own Assembly, has no parent and uses its full
 * name as unique id. Its null prefix makes GetXmlDocKey return null for it.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    class AssemblyDeclarationInfo : DeclarationInfo
    {
        public AssemblyDeclarationInfo( string name )
            : base(DeclarationKind.Assembly, name)
        {
        }

        internal override AssemblyDeclarationInfo Assembly
        {
            get { return this; }
        }

        public override DeclarationInfo Parent
        {
            get { return null; }
        }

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
