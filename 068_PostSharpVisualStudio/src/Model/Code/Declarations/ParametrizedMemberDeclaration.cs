/*
 * Adds an ordered list of parameter type names to a member declaration, and treats a null list as
 * zero parameters.
 */
namespace PostSharp.VisualStudio.Model.Code.Declarations
{
    internal abstract class ParametrizedMemberDeclaration : MemberDeclarationInfo
    {
        private readonly string[] parameters;
        /// <summary>
        /// One shared zero-length array is returned for every member without parameters, so nothing
        /// is allocated per call.
        /// </summary>
        private static readonly string[] emptyParameterArray = new string[0];

        protected ParametrizedMemberDeclaration(DeclarationKind kind, string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType )
            : base(kind, fullName, memberName, interfaceName, declaringType)
        {
            this.parameters = parameters;
        }

        public int ParameterCount => this.parameters?.Length ?? 0;

        /// <summary>
        /// Gets the parameter types.
        /// </summary>
        public string[] GetParameters()
        {
            if (this.parameters != null)
            {
                // Returns a copy so callers cannot change the stored array through the result.
                return (string[])this.parameters.Clone();
            }
            else
            {
                return emptyParameterArray;
            }
        }
    }
}
