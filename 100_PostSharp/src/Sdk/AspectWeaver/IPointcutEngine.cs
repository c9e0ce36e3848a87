#region Using directives


using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Pointcuts;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;

using AttributeTargetElements = PostSharp.Extensibility.MulticastTargets;

#endregion

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Task that evaluates a Pointcut.
    /// </summary>
    public interface IPointcutEngine
    {
        /// <summary>
        /// Initializes the pointcut engine.
        /// </summary>
        /// <param name="aspectWeaver">The <see cref="AspectWeaver"/> object on which this task is being invoked.</param>
        /// <param name="pointcutAnnotation">The code model annotation defining the pointcut.</param>
        /// <param name="advice">Information about the advice to which the pointcut computed by this task
        /// would be related. The pointcut can use it to know the parameter types of the advice, for example, to validate
        /// the pointcut rule.</param>
        /// <param name="validTargets">Target elements that are allowed by the multicast specification.</param>
        /// <param name="validAttributes">Target element attributes that are allowed by the multicast specification.</param>
        /// <returns><b>true</b> if the initilization was successful; <b>false</b> if an error
        /// occurred and the weaving of the current assembly should be aborted.</returns>
        bool Initialize(
            AspectWeaver aspectWeaver,
            IAnnotationInstance pointcutAnnotation,
            AdviceInfo advice,
            AttributeTargetElements validTargets,
            MulticastAttributes validAttributes);

        /// <summary>
        /// Evaluates the pointcut.
        /// </summary>
        /// <param name="aspectWeaverInstance">The <see cref="AspectWeaverInstance"/> on which
        /// this task is being invoked.</param>
        /// <returns>An enumeration entities matching the pointcut.</returns>
        [SuppressMessage( "Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures" )]
        IEnumerable<PointcutMatch> EvaluatePointcut( AspectWeaverInstance aspectWeaverInstance );
    }
}
