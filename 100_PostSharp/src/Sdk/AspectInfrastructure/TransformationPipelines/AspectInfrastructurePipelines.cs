/*
 * Routes aspect transformations to their targets. StateMachineTransformationInstance handles an
 * async or iterator method. It rebuilds the public method's signature in MoveNext's generic
 * context and registers a redirection into the restructured MoveNext body.
 * EventTransformationPipeline first transforms the event itself, then its add and remove
 * accessors, then a fire method attached earlier as a tag. It ANDs the accessor and fire results
 * into one completion flag. GenericTransformationPipeline hands the element straight to the base
 * modification pipeline.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    /// <summary>
    /// Executes transformations on a state-machine method (async or iterator)
    /// </summary>
    internal class StateMachineTransformationInstance : IMethodBodyTransformationInstance
    {
        private readonly AspectInfrastructureTask task;
        private readonly StateMachineInfo stateMachineInfo;
        /// <summary>
        /// Holds the pieces of the restructured MoveNext body that the redirection needs: the next
        /// block, the step-completion branch target and the return value variable.
        /// </summary>
        private readonly IMoveNextBodyRestructureResult moveNextBodyRestructureResult;

        public StateMachineTransformationInstance(AspectInfrastructureTask task, StateMachineInfo stateMachineInfo, IMoveNextBodyRestructureResult moveNextBodyRestructureResult)
        {
            this.task = task;
            this.stateMachineInfo = stateMachineInfo;
            this.moveNextBodyRestructureResult = moveNextBodyRestructureResult;
        }

        public void Implement(MethodBodyTransformationContext context)
        {
            // Maps each parameter type and the return type through the public-to-MoveNext generic
            // map. The signature then names the type parameters as MoveNext sees them, not as the
            // public method declares them.
            GenericMap genericMap = this.stateMachineInfo.PublicToMoveNextGenericMap;
            MethodDefDeclaration method = this.stateMachineInfo.PublicMethod;
            ITypeSignature[] parameters = new ITypeSignature[method.Parameters.Count];
            for (int i = 0; i < parameters.Length; i++)
            {
                parameters[i] = method.Parameters[i].ParameterType.MapGenericArguments(genericMap);
            }

            // Keeps the public method's module, calling convention and generic parameter count, so
            // only the types are translated.
            MethodSignature invokedMethodSignature = new MethodSignature(method.Module,
                                                                         method.CallingConvention,
                                                                         method.ReturnParameter.ParameterType.MapGenericArguments(genericMap),
                                                                         parameters,
                                                                         method.GenericParameters.Count);



            StateMachineMethodMapping mapping = new StateMachineMethodMapping(this.task, invokedMethodSignature, genericMap, this.stateMachineInfo);

            // Transformations see the public method's signature through the mapping. Their
            // generated code is placed in MoveNext's restructured blocks, and values are returned
            // through the restructure's return variable.
            MethodBodyTransformationRedirection redirection = new MethodBodyTransformationRedirection(
                this.moveNextBodyRestructureResult.NextBlock,
                this.moveNextBodyRestructureResult.StateMachineStepCompletionBranchTarget,
                mapping,
                this.moveNextBodyRestructureResult.ReturnValueVariable);

            StateMachineTransformationContext stateMachineTransformationContext = new StateMachineTransformationContext( this.stateMachineInfo, this.moveNextBodyRestructureResult );

            // The state-machine redirection is set after construction because it is not a
            // constructor argument. It carries the same state machine info and restructure result.
            redirection.StateMachineRedirection = new StateMachineRedirection( stateMachineTransformationContext );

            context.AddRedirection(redirection);
        }

        /// <summary>
        /// Asks for no special options, whatever the element or semantic.
        /// </summary>
        public MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
        {
            return MethodBodyTransformationOptions.None;
        }
    }

    internal class EventTransformationPipeline : TransformationPipeline
    {
        public EventTransformationPipeline(AspectInfrastructureTask task)
            : base(task)
        {
        }

        public override bool ExecutePipeline(MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic)
        {
            bool executedCompletely = true;
            EventDeclaration eventDeclaration = (EventDeclaration) targetElement;

            // First, execute transformations of the event itself.
            this.ExecuteModificationPipeline( targetElement, targetElement, transformations, state, MethodSemantics.None );

            // Then iterate through the methods in the event and apply transformations to each of them.
            foreach (MethodSemanticDeclaration member in eventDeclaration.Members)
            {
                // Add and remove accessors run with their own semantic. The &= means any
                // incomplete accessor makes the whole result false, e.g. true & false gives false.
                // Each accessor's entry is then removed from TransformationInstances after it has
                // been executed.
                switch (member.Semantic)
                {
                    case MethodSemantics.AddOn:
                    case MethodSemantics.RemoveOn:
                        executedCompletely &= this.Task.ExecuteTransformations((IMetadataDeclaration) member.Method, state, member.Semantic);
                        this.Task.TransformationInstances.Remove(member.Method);
                        break;

                    case MethodSemantics.Fire:
                        // Fire transformations are processed aside.
                        break;

                    // Any other semantic, such as a raise accessor listed among the members, is
                    // rejected with an assertion failure.
                    default:
                        throw new AssertionFailedException(string.Format("Unexpected semantic: {0}.", member.Semantic));
                }
            }

            // Don't forget to treat the Fire specifically.
            MethodDefDeclaration fireMethod = eventDeclaration.GetTag<MethodDefDeclaration>(fireSemanticTagId);
            // The fire method is read from a tag, not from Members. If SetFireSemantic was never
            // called, the tag is null and fire transformations are skipped.
            if (fireMethod != null)
            {
                executedCompletely &= this.Task.ExecuteTransformations((MetadataDeclaration) fireMethod, state, MethodSemantics.Fire, true);
                this.Task.TransformationInstances.Remove(fireMethod);
            }

            return executedCompletely;
        }

        /// <summary>
        /// Registered once, when the type is initialized, under a fixed identifier shared by
        /// SetFireSemantic and ExecutePipeline.
        /// </summary>
        private static readonly TagId fireSemanticTagId = TagId.Register("BA37DAC7-FB71-4147-B232-1E1AEE941A2D");

        /// <summary>
        /// Must run before ExecutePipeline for this event, or its fire transformations are not
        /// executed.
        /// </summary>
        internal static void SetFireSemantic(EventDeclaration @event, MethodDefDeclaration method)
        {
            @event.SetTag(fireSemanticTagId, method);
        }
    }
    

    /// <summary>
    /// Default transformation pipeline for methods.
    /// </summary>
    internal class GenericTransformationPipeline : TransformationPipeline
    {
        public GenericTransformationPipeline(AspectInfrastructureTask task)
            : base(task)
        {
        }

        /// <summary>
        /// Passes the target as both element arguments, forwards the caller's semantic unchanged
        /// and returns the base pipeline's result as is.
        /// </summary>
        public override bool ExecutePipeline(MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic)
        {
            return this.ExecuteModificationPipeline(targetElement, targetElement, transformations, state, semantic);
        }
    }    
}
