using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure
{
	/// <summary>
	/// Represents the mechanism used to combine <i>dependency transformation instances</i> together to obtain an executable base method.
	/// </summary>
	internal abstract class TransformationPipeline
	{
		protected AspectInfrastructureTask Task { get; set; }

        /// <summary>
        /// Initializes a new <see cref="TransformationPipeline"/> instance.
        /// </summary>
        protected TransformationPipeline( AspectInfrastructureTask task )
		{
			this.Task = task;
		}

		/// <summary>
		/// Executes the transformation pipeline on a given element.
		/// </summary>
		public abstract bool ExecutePipeline( MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, PipelineTransversalState state, MethodSemantics semantic );


		/// <summary>
		/// Parses all transformations to see if have <see cref="IMethodBodyTransformationInstance"/> on the method.
		/// </summary>
		protected static bool HasInterception( object[] transformations )
		{
			// Each element is cast to IDependencyTransformationInstance, so any other element type
			// throws InvalidCastException.
			foreach ( IDependencyTransformationInstance dependencyTransformationInstance in transformations )
			{
				if ( dependencyTransformationInstance is IMethodBodyTransformationInstance )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Creates a new array of transformations by appending a transformation to the current list of
		/// transformations. Returns the new array.
		/// </summary>
		protected static object[] AppendTransformation( object[] transformations, IMethodBodyTransformationInstance lastTransformation )
		{
			// Leaves the input array unchanged: for a length of 3 the result has length 4, with
			// the new transformation at index 3.
			object[] newTransformations = new object[transformations.Length + 1];
			transformations.CopyTo( newTransformations, 0 );
			newTransformations[transformations.Length] = lastTransformation;
			return newTransformations;
		}


		/// <summary>
		/// This is used to process the structural transformations
		/// </summary>
		protected void ExecuteModificationPipeline( MetadataDeclaration originalTargetElement, MetadataDeclaration targetElement, object[] transformations, PipelineTransversalState state, MethodSemantics semantic )
		{
			// Empty input returns before any context is created.
			if ( transformations.Length == 0 )
				return;

            TransformationContext context = new TransformationContext(originalTargetElement, targetElement, semantic, state);
            // Context settings.
            context.MustAddSymJoinPoint = true;

			// Execute structural transformations.
			for ( int i = 0; i < transformations.Length; i++ )
			{
				// Every element must be a structural transformation; any other type makes this
				// cast throw. They run in array order, all against one shared context.
				IStructuralTransformationInstance structuralTransformation = (IStructuralTransformationInstance) transformations[i];
				CoreTrace.AspectInfrastructure.WriteLine("Execute transformation {0}: {1}", i, structuralTransformation);

                structuralTransformation.Implement( context );
			}
		}

		/// <summary>
		/// This is used to process the method body transformations
		/// </summary>
		protected void ExecuteMethodBodyTransformationPipeline( MetadataDeclaration originalTargetElement, MetadataDeclaration targetElement, MethodSemantics semantic, InstructionBlock instructionBlock, object[] transformations, CanonicalMethodMapping methodMapping, LocalVariableSymbol returnValueVariable, InstructionSequence leaveSequence, TypeDefDeclaration hookContainerType, PipelineTransversalState state )
		{
			if ( transformations.Length == 0 )
				return;


			// Keep a record of what transformations are implemented.
			bool[] implemented = new bool[transformations.Length];


			MethodBodyTransformationContext context = new MethodBodyTransformationContext( originalTargetElement, targetElement, semantic, instructionBlock, methodMapping, returnValueVariable, leaveSequence, hookContainerType, state );

			// Branches are processed in the order they were created; each resumes at its own
			// transformation index.
			Queue<PipelineBranch> branchQueue = new Queue<PipelineBranch>();

			branchQueue.Enqueue( new PipelineBranch( 0, context ) );

			while ( branchQueue.Count > 0 )
			{
				PipelineBranch branch = branchQueue.Dequeue();

				CoreTrace.AspectInfrastructure.WriteLine( "Processing branch with index={0}", branch.TransformationIndex);

				for ( int i = branch.TransformationIndex; i < transformations.Length; i++ )
				{
					CoreTrace.AspectInfrastructure.WriteLine("Execute transformation {0}: {1}", i, transformations[i]);

					// Ordinal is set on the branch context.
					branch.Context.Ordinal = i;
					branch.Context.MustAddSymJoinPoint = !implemented[i];

                    IMethodBodyTransformationInstance methodBodyTransformation = transformations[i] as IMethodBodyTransformationInstance;
					if ( methodBodyTransformation != null )
					{
                        methodBodyTransformation.Implement(branch.Context);
						implemented[i] = true;

                        if (branch.Context.Redirections.Count > 0)
                        {
                            // With n redirections, redirections 1 to n-1 each get a cloned context
                            // and a new branch starting after this transformation; the current
                            // branch continues with redirection 0. For three redirections at index
                            // 2, two branches start at index 3.
                            if ( branch.Context.Redirections.Count > 1 )
                            {
                                // We have a branch.
                                branch.Context.IsBranched = true;
                                for ( int j = 1; j < branch.Context.Redirections.Count; j++)
                                {
                                    MethodBodyTransformationContext newContext = (MethodBodyTransformationContext) branch.Context.Clone();
                                    newContext.ApplyRedirection(branch.Context.Redirections[j]);
                                    branchQueue.Enqueue( new PipelineBranch( i + 1, newContext ) );
                                }
                            }

                            branch.Context.ApplyRedirection(branch.Context.Redirections[0]);
                        }
                        
                        if (branch.Context.IsTerminated)
                        {
                            // Breaking here ends only this branch; branches still waiting in
                            // the queue are processed.
                            break;
                        }
                    }
                    else
					{
						// Structural transformations.
                        IStructuralTransformationInstance structuralTransformation = (IStructuralTransformationInstance)transformations[i];
						// Structural transformations receive the initial context, not the current
						// branch's context.
						structuralTransformation.Implement( context );
						implemented[i] = true;
					}

				}
			}


		}


		/// <summary>
		/// A pending branch: the index of the next transformation to run and the context it runs
		/// in.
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
