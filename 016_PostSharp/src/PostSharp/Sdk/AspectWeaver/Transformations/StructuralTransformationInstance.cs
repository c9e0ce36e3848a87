/*
 * Base for structural transformation instances. Both constructors pass the parent transformation,
 * the aspect weaver instance and, optionally, join-point symbol attributes to
 * AspectWeaverTransformationInstance. Subclasses implement Implement.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Instance of the <see cref="StructuralTransformation"/> class.
    /// </summary>
    public abstract class StructuralTransformationInstance : AspectWeaverTransformationInstance, IStructuralTransformationInstance
    {
        protected StructuralTransformationInstance( StructuralTransformation parent, AspectWeaverInstance aspectWeaverInstance )
            : base(parent, aspectWeaverInstance)
        {
        }

        protected StructuralTransformationInstance( StructuralTransformation parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
            : base( parent, aspectWeaverInstance, symJoinPointAttributes )
        {
        }

        /// <summary>
        /// Receives the TransformationContext, whose target, semantic and ordinal the base
        /// AddSymJoinPoint overloads can record.
        /// </summary>
        public abstract void Implement(TransformationContext context);
    }
}
