/*
 * Base for members with parameter lists; it keeps the parameter type strings private and hands out
 * copies.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    internal abstract class ParametrizedMemberDeclaration : MemberDeclarationInfo
    {
        private static readonly string[] emptyParameterArray = new string[0];

        private readonly string[] parameters;

        protected ParametrizedMemberDeclaration(DeclarationKind kind, string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType)
            : base(kind, fullName, memberName, interfaceName, declaringType)
        {
            this.parameters = parameters;
        }

        public int ParameterCount => this.parameters?.Length ?? 0;

        public string[] GetParameters()
        {
            if (this.parameters != null)
            {
                // Cloning stops callers from changing the stored array through the one they
                // receive.
                return (string[]) this.parameters.Clone();
            }

            // A null list reads as empty: ParameterCount gives 0 and this shared empty array is
            // returned.
            return emptyParameterArray;
        }
    }
}
