/*
 * Base types for aspect transformations that change code structure. StructuralTransformation only
 * hands the aspect weaver to its base. StructuralTransformationInstance binds the transformation
 * to one aspect weaver instance, optionally with join-point symbol attributes, and leaves the
 * actual change to Implement.
 */
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.WeavingSymbols;




namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    public abstract class StructuralTransformation : AspectWeaverTransformation
    {
        protected StructuralTransformation( AspectWeaver aspectWeaver )
            : base( aspectWeaver )
        {
        }
    }

    public abstract class StructuralTransformationInstance : AspectWeaverTransformationInstance, IStructuralTransformationInstance
    {
        protected StructuralTransformationInstance( StructuralTransformation parent, AspectWeaverInstance aspectWeaverInstance )
            :
            base( parent, aspectWeaverInstance )
        {
        }

        protected StructuralTransformationInstance( StructuralTransformation parent, AspectWeaverInstance aspectWeaverInstance, 
            SymJoinPointAttributes symJoinPointAttributes )
            : 
            base( parent, aspectWeaverInstance, symJoinPointAttributes )
        {
        }

        #region IStructuralTransformation Members

        /// <summary>
        /// Applies the structural change within the given transformation context.
        /// </summary>
        public abstract void Implement( TransformationContext context );

        #endregion
    }
}
