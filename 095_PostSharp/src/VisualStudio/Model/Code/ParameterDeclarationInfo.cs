/*
 * Describes a method parameter whose parent, assembly and XML doc key all come from the declaring
 * method.
 */
using System;

namespace PostSharp.VisualStudio.Model.Code
{
    
    internal class ParameterDeclarationInfo : DeclarationInfo
    {
        public ParameterDeclarationInfo( string fullName, string parameterName, MethodDeclarationInfo declaringMethod ) : 
            base( DeclarationKind.Parameter, fullName ) 
        {
            this.ParameterName = parameterName;
            this.ParentMethod = declaringMethod;
        }
        
        public string ParameterName { get; private set; }

        public MethodDeclarationInfo ParentMethod { get; private set; }

        public override DeclarationInfo Parent => this.ParentMethod;

        
        /// <summary>
        /// Not reached through GetXmlDocKey, because that method is overridden below to return the
        /// method's key, so a parameter shares its method's documentation key.
        /// </summary>
        protected override string GetXmlDocKeyPrefix()
        {
            throw new NotSupportedException();
        }

        public override string GetXmlDocKey()
        {
            return ParentMethod.GetXmlDocKey();
        }

        internal override AssemblyDeclarationInfo Assembly => this.ParentMethod.Assembly;
    }
}
