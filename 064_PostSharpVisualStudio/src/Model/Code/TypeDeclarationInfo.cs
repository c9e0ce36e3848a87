/*
 * A type declaration whose parent and assembly are the assembly passed in, with a namespace and
 * short type name stored beside the full name; its documentation key uses prefix "T".
 */
using System;
using System.ComponentModel;


namespace PostSharp.VisualStudio.Model.Code
{
    [Description( "TypeDeclarationInfo" )]
    sealed class TypeDeclarationInfo : DeclarationInfo
    {
        private static readonly Char[] forbiddenCharsInNamespace = new [] { '<', '>'};
        private readonly AssemblyDeclarationInfo assembly;
        

        public TypeDeclarationInfo( string fullName,  string ns, string typeName, AssemblyDeclarationInfo assembly)
            : base(DeclarationKind.Type, fullName)
        {
            // Rejects '<' or '>' anywhere after the first character with
            // ArgumentOutOfRangeException; a null namespace is allowed.
            if (ns != null && ns.IndexOfAny(forbiddenCharsInNamespace) > 0 )
            {
                throw new ArgumentOutOfRangeException("ns");
            }
            
            this.assembly = assembly;
            TypeName = typeName;
            Namespace = ns;
        }

        public string TypeName { get; private set; }
        
        public string Namespace { get; private set; }


        internal override AssemblyDeclarationInfo Assembly
        {
            get { return this.assembly; }
        }

        public override DeclarationInfo Parent
        {
            get
            {
                return this.assembly;
            }
        }


        protected override string GetXmlDocKeyPrefix()
        {
            return "T";
        }


    }
}
