using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.PointcutEngines
{
    /// <summary>
    /// Engine of the <c>SelfPointcut</c>: the advice applies to the element that the aspect instance is applied to,
    /// and to nothing else.
    /// </summary>
    internal sealed class SelfPointcutEngine : IPointcutEngine
    {
        public bool Initialize( AspectWeaver aspectWeaver, IAnnotationInstance pointcutAnnotation, AdviceInfo advice,
                                MulticastTargets validTargets, MulticastAttributes validAttributes )
        {
            return true;
        }

        public IEnumerable<PointcutMatch> EvaluatePointcut( AspectWeaverInstance aspectWeaverInstance )
        {
            yield return new PointcutMatch( aspectWeaverInstance.TargetElement );
        }
    }
}
