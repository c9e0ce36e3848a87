using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using MethodSemantics = PostSharp.Sdk.CodeModel.MethodSemantics;

#pragma warning disable CS0618 // Partially disable deprecation warnings.

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Collection of transformations, sorted by target element.
    /// </summary>
    public sealed class TransformationInstanceCollection : StructuredDeclarationDictionary<IDependencyTransformationInstance>
    {
        /// <summary>
        /// Initializes a new <see cref="TransformationInstanceCollection"/>.
        /// </summary>
        public TransformationInstanceCollection( ModuleDeclaration module )
            : base( module )
        {

        }
    }
}
