namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class GenericParameterDeclaration
    {
        /// <summary>
        /// Creates a generic parameter of the same name, ordinal, kind and attributes, to be added to a declaration of
        /// <paramref name="module"/> (written from 100's weaving callers, which copy the constraints themselves).
        /// </summary>
        public GenericParameterDeclaration Clone( ModuleDeclaration module )
        {
            return new GenericParameterDeclaration
            {
                Name = this.Name,
                Ordinal = this.Ordinal,
                Kind = this.Kind,
                Attributes = this.Attributes
            };
        }
    }
}
