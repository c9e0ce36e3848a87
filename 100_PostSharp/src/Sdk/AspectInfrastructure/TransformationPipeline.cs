/*
 * Applies an ordered list of transformation instances to a metadata declaration, either as
 * structural changes or as rewrites of a method body. Derived classes implement ExecutePipeline
 * and can use AppendTransformation to add a final transformation before calling one of the two
 * execution helpers. The method-body helper runs transformations in order, and when one of them
 * yields several redirections it clones the context into extra branches that are queued to resume
 * at the next transformation. A completion flag per transformation index is shared by all
 * branches, so a symbolic join point is requested only on the first run of each transformation.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectInfrastructure
{
    internal abstract class TransformationPipeline
    {
        protected TransformationPipeline( AspectInfrastructureTask task )
        {
            this.Task = task;
        }

        protected AspectInfrastructureTask Task { get; }

        /// <summary>
        /// Executes the transformation pipeline.
        /// </summary>
        /// <param name="targetElement">Element to which transformations should be applied.</param>
        /// <param name="transformations">Array of transformations, already ordered by order of execution.</param>
        /// <param name="state">State to be transmitted between transformations.</param>
        public abstract bool ExecutePipeline( MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic );

        /// <summary>
        /// Builds a new array one element longer than the input, with the input in its original
        /// order and lastTransformation at the end. For example, 3 transformations give 4 elements,
        /// with the added one at index 3. The input array is left unchanged.
        /// </summary>
        protected static ITransformationInstance[] AppendTransformation( IDependencyTransformationInstance[] transformations, ITransformationInstance lastTransformation )
        {
            ITransformationInstance[] newTransformationArray = new ITransformationInstance[transformations.Length + 1];
            transformations.CopyTo( newTransformationArray, 0 );
            newTransformationArray[transformations.Length] = lastTransformation;
            return newTransformationArray;
        }

        /// <summary>
        /// Every transformation shares one context with MustAddSymJoinPoint set. Each element must
        /// implement IStructuralTransformationInstance, or the cast throws. An empty array returns
        /// true without creating a context.
        /// </summary>
        protected bool ExecuteModificationPipeline( MetadataDeclaration originalTargetElement, MetadataDeclaration targetElement, ITransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic )
        {
            if ( transformations.Length == 0 )
                return true;

            TransformationContext context = new TransformationContext( originalTargetElement, targetElement, semantic, state )
            {
                MustAddSymJoinPoint = true
            };

            for ( int i = 0 ; i < transformations.Length ; i++ )
            {
                IStructuralTransformationInstance transformation = (IStructuralTransformationInstance) transformations[i];

                CoreTrace.AspectInfrastructure?.WriteLine( "Execute transformation {0}: {1}", i, transformation );

                transformation.Implement( context );
            }

            return true;
        }
        protected bool ExecuteMethodBodyTransformationPipeline( MetadataDeclaration originalTargetElement, MetadataDeclaration targetElement, MethodSemantics semantic, InstructionBlock instructionBlock, ITransformationInstance[] transformations, CanonicalMethodMapping methodMapping, LocalVariableSymbol returnValueVariable, InstructionSequence leaveSequence, TypeDefDeclaration hookContainerType, PipelineTransversalState state )
        {
            if ( transformations.Length == 0 )
                return true;

            // Indexed like transformations. Once any branch has run index i, later branches that
            // reach i get MustAddSymJoinPoint set to false.
            bool[] transformationIsComplete = new bool[transformations.Length];

            MethodBodyTransformationContext inputContext = new MethodBodyTransformationContext( originalTargetElement, targetElement, semantic, instructionBlock, methodMapping, returnValueVariable, leaveSequence, hookContainerType, state );

            // Branches are processed first in, first out. Each branch holds the index it resumes
            // at and its own context, and the first branch starts at index 0 with inputContext.
            Queue<PipelineBranch> remainingBranches = new Queue<PipelineBranch>();
            remainingBranches.Enqueue( new PipelineBranch( 0, inputContext ) );

            while ( remainingBranches.Count > 0 )
            {
                PipelineBranch branch = remainingBranches.Dequeue();

                CoreTrace.AspectInfrastructure?.WriteLine( "Processing branch with index={0}", branch.TransformationIndex ); ;

                // A branch runs from its resume index to the end unless its context becomes
                // terminated.
                for ( int i = branch.TransformationIndex ; i < transformations.Length ; i++ )
                {
                    CoreTrace.AspectInfrastructure?.WriteLine( "Execute transformation {0}: {1}", i, transformations[i] );

                    branch.Context.Ordinal = i;
                    branch.Context.MustAddSymJoinPoint = !transformationIsComplete[i];

                    IMethodBodyTransformationInstance methodBodyTransformation = transformations[i] as IMethodBodyTransformationInstance;

                    if ( methodBodyTransformation != null )
                    {
                        methodBodyTransformation.Implement( branch.Context );
                        transformationIsComplete[i] = true;

                        if ( branch.Context.Redirections.Count > 0 )
                        {
                            if ( branch.Context.Redirections.Count > 1 )
                            {
                                // Every redirection after the first gets a clone of the current
                                // context with that redirection applied, queued to resume at i +
                                // 1. The clones are taken before redirection 0 is applied here, so
                                // they copy the state from before redirection. The loop re-reads
                                // Count on each pass, so entries added meanwhile are also drained.
                                branch.Context.IsBranched = true;

                                // Drain the redirection list. Note that this enumeration could be extended while
                                // enumerating it.
                                for ( int j = 1; j < branch.Context.Redirections.Count; j++ )
                                {
                                    MethodBodyTransformationContext branchContext = (MethodBodyTransformationContext) branch.Context.Clone();
                                    branchContext.ApplyRedirection( branch.Context.Redirections[j] );
                                    remainingBranches.Enqueue( new PipelineBranch( i + 1, branchContext ) );
                                }


                            }

                            // The current branch continues with the first redirection.
                            branch.Context.ApplyRedirection( branch.Context.Redirections[0] );
                        }

                        // Termination ends only this branch, and queued branches still run.
                        if ( branch.Context.IsTerminated )
                            break;

                    }
                    else
                    {
                        // Structural transformations receive inputContext, not the branch's own
                        // context.
                        IStructuralTransformationInstance structuralTransformation = (IStructuralTransformationInstance) transformations[i];
                        structuralTransformation.Implement( inputContext );
                        transformationIsComplete[i] = true;

                    }
                }
            }

            // Both helpers return true on every path that does not throw.
            return true;
        }

        /// <summary>
        /// Pairs a resume index with the context used to continue from it. Both fields are readonly
        /// once the branch is constructed.
        /// </summary>
        private class PipelineBranch
        {
            public readonly int TransformationIndex;
            public readonly MethodBodyTransformationContext Context;

            public PipelineBranch( int transformationIndex, MethodBodyTransformationContext context )
            {
                this.TransformationIndex = transformationIndex;
                this.Context = context;
            }
        }
    }
}
