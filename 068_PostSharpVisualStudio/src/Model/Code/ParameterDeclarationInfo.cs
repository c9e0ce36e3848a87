/*
 * Models a method parameter whose parent, assembly and XML doc key all come from the method that
 * declares it.
 */
using System;

namespace PostSharp.VisualStudio.Model.Code
{

    internal class ParameterDeclarationInfo : DeclarationInfo
    {
        public ParameterDeclarationInfo(string fullName, string parameterName, MethodDeclarationInfo declaringMethod)
            : base(DeclarationKind.Parameter, fullName)
        {
            this.ParameterName = parameterName;
            this.ParentMethod = declaringMethod;
        }

        public string ParameterName
        {
            get;
            private set;
        }

        public MethodDeclarationInfo ParentMethod
        {
            get;
            private set;
        }

        public override DeclarationInfo Parent
        {
            get { return this.ParentMethod; }
        }

        protected override string GetXmlDocKeyPrefix()
        {
            // Parameters have no doc ID prefix of their own, so asking a parameter for one throws.
            throw new NotSupportedException();
        }

        public override string GetXmlDocKey()
        {
            // This override never calls the throwing prefix method above; a parameter shares its
            // method's documentation key.
            return this.ParentMethod.GetXmlDocKey();
        }

        internal override AssemblyDeclarationInfo Assembly
        {
            get { return this.ParentMethod.Assembly; }
        }
    }
}
