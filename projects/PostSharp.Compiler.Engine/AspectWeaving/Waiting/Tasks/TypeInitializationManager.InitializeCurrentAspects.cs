using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    public sealed partial class TypeInitializationManager
    {
        /// <summary>
        /// Gets the protected <c>InitializeAspects</c> method of a type for a call woven by the aspect infrastructure's code
        /// weaver, which weaves before this manager implements the types: the method is implemented first (with the
        /// instance clients registered so far, as <see cref="Implement()"/> would later).
        /// </summary>
        internal IMethod ImplementInitializeAspectsProtectedMethod( TypeDefDeclaration typeDef )
        {
            this.implementInitializeAspectsStrategy.Implement( typeDef );

            return this.GetInitializeAspectsProtectedMethod( typeDef );
        }
    }
}
