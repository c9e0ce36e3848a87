/*
 * Pointcut engine that selects only the element the aspect instance is applied to. Initialize
 * keeps nothing from its arguments, so the result depends only on the instance passed to
 * EvaluatePointcut.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.AspectWeaver.PointcutEngines
{
    sealed internal class SelfPointcutEngine : IPointcutEngine
    {
        #region IPointcutEngine Members

        public void Initialize(AspectWeaver aspectWeaver, PostSharp.Sdk.CodeModel.IAnnotationInstance pointcutAnnotation, PostSharp.Extensibility.MulticastTargets validTargets, PostSharp.Extensibility.MulticastAttributes validAttributes)
        {
        }

        public IEnumerable<MetadataDeclaration> EvaluatePointcut(AspectWeaverInstance aspectWeaverInstance)
        {
            // As an iterator, this yields exactly one element, and TargetElement is read when
            // enumeration starts rather than when the method is called.
            yield return aspectWeaverInstance.TargetElement;
        }

        #endregion
    }
}
