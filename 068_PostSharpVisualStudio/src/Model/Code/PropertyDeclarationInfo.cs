namespace PostSharp.VisualStudio.Model.Code
{
    internal class PropertyDeclarationInfo : ParametrizedMemberDeclaration
    {
        public PropertyDeclarationInfo(
            string fullName,
            string memberName,
            string interfaceName,
            string[] parameters,
            TypeDeclarationInfo declaringType)
            : base(DeclarationKind.Property, fullName, memberName, interfaceName, parameters, declaringType)
        {
        }

        /// <summary>
        /// Prefix of the XML documentation ID for properties and indexers, as in
        /// "P:Namespace.Type.Item(System.Int32)".
        /// </summary>
        protected override string GetXmlDocKeyPrefix()
        {
            return "P";
        }
    }
}
