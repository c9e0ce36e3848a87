/*
 * Runs an event's transformations on its accessor methods rather than on the event declaration
 * itself. Each method listed in the event's members is transformed under its own semantic and then
 * removed from the task's transformation instances. A fire method, which SetFireSemantic stores
 * earlier as a tag on the event, is then handled the same way with the Fire semantic.
 */
namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.Extensibility;

    internal class EventTransformationPipeline : TransformationPipeline
    {
        /// <summary>
        /// Tag key under which SetFireSemantic stores an event's fire method and from which
        /// ExecutePipeline reads it back.
        /// </summary>
        private static readonly TagId fireSemanticTagId =
            TagId.Register("BA37DAC7-FB71-4147-B232-1E1AEE941A2D");


        public EventTransformationPipeline(AspectInfrastructureTask task)
            : base(task)
        {
        }


        #region ITransformationPipeline Members

        public override bool ExecutePipeline(MetadataDeclaration targetElement,
                                             IDependencyTransformationInstance[] transformations,
                                             PipelineTransversalState state, MethodSemantics semantic)
        {
            EventDeclaration eventDeclaration = (EventDeclaration) targetElement;

            // Call transformations for methods themselves. (Methods in this list have their own semantic).
            foreach (MethodSemanticDeclaration methodSemantic in eventDeclaration.Members)
            {
                Task.ExecuteTransformations(methodSemantic.Method, state, methodSemantic.Semantic);
                Task.TransformationInstances.Remove(methodSemantic.Method);
            }

            // Call transformation for the "fire" method.

            MethodDefDeclaration fireMethod = (MethodDefDeclaration) eventDeclaration.GetTag(fireSemanticTagId);
            // When no fire method was tagged, GetTag gives null and only the declared members are
            // transformed.
            if (fireMethod != null)
            {
                Task.ExecuteTransformations(fireMethod, state, MethodSemantics.Fire, true);
                Task.TransformationInstances.Remove(fireMethod);
            }

            return true;
        }

        #endregion


        internal static void SetFireSemantic(EventDeclaration @event, MethodDefDeclaration method)
        {
            @event.SetTag(fireSemanticTagId, method);
        }
    }
}
