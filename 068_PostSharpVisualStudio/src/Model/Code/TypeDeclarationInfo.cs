/*
 * Models a type by namespace and name, owned directly by its assembly, which serves as both its
 * Assembly and its Parent.
 */
using System;
using System.ComponentModel;

namespace PostSharp.VisualStudio.Model.Code
{
    [Description("TypeDeclarationInfo")]
    internal sealed class TypeDeclarationInfo : DeclarationInfo
    {
        private readonly AssemblyDeclarationInfo assembly;
        private static readonly char[] forbiddenCharsInNamespace = {'<','>'};

        public TypeDeclarationInfo(string fullName, string ns, string typeName, AssemblyDeclarationInfo assembly)
            : base(DeclarationKind.Type, fullName)
        {
            // A null namespace skips the check; otherwise a '<' or '>' found at index 1 or later
            // throws ArgumentOutOfRangeException, e.g. "A<B" fails.
            if (ns != null)
            {
                if (ns.IndexOfAny(forbiddenCharsInNamespace)>0)
                {
                    throw new ArgumentOutOfRangeException("ns");
                }
            }
            this.assembly = assembly;
            this.TypeName = typeName;
            this.Namespace = ns;
        }

        public string TypeName { get; private set; }

        public string Namespace { get; private set; }

        internal override AssemblyDeclarationInfo Assembly
        {
            get { return this.assembly; }
        }

        /// <summary>
        /// Parent is the assembly itself, not a namespace or an enclosing type.
        /// </summary>
        public override DeclarationInfo Parent
        {
            get { return this.assembly; }
        }

        protected override string GetXmlDocKeyPrefix()
        {
            // T is the XML documentation ID prefix for types.
            return "T";
        }
    }
}
