using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    public abstract class MethodBodyTransformationInstance : AspectWeaverTransformationInstance, IMethodBodyTransformationInstance
    {
       
    
        /// <summary>
        /// Initializes a new instance of the <see cref="MethodBodyTransformationInstance"/> class.
        /// </summary>
        /// <param name="parent">Parent transformation.</param>
        /// <param name="aspectWeaverInstance">Current weaving process.</param>
        protected MethodBodyTransformationInstance( MethodBodyTransformation parent, AspectWeaverInstance aspectWeaverInstance )
            : base( parent, aspectWeaverInstance, aspectWeaverInstance.GetWeavingSymbolAttributes() )
        {
            
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="MethodBodyTransformationInstance"/> class.
        /// </summary>
        /// <param name="parent">Parent transformation.</param>
        /// <param name="aspectWeaverInstance">Current weaving process.</param>
        /// <param name="symJoinPointAttributes">Weaving symbol attributes.</param>
        protected MethodBodyTransformationInstance( MethodBodyTransformation parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
            : base( parent, aspectWeaverInstance, symJoinPointAttributes  )
        {
            
        }

        #region IMethodBodyTransformationInstance Members

        /// <summary>
        /// Implements a given <see cref="MethodBodyTransformation"/>.
        /// </summary>
        /// <param name="context">Code transformation context.</param>
        public abstract void Implement( MethodBodyTransformationContext context );

        /// <summary>
        /// Gets options of the <see cref="MethodBodyTransformation"/>.
        /// </summary>
        /// <param name="originalTargetElement">The original target declaration of the advised method. For 
        ///   instance, if the advice instance applies to <see cref="MethodSemantics.InterfaceImplementation" />
        ///   semantic, this is the interface method being implemented while <paramref name="semantic"/> is equal to the interface method. </param>
        /// <param name="semantic">Requested weaving semantic. This semantic applies to the element in context,
        ///   and not necessarily to the <paramref name="originalTargetElement" /> parameter.
        ///   For instance, if the advice instance applies to <see cref="MethodSemantics.InterfaceImplementation" />
        ///   semantic, the <paramref name="semantic" /> parameter is the semantic of the interface method 
        ///   being implemented and the current element is the implemented method in the current type itself.</param>
        /// <returns>Value indicating what method transformations should be done (e.g. whether additional aspects
        /// can be weaved in the method).</returns>
        public abstract MethodBodyTransformationOptions GetOptions(
            MetadataDeclaration originalTargetElement, MethodSemantics semantic );

        #endregion
    }
}
