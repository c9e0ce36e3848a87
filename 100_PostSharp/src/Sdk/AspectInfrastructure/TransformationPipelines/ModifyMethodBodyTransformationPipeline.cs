/*
 * Weaves transformations into a method by editing its existing body in place. The transformations
 * are prepared first, and the factory lambda records a wrapper only if some transformation needs
 * the original body. When a wrapper exists, the body is restructured and the wrapper is filled
 * with a transformation that injects the original code at the principal block. The shared
 * method-body pipeline then runs with the blocks, return variable and branch target from that
 * restructuring, or with nulls when no restructuring occurred.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.AspectWeaving;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    internal class ModifyMethodBodyTransformationPipeline : MethodBodyTransformationPipeline
    {


        public ModifyMethodBodyTransformationPipeline(AspectInfrastructureTask task) : base(task)
        {
        }
    
        /// <summary>
        /// Returns false when preparation or restructuring fails; otherwise it returns the result
        /// of the shared pipeline.
        /// </summary>
        public override bool ExecutePipeline(MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic)
        {
            MethodDefDeclaration targetMethodDef = (MethodDefDeclaration)targetElement;

            IMethodBodyRestructureResult restructureResult = null;
            MethodBodyTransformationInstanceWrapper originalMethodTransformationWrapper = null;

            // Prepare transformations.
            Func<MethodBodyTransformationInstanceWrapper> InstantiateOriginalMethodTransformer = () =>
            {
                originalMethodTransformationWrapper = new MethodBodyTransformationInstanceWrapper();
                return originalMethodTransformationWrapper;
            };
            List<ITransformationInstance> preparedTransformations;
            bool success = PrepareTransformations(targetMethodDef, semantic, transformations, InstantiateOriginalMethodTransformer, out preparedTransformations);

            if (!success)
                return false;

            // The wrapper must be filled before the shared pipeline runs, because that pipeline
            // executes the prepared transformations, this wrapper among them.
            if (originalMethodTransformationWrapper != null)
            {

                // Implement the method body of the original transformation

                using (InstructionWriter instructionWriter = InstructionWriter.GetInstance())
                {
                    
                    // The principal block receives the original body, NextBlock is where woven
                    // code goes, and the return variable and branch target describe how to exit
                    // the method.
                    restructureResult = this.RestructureRegularMethodBody(instructionWriter, targetMethodDef);
                    if (!restructureResult.Success)
                    {
                        // There is errors.
                        return false;
                    }

                    // Assign the actual method transformer into the wrapper.
                    originalMethodTransformationWrapper.SetInnerTransformation(
                        new InjectOriginalMethodBodyTransformation(Task, restructureResult.PrincipalBlock));
                }


            }
            // The canonical mapping describes how the woven code reaches this method's own
            // arguments and instance.
            CanonicalMethodMapping canonicalMapping = CanonicalMethodMapping.Create(this.Task, targetMethodDef);
            return this.ExecuteMethodBodyTransformationPipeline(
                targetMethodDef,
                targetElement,
                semantic,
                restructureResult != null ? restructureResult.NextBlock : null,
                preparedTransformations.ToArray(), 
                canonicalMapping,
                restructureResult != null ? restructureResult.ReturnValueVariable : null, 
                restructureResult != null ? restructureResult.ReturnBranchTarget : null,
                targetMethodDef.DeclaringType,
                state);
        }

    }
}
