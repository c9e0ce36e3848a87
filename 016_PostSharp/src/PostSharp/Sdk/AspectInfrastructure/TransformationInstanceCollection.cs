using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>Collection of <see cref="IDependencyTransformationInstance"/>s.</summary>
    public sealed class TransformationInstanceCollection : StructuredDeclarationDictionary<IDependencyTransformationInstance>
    {
        /// <summary>Initializes a new instance of the <see cref="TransformationInstanceCollection" /> class.</summary>
        /// <param name="module">The module.</param>
        public TransformationInstanceCollection(ModuleDeclaration module)
            : base(module) { }
    }
}
