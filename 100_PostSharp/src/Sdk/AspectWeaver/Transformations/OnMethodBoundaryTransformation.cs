/*
 * Weaves method-boundary advices (entry, success, exit, exception, yield and resume) into a target
 * method body by emitting IL into the instruction blocks that the method-body wrapping framework
 * supplies. OnMethodBoundaryTransformation holds the advice set and the flags derived from it. It
 * creates one OnMethodBoundaryTransformationInstance per aspect weaver instance, and that instance
 * builds an Implementation for each wrapped body, whose Implement* callbacks write code before,
 * after and around the original body. ImplementOnEntryAdvice is the only callback that sets the
 * shared MethodExecutionArgs local; it also records combined optimizations, publishes a
 * SharedState for the next boundary transformation on the same method and replaces the
 * redirection's method mapping. The other callbacks read that local and build their own when it is
 * null. Assets, fetched through the module cache, supplies the accessor methods that every emitted
 * call uses.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AdviceParameterBindings;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
	/// <summary>
	/// Transformation that owns one set of OnMethodBoundaryAdvices. The nested instance and
	/// Implementation types reach its advices, assets, args builder and tag flag through their
	/// parent reference.
	/// </summary>
	internal sealed class OnMethodBoundaryTransformation : MethodBodyTransformation
	{
		/// <summary>
		/// Advice set copied from the constructor's ref argument. Its OnEntry, OnExit and other
		/// entries are passed by ref to the weaving helpers and read for their legacy optimization
		/// flags.
		/// </summary>
		private OnMethodBoundaryAdvices advices;

		private readonly Assets assets;

		private readonly MethodExecutionAdviceArgsBuilder adviceArgsBuilder;

		/// <summary>
		/// True when AnyLacksOptimization reports that some advice lacks the MethodExecutionTag
		/// skip flags. ImplementOnEntryAdvice then refuses to share a preceding aspect's args
		/// object if that aspect also uses the tag, and the flag is ORed into SharedState for later
		/// aspects.
		/// </summary>
		private readonly bool usesMethodExecutionTag;

		public OnMethodBoundaryAdvices Advices => this.advices;

		public OnMethodBoundaryTransformation( AspectWeaver parent, ref OnMethodBoundaryAdvices advices )
			: base( parent )
		{
			this.advices = advices;
			this.adviceArgsBuilder = new MethodExecutionAdviceArgsBuilder( this.AspectWeaverTask );
			ModuleDeclaration module = this.AspectInfrastructureTask.Project.Module;
			// Assets come from the module cache, so the factory lambda runs only when the cache
			// holds no Assets item for this module, and every transformation on the module uses
			// the same resolved methods.
			this.assets = module.Cache.GetItem<Assets>( () => new Assets( module ) );
			this.Effects.Add( "Custom" );

			// ChangeControlFlow is added when some advice lacks FlowBehaviorSkipRestoring. The
			// FlowBehavior switches emitted in ImplementOnEntryAdvice and
			// ImplementOnExceptionAdvice read that value and can return, rethrow or throw instead
			// of continuing.
			if ( this.advices.AnyLacksOptimization( MethodExecutionAdviceOptimizations.FlowBehaviorSkipRestoring ) )
			{
				this.Effects.Add( "ChangeControlFlow" );
			}

			this.usesMethodExecutionTag = this.advices.AnyLacksOptimization( MethodExecutionAdviceOptimizations.MethodExecutionTagSkipWeaving | MethodExecutionAdviceOptimizations.MethodExecutionTagSkipRestoring );
		}


		/// <summary>
		/// Builds a label from the method names of active advices in a fixed order: entry, success,
		/// exception, exit, yield, resume. For example, with only OnEntry and OnExit active and
		/// methods named OnEntry and OnExit, the result is "Wrapped by advice(s) OnEntry, OnExit".
		/// With no advice active, the result is just the prefix, ending in a space.
		/// </summary>
		public override string GetDisplayName( MethodSemantics semantic )
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append( "Wrapped by advice(s) " );
			bool comma = false;

			AddHandlerDisplayName( stringBuilder, ref this.advices.OnEntry, ref comma );
			AddHandlerDisplayName( stringBuilder, ref this.advices.OnSuccess, ref comma );
			AddHandlerDisplayName( stringBuilder, ref this.advices.OnException, ref comma );
			AddHandlerDisplayName( stringBuilder, ref this.advices.OnExit, ref comma );
			AddHandlerDisplayName( stringBuilder, ref this.advices.OnYield, ref comma );
			AddHandlerDisplayName( stringBuilder, ref this.advices.OnResume, ref comma );

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Appends the name of one advice when it is active. comma starts false and is set by the
		/// first name appended, so each later name is preceded by ", " and the first is not.
		/// </summary>
		private static void AddHandlerDisplayName( StringBuilder stringBuilder, ref AdviceInstance advice, ref bool comma )
		{
			if ( advice.IsActive )
			{
				if ( comma )
					stringBuilder.Append( ", " );
				else
					comma = true;

				stringBuilder.Append( advice.Method.Method.Name );
			}
		}

		/// <summary>
		/// Factory called per aspect weaver instance. A null exceptionType is replaced by
		/// System.Exception in the instance constructor. publicStateMachineMethod is later reported
		/// as the original target declaration to the advice parameter bindings.
		/// </summary>
		public AspectWeaverTransformationInstance CreateInstance(
			AspectWeaverInstance aspectWeaverInstance,
			ITypeSignature exceptionType,
			StateMachineTransformationKind stateMachineTransformationKind,
			SymJoinPointAttributes symJoinPointAttributes,
			MethodDefDeclaration publicStateMachineMethod )
		{
			return new OnMethodBoundaryTransformationInstance(
				this,
				aspectWeaverInstance,
				exceptionType,
				stateMachineTransformationKind,
				symJoinPointAttributes,
				publicStateMachineMethod );
		}

		/// <summary>
		/// Per-aspect-instance transformation that turns the parent's advices into wrapping
		/// options, and into one Implementation for each method body it wraps.
		/// </summary>
		private sealed class OnMethodBoundaryTransformationInstance : MethodBodyWrappingTransformationInstance
		{
			private readonly ITypeSignature exceptionType;

			private readonly OnMethodBoundaryTransformation parent;

			private readonly MethodDefDeclaration publicStateMachineMethod;

			public OnMethodBoundaryTransformationInstance(
				OnMethodBoundaryTransformation parent,
				AspectWeaverInstance aspectWeaverInstance,
				ITypeSignature exceptionType,
				StateMachineTransformationKind stateMachineTransformationKind,
				SymJoinPointAttributes symJoinPointAttributes,
				MethodDefDeclaration publicStateMachineMethod )
				: base( parent, aspectWeaverInstance, symJoinPointAttributes )
			{
				// The catch type defaults to the module's System.Exception; the same type is used
				// for the local that receives the caught exception.
				this.exceptionType = exceptionType ?? parent.assets.ExceptionType;
				this.parent = parent;
				this.publicStateMachineMethod = publicStateMachineMethod;
				this.StateMachineTransformationKind = stateMachineTransformationKind;
				// Any kind other than None makes GetAdvices target the state machine's public
				// method and lets the emitters branch on the state machine kind.
				this.IsStateMachineAware = stateMachineTransformationKind != StateMachineTransformationKind.None;
			}

			/// <summary>
			/// Starts from the base options and adds flags that ask the wrapping framework for
			/// extra infrastructure. Yield/resume awareness is added when either of those advices
			/// is active. The awaited method, awaited task, async call id or custom awaiter is
			/// requested when an advice declares a parameter bound with the matching attribute.
			/// </summary>
			public override MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
			{
				MethodBodyTransformationOptions options = base.GetOptions( originalTargetElement, semantic );

				if ( this.parent.advices.OnYield.IsActive || this.parent.advices.OnResume.IsActive )
				{
					options |= MethodBodyTransformationOptions.YieldResumeAware;
				}

				if ( this.parent.advices.OnYield.AdviceInfo != null
					&& this.parent.advices.OnYield.AdviceInfo.GetFirstParameter( typeof( AwaitedMethodAttribute ) ) != null )
				{
					options |= MethodBodyTransformationOptions.RequiresAwaitedMethod;
				}

				if ( this.parent.advices.OnYield.AdviceInfo != null
					&& this.parent.advices.OnYield.AdviceInfo.GetFirstParameter( typeof( AwaitedTaskAttribute ) ) != null )
				{
					options |= MethodBodyTransformationOptions.RequiresAwaitedTask;
				}

				// RequiresAsyncCallId is set if any of the six advices has a parameter with
				// AsyncCallIdAttribute. An advice without AdviceInfo counts as having none. &&
				// binds tighter than ||, so each null check and lookup pair is evaluated as a
				// unit.
				if ( this.parent.advices.OnEntry.AdviceInfo != null
					&& this.parent.advices.OnEntry.AdviceInfo.GetFirstParameter( typeof( AsyncCallIdAttribute ) ) != null
					|| this.parent.advices.OnResume.AdviceInfo != null
						&& this.parent.advices.OnResume.AdviceInfo.GetFirstParameter( typeof( AsyncCallIdAttribute ) ) != null
					|| this.parent.advices.OnYield.AdviceInfo != null
						&& this.parent.advices.OnYield.AdviceInfo.GetFirstParameter( typeof( AsyncCallIdAttribute ) ) != null
					|| this.parent.advices.OnSuccess.AdviceInfo != null
						&& this.parent.advices.OnSuccess.AdviceInfo.GetFirstParameter( typeof( AsyncCallIdAttribute ) ) != null
					|| this.parent.advices.OnException.AdviceInfo != null
						&& this.parent.advices.OnException.AdviceInfo.GetFirstParameter( typeof( AsyncCallIdAttribute ) ) != null
					|| this.parent.advices.OnExit.AdviceInfo != null
						&& this.parent.advices.OnExit.AdviceInfo.GetFirstParameter( typeof( AsyncCallIdAttribute ) ) != null )
				{
					options |= MethodBodyTransformationOptions.RequiresAsyncCallId;
				}

				// Only OnEntry and OnResume are checked for an awaiter parameter; these are the
				// two callbacks that emit IsCompleted tests and AwaitOnCompleted calls.
				if ( this.parent.advices.OnEntry.AdviceInfo != null
					&& this.parent.advices.OnEntry.AdviceInfo.GetFirstParameter( typeof( AwaiterAttribute ) ) != null ||
					this.parent.advices.OnResume.AdviceInfo != null
					&& this.parent.advices.OnResume.AdviceInfo.GetFirstParameter( typeof( AwaiterAttribute ) ) != null )
				{
					options |= MethodBodyTransformationOptions.RequiresCustomAwaiter;
				}

				return options;
			}

			/// <summary>
			/// Chooses the method that the advice code treats as its target and wraps it in an
			/// Implementation bound to this context.
			/// </summary>
			protected override IMethodBodyWrappingAdvices GetAdvices( MethodBodyTransformationContext context )
			{
				MethodDefDeclaration method = (MethodDefDeclaration) context.OriginalTargetElement;
				MethodDefDeclaration innerMethod = method;

				if ( this.IsStateMachineAware && method != null )
				{
					// If aspect requests state machine awareness, we regenerate the state machine, and requests a rewrite of the method
					// in the state machine.
					innerMethod = context.StateMachine.StateMachineInfo.PublicMethod;
				}

				// The chosen method is instantiated with the context's generic map, translated
				// into the method's module, so emitted references use the generic arguments of the
				// current mapping.
				return new Implementation( this, context, innerMethod.GetGenericInstance( context.MethodMapping.GenericMap.Translate( innerMethod.Module ) ) );
			}

			/// <summary>
			/// Emits the IL for one method body. The wrapping framework calls the Implement*
			/// methods, and the fields carry state between them: aspectArgsVariable is set by
			/// ImplementOnEntryAdvice and exceptionLocal by ImplementOnExceptionAdvice. The cached
			/// writers and the combined optimizations are computed on first use.
			/// </summary>
			private class Implementation : IStateMachineWrappingAdvices, IMethodBodyWrappingAdvices
			{
				private readonly OnMethodBoundaryTransformation parent;
				private readonly OnMethodBoundaryTransformationInstance parentInstance;
				/// <summary>
				/// Local holding the MethodExecutionArgs shared by the advices of this body. It
				/// stays null until ImplementOnEntryAdvice creates it or adopts a preceding
				/// aspect's local.
				/// </summary>
				private ILocalStorage aspectArgsVariable;
				private LocalVariableSymbol exceptionLocal;
				private readonly bool hasByRefParameter;
				private readonly bool isRefReturn;
				/// <summary>
				/// Left false for static methods. For instance methods it is true when the instance
				/// type is a value type, which makes ImplementOnEntryAdvice copy args.Instance back
				/// into the instance.
				/// </summary>
				private readonly bool isStruct;
				private CachedArgumentsWriter cachedArgumentsWriter;
				private CachedMethodMappingWriter cachedMethodMappingWriter;
				private CachedOnEntryCombinedOptimizations cachedOnEntryCombinedOptimizations;
				private readonly IMethod targetMethod;
				/// <summary>
				/// Stays null when the advice set has no AdviceGroup. EmitLoadAdviceParameters and
				/// the FlowBehavior and awaiter bindings read their per-attribute states from it.
				/// </summary>
				private AdviceParameterBindingStateBag adviceParameterBindingStateBag;

				public Implementation( OnMethodBoundaryTransformationInstance parent, MethodBodyTransformationContext context, IMethod targetMethod )
				{
					this.parent = parent.parent;
					this.parentInstance = parent;
					this.targetMethod = targetMethod;

					this.cachedArgumentsWriter = default( CachedArgumentsWriter );
					this.cachedMethodMappingWriter = default( CachedMethodMappingWriter );

					MethodMapping methodMapping = context.MethodMapping;

					this.hasByRefParameter = methodMapping.MethodMappingInformation.HasByRefParameter;
					this.isRefReturn = methodMapping.MethodMappingInformation.IsRefReturn;

					if ( !methodMapping.MethodMappingInformation.IsStatic )
					{
						this.isStruct = methodMapping.InstanceType.IsValueType();
					}

					AdviceGroup adviceGroup = this.parent.advices.AdviceGroup;

					if ( adviceGroup != null )
					{
						this.adviceParameterBindingStateBag = adviceGroup.CreateAdviceParameterBindingInstances();
					}


					// Entry code is also needed when OnExit or OnSuccess uses event args (Custom
					// flag clear), because ImplementOnEntryAdvice creates the shared args object
					// and installs the redirected method mapping.
					this.HasOnEntryAdvice =
						this.parent.advices.OnEntry.IsActive
						|| UsesEventArgs( this.parent.advices.OnExit )
						|| UsesEventArgs( this.parent.advices.OnSuccess );

					this.HasOnSuccessAdvice = this.parent.advices.OnSuccess.IsActive;
					this.HasOnExitAdvice = this.parent.advices.OnExit.IsActive;
					this.HasOnResumeAdvice = this.parent.advices.OnResume.IsActive;
					this.HasOnYieldAdvice = this.parent.advices.OnYield.IsActive;

					// A catch handler is requested when OnException is active, or when OnExit is
					// active without ExceptionSkipWeaving so that it can see args.Exception. For
					// example, an aspect with only OnExit and no ExceptionSkipWeaving flag still
					// gets a handler that stores the exception and rethrows.
					bool transformExitToException = this.parent.advices.OnException.IsActive
													|| ( this.HasOnExitAdvice &&
														( (MethodExecutionAdviceOptimizations) this.parent.advices.OnExit.LegacyParameterOptimizations
														  & MethodExecutionAdviceOptimizations.ExceptionSkipWeaving ) == 0 );

					// A null array means no exception handler is woven. Otherwise the single entry
					// is the catch type chosen in the instance constructor.
					this.ExceptionAdviceTypes = transformExitToException ? new[] { this.parentInstance.exceptionType } : null;
				}


				/// <summary>
				/// An advice uses event args when its legacy optimizations lack the Custom flag;
				/// this test reads only the flags, not whether the advice is active.
				/// </summary>
				private static bool UsesEventArgs( AdviceInstance advice ) 
					=> ( (MethodExecutionAdviceOptimizations) advice.LegacyParameterOptimizations & MethodExecutionAdviceOptimizations.Custom ) == 0;	

				public ITypeSignature[] ExceptionAdviceTypes { get; private set; }

				/// <summary>
				/// Filters are never requested, which matches ImplementOnExceptionFilterAdvice
				/// throwing NotSupportedException.
				/// </summary>
				public ITypeSignature[] ExceptionFilterAdviceTypes => null;

				public bool HasOnExitAdvice { get; private set; }

				public bool HasOnSuccessAdvice { get; private set; }

				public bool HasOnEntryAdvice { get; private set; }

				public bool HasOnResumeAdvice { get; private set; }

				public bool HasOnYieldAdvice { get; private set; }

				/// <summary>
				/// Emits a call to the advice method, instantiated for this mapping's module and
				/// generic map, using the opcode returned by GetCallOpCode for the advice method.
				/// The aspect instance and arguments must already be on the stack. When
				/// GetAdviceMethodSpec returns null, no call is written.
				/// </summary>
				private void EmitCallHandler( ref AdviceInstance advice, InstructionWriter writer, MethodMapping methodMapping )
				{
					GenericMethodReference method =
						advice.GetAdviceMethodSpec( this.parentInstance.AspectWeaverInstance,
													this.targetMethod.GetMethodDefinition(), methodMapping.MethodSignature,
													null );

					if ( method == null )
						return;

					writer.EmitInstructionMethod(
						advice.Method.Method.GetCallOpCode(),
						method.GetInstance( methodMapping.Module, methodMapping.GenericMap ) );
				}


				/// <summary>
				/// Walks the parameters of the mapped signature and, for each by-ref parameter,
				/// emits a store of its current value into the arguments cache. This makes
				/// args.Arguments show the values the body wrote to ref and out parameters. For a
				/// signature (int a, ref int b, out string c), stores are emitted for indexes 1 and
				/// 2.
				/// </summary>
				private void EmitLoadByRefArguments(
					ArgumentsWriter argumentsWriter,
					MethodMappingWriter methodMappingWriter,
					InstructionWriter instructionWriter,
					MethodMapping methodMapping )
				{
					for ( int i = 0; i < methodMapping.MethodSignature.ParameterCount; i++ )
					{
						var parameter = methodMapping.MethodSignature.GetParameterType( i );
						if ( parameter.IsByRef() )
						{
							// Explicitly load all methods that are ref parameters to fill the cached argument array....
							argumentsWriter.EmitStoreArgument( i, methodMappingWriter, instructionWriter );
						}
					}
				}


				/// <summary>
				/// Fills in the parts of a reused MethodExecutionArgs that the preceding aspect
				/// skipped. Each of instance, arguments, declaration identifier and method is
				/// emitted only when its flag is clear in requiredOptimizations and set in
				/// precedingOptimizations. For example, if the preceding aspect wove with
				/// InstanceSkipWeaving and this one needs the instance, set_Instance is called; if
				/// both skipped it, or the method is static, nothing is emitted.
				/// </summary>
				private void EmitCompleteEventArgs(
					MethodExecutionAdviceOptimizations precedingOptimizations,
					MethodExecutionAdviceOptimizations requiredOptimizations,
					ILocalStorage ourEventArgsVariable,
					ArgumentsWriter argumentsWriter,
					InstructionWriter instructionWriter,
					MethodMappingWriter ourMethodMappingWriter,
					MethodBodyWrappingAdviseContext adviseContext )
				{
					// This method generates code that completes MethodExecutionArgs declared for another handler and that
					// we are using in this handler. In particular, the aspect can be static and this handler instance-dependent.

					// Evaluate instance.
					if ( ( requiredOptimizations & MethodExecutionAdviceOptimizations.InstanceSkipWeaving ) == 0 // instance is required
						 && ( precedingOptimizations & MethodExecutionAdviceOptimizations.InstanceSkipWeaving ) != 0 // instance was not woven
						 && !adviseContext.Context.MethodMapping.MethodMappingInformation.IsStatic ) // it is not static
					{
						ourEventArgsVariable.EmitLoad( instructionWriter );
						ourMethodMappingWriter.EmitLoadInstance( false, instructionWriter );
						instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetInstanceMethod );
					}

					// Evaluate arguments.
					if ( ( requiredOptimizations & MethodExecutionAdviceOptimizations.ArgumentsSkipWeaving ) == 0 // args is required
						 && ( precedingOptimizations & MethodExecutionAdviceOptimizations.ArgumentsSkipWeaving ) != 0 ) // args was not woven
					{
						// Arguments are created here only when the writer has no load action yet.
						// When a load action exists, such as one set from a preceding aspect's
						// cached variable, it is used as is.
						if ( !argumentsWriter.HasLoadArgumentsAction )
						{
							argumentsWriter.EmitCreateArguments( ourMethodMappingWriter, instructionWriter );
						}

						ourEventArgsVariable.EmitLoad( instructionWriter );
						argumentsWriter.EmitLoadArguments( instructionWriter );
						instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetArgumentsMethod );
					}

					// Evaluate declaration identifier
					if ( ( requiredOptimizations & MethodExecutionAdviceOptimizations.DeclarationIdentifierWeaving ) == 0 // id is required
						 && ( precedingOptimizations & MethodExecutionAdviceOptimizations.DeclarationIdentifierWeaving ) != 0 ) // id was not woven
					{
						this.parent.adviceArgsBuilder.EmitSetDeclarationIdentifier( instructionWriter, ourEventArgsVariable, this.targetMethod.GetMethodDefinition() );
					}

					// Evaluate method.
					if ( ( requiredOptimizations & MethodExecutionAdviceOptimizations.MethodBaseWeaving ) == 0 // method is required
						 && ( precedingOptimizations & MethodExecutionAdviceOptimizations.MethodBaseWeaving ) != 0 ) // method was not woven
					{
						ourEventArgsVariable.EmitLoad( instructionWriter );
						ourMethodMappingWriter.EmitLoadContextItem(
							MethodMappingContextItem.MethodBase,
							instructionWriter.MethodBody.Module.Cache.GetType( typeof( MethodBase ) ),
							instructionWriter,
							writer => this.parent.adviceArgsBuilder.EmitLoadReflectionObject( this.parentInstance.AspectWeaverInstance, (MetadataDeclaration) this.targetMethod, this.targetMethod.DeclaringType, instructionWriter ) );

						instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetMethodMethod );
					}
				}

				/// <summary>
				/// Shared emitter for OnExit and OnSuccess. It appends four sequences to the block:
				/// one that prepares args and refreshes by-ref arguments, one that stores the
				/// return value into args, one that calls the handler and restores by-ref
				/// arguments, and one that reads args.ReturnValue back into the return local.
				/// </summary>
				private void WeaveOnExitOrSuccess(
					MethodBodyWrappingAdviseContext adviseContext,
					ref AdviceInstance advice )
				{
					InstructionBlock instructionBlock = adviseContext.InstructionBlock;
					InstructionWriter writer = adviseContext.InstructionWriter;
					// The method mapping writer and the arguments writer come from the per-body
					// caches and are cloned before this method uses them.
					MethodMappingWriter ourMethodMappingWriter = this.cachedMethodMappingWriter.Get( adviseContext.Context.MethodMapping ).Clone();
					ILocalStorage args = this.aspectArgsVariable;
					IStateMachineInfo stateMachineInfo = adviseContext.Context.StateMachine?.StateMachineInfo;

					InstructionSequence argumentsSequence = instructionBlock.AddInstructionSequence( null, NodePosition.After, null );
					InstructionSequence flowBehaviorCheckSequence = instructionBlock.AddInstructionSequence( null, NodePosition.After, null );
					InstructionSequence setReturnValueSequence = instructionBlock.AddInstructionSequence( null, NodePosition.After, null );
					InstructionSequence checkExceptionSequence = instructionBlock.AddInstructionSequence( null, NodePosition.After, null );

					writer.AttachInstructionSequence( argumentsSequence );
					writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

					writer.EmitInstruction( OpCodeNumber.Nop );

					ArgumentsWriter argumentsWriter = this.cachedArgumentsWriter.Get( adviseContext.Context ).Clone();

					MethodExecutionAdviceOptimizations legacyParameterOptimizations = (MethodExecutionAdviceOptimizations) advice.LegacyParameterOptimizations;

					// When no args local exists yet and this advice uses event args, a local is
					// built here with this advice's own optimizations. When the Custom flag is
					// set, args stays null, and a null is passed if the advice still has a legacy
					// parameter.
					if ( args == null && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.Custom ) == 0 )
					{
						IMethod method =
							this.targetMethod
								.GetMethodDefinition()
								.GetGenericInstance( adviseContext.Context.MethodMapping.GenericMap.Translate(
														 this.targetMethod.Module ) );

						this.parent.adviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
							this.parentInstance.AspectWeaverInstance,
							method,
							(IMethod) adviseContext.Context.OriginalTargetElement,
							ourMethodMappingWriter,
							null,
							argumentsWriter,
							writer,
							legacyParameterOptimizations,
							adviseContext.Context.InstructionBlock,
							out args );
					}

					if ( this.hasByRefParameter && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.ArgumentsSkipWeaving ) == 0 )
					{
						// Save the current state of the arguments into the EventArgs.Arguments object.
						this.EmitLoadByRefArguments( argumentsWriter, ourMethodMappingWriter, writer, adviseContext.Context.MethodMapping );
					}

					writer.DetachInstructionSequence();

					bool isStateMachineAware = this.parentInstance.IsStateMachineAware;
					// isMoveNext marks a state machine driven by an AsyncMethodBuilder. In that
					// case the return value has the task result type mapped into MoveNext's
					// generic context, not MoveNext's own return type.
					bool isMoveNext = isStateMachineAware && stateMachineInfo.Kind == StateMachineKind.AsyncMethodBuilder;
					bool isIterator = isStateMachineAware && stateMachineInfo.Kind == StateMachineKind.Iterator;


					ITypeSignature targetReturnType = isMoveNext
						? stateMachineInfo.AsyncResultType.MapGenericArguments( stateMachineInfo.PublicToMoveNextGenericMap )
						: adviseContext.Context.MethodMapping.MethodSignature.ReturnType;

					// The return value is copied into args unless both ReturnValueSkipWeaving and
					// ReturnValueSkipRestoring are set; skipping requires the masked flags to
					// equal the two-flag mask. For example, with only ReturnValueSkipRestoring set
					// the masked value differs from the mask, so set_ReturnValue is still emitted.
					// Void methods, iterators and bodies without a return local are excluded.
					if ( !targetReturnType.IsIntrinsic( IntrinsicType.Void ) && !isIterator && adviseContext.Context.ReturnValueVariable != null &&
						 (legacyParameterOptimizations & ( MethodExecutionAdviceOptimizations.ReturnValueSkipWeaving | MethodExecutionAdviceOptimizations.ReturnValueSkipRestoring )) != ( MethodExecutionAdviceOptimizations.ReturnValueSkipWeaving | MethodExecutionAdviceOptimizations.ReturnValueSkipRestoring ) )
					{
						if ( isMoveNext )
						{
							// For async builders, continueSequence sits before the return-value
							// store and tests the flow variable. The value 1, which the return
							// paths in this file store, goes on to copy the real result. Any other
							// value stores NullTaskSentinel.Instance as ReturnValue and jumps
							// straight to the handler call.
							InstructionSequence continueSequence = instructionBlock.AddInstructionSequence( null, NodePosition.Before, flowBehaviorCheckSequence );

							writer.AttachInstructionSequence( continueSequence );
							writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, adviseContext.Context.StateMachine.FlowVariable );
							writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 1 );
							writer.EmitBranchingInstruction( OpCodeNumber.Beq, flowBehaviorCheckSequence );

							//  --- not a return exit, set return value to NullTaskSentinel
							args.EmitLoad( writer );
							writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.NullTaskSentinelGetInstanceMethod );
							writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetReturnValueMethod );
							writer.EmitBranchingInstruction( OpCodeNumber.Br, setReturnValueSequence );

							writer.DetachInstructionSequence();
						}


						// --- return exit, set return value
						writer.AttachInstructionSequence( flowBehaviorCheckSequence );
						args.EmitLoad( writer );
						// Take the return value from the MethodExecutionArgs and set the ReturnValue field of this instance.
						writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, adviseContext.Context.ReturnValueVariable );
						writer.EmitConvertToObject( targetReturnType );
						writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetReturnValueMethod );
						writer.DetachInstructionSequence();
					}

					// The handler call pushes the aspect instance when the advice method is not
					// static, then args or null for the legacy parameter, then the bound advice
					// parameters, and then calls the advice.
					writer.AttachInstructionSequence( setReturnValueSequence );

					if ( !advice.Method.Method.IsStatic )
					{
						this.parentInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, ourMethodMappingWriter );
					}

					// Every invoke will require to pass the instance of MethodExecutionArgs...
					if ( advice.HasLegacyParameter )
					{
						if ( args != null )
						{
							args.EmitLoad( writer );
						}
						else
						{
							writer.EmitInstruction( OpCodeNumber.Ldnull );
						}
					}

					EmitLoadAdviceParameters( adviseContext, advice, writer, ourMethodMappingWriter );

					this.EmitCallHandler( ref advice, writer, adviseContext.Context.MethodMapping );

					// Now process the dirty arguments 
					if ( this.hasByRefParameter && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.ArgumentsSkipRestoring ) == 0 )
					{
						// Now copy arguments back from EventArgs.Arguments into the different General Purpose
						// registry and into the arguments array.
						argumentsWriter.EmitRestoreOutputArguments( ourMethodMappingWriter, writer );
					}

					writer.DetachInstructionSequence();

					// Besides the cases excluded when storing, the read-back is skipped when
					// ReturnValueSkipRestoring is set or the return type is by-ref. Otherwise a
					// value the handler assigned to args.ReturnValue replaces the method's result.
					if ( ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.ReturnValueSkipRestoring ) == 0
						 && !targetReturnType.IsIntrinsic( IntrinsicType.Void )
						 && !isIterator
						 && adviseContext.Context.ReturnValueVariable != null
						 && !targetReturnType.IsByRef() )
					{
						// If return type is not void, retrieve it from the MethodExecutionArgs...
						// It can be changed in the handler by the Proceed method.
						writer.AttachInstructionSequence( checkExceptionSequence );

						if ( isMoveNext )
						{
							// For async builders, a flow value of 2 jumps to retrieveSequence,
							// which is added right after this one, so the read-back is skipped and
							// the return local keeps its value.
							InstructionSequence retrieveSequence = instructionBlock.AddInstructionSequence( null, NodePosition.After, checkExceptionSequence );
							writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, adviseContext.Context.StateMachine.FlowVariable );
							writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 2 );
							writer.EmitBranchingInstruction( OpCodeNumber.Beq, retrieveSequence );
						}

						args.EmitLoad( writer );
						writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetReturnValueMethod );
						writer.EmitConvertFromObject( targetReturnType );
						writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.ReturnValueVariable );
						writer.DetachInstructionSequence();

					}
				}


				/// <summary>
				/// Emits the catch handler body. The caught exception is stored, args is built or
				/// completed when OnException takes it, args.Exception is set, the handler is
				/// called, and the FlowBehavior it leaves chooses between rethrowing, returning
				/// normally and throwing args.Exception. When OnException is inactive, the handler
				/// only records the exception for OnExit and rethrows.
				/// </summary>
				public void ImplementOnExceptionAdvice( MethodBodyWrappingAdviseContext adviseContext )
				{
					InstructionBlock block = adviseContext.InstructionBlock;
					InstructionWriter writer = adviseContext.InstructionWriter;
					MethodBodyDeclaration methodBody = block.MethodBody;

					IStateMachineInfo stateMachineInfo = adviseContext.Context.StateMachine?.StateMachineInfo;

					this.exceptionLocal = methodBody.RootInstructionBlock.DefineLocalVariable(
						this.parentInstance.exceptionType,
						DebuggerSpecialNames.GetVariableSpecialName(
							methodBody.Domain,
							"exception",
							DebuggerSpecialVariableKind.ShortLived ) );

					InstructionSequence beginSeq = methodBody.CreateInstructionSequence();
					block.AddInstructionSequence( beginSeq, NodePosition.Before, null );
					writer.AttachInstructionSequence( beginSeq );

					writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
					// At handler entry the runtime pushes the caught exception on the stack. This
					// store, placed in a sequence added at the front of the block, moves it into
					// exceptionLocal before anything else runs.
					writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.exceptionLocal );

					AdviceInstance advice = this.parent.advices.OnException;

					// weaveMinimal means OnException is inactive and the handler exists only for
					// OnExit. No args are built here, and the code ends with a rethrow.
					bool weaveMinimal = !advice.IsActive;

					ILocalStorage args = this.aspectArgsVariable;
					ArgumentsWriter argumentsWriter = this.cachedArgumentsWriter.Get( adviseContext.Context ).Clone();
					MethodMappingWriter ourMethodMappingWriter = this.cachedMethodMappingWriter.Get( adviseContext.Context.MethodMapping ).Clone();

					MethodExecutionAdviceOptimizations legacyParameterOptimizations = (MethodExecutionAdviceOptimizations) advice.LegacyParameterOptimizations;

					if ( !weaveMinimal && advice.HasLegacyParameter )
					{
						if ( args == null )
						{
							if ( ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.Custom ) == 0 )
							{
								IMethod method =
									this.targetMethod
										.GetMethodDefinition()
										.GetGenericInstance( adviseContext.Context.MethodMapping.GenericMap.Translate(
																 this.targetMethod.Module ) );

								this.parent.adviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
									this.parentInstance.AspectWeaverInstance,
									method,
									(IMethod) adviseContext.Context.OriginalTargetElement,
									ourMethodMappingWriter,
									null,
									argumentsWriter,
									writer,
									legacyParameterOptimizations,
									adviseContext.Context.InstructionBlock,
									out args );
							}
						}
						else
						{
							// An args local already exists from ImplementOnEntryAdvice. It is
							// completed against the optimizations OnEntry recorded, or the
							// preceding aspect's value, or 0 when neither applies.
							MethodExecutionAdviceOptimizations optimizations = this.cachedOnEntryCombinedOptimizations.Get( adviseContext.Context );
							this.EmitCompleteEventArgs( optimizations, legacyParameterOptimizations, args, argumentsWriter, writer, ourMethodMappingWriter, adviseContext );
						}
					}

					// An expectation of the user's OnException method is that the MethodExecutionArgs.Exception has already been set.
					if ( ( legacyParameterOptimizations & (MethodExecutionAdviceOptimizations) this.parent.advices.OnExit.LegacyParameterOptimizations &
						   MethodExecutionAdviceOptimizations.ExceptionSkipWeaving ) == 0 )
					{
						// This block runs unless both OnException's and OnExit's flags include
						// ExceptionSkipWeaving, since the mask is the AND of the two sets of
						// flags. args.Exception is set only when an args local exists.
						if ( args != null )
						{
							// Take the exception variable and shove it in the EventArgs passed into user's OnException method.
							// If an exception is thrown in the user's OnException method, this will be used in the
							// OnExit method if it is declared.  Otherwise, CLR will make us throw it anyway.
							args.EmitLoad( writer );
							writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.exceptionLocal );
							writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetExceptionMethod );
						}

						if ( weaveMinimal )
						{
							// Just rethrow exception as if no OnException advice is declared.
							writer.EmitInstruction( OpCodeNumber.Rethrow );
							writer.DetachInstructionSequence();
							return;
						}
					}
					else if ( weaveMinimal )
					{
						// The constructor requests a handler without an active OnException only
						// when OnExit lacks ExceptionSkipWeaving. That makes the condition above
						// true, so this branch is reached only when the advice flags break that
						// rule.
						throw new AssertionFailedException( "noOnExceptionAdvice" );
					}

					if ( this.hasByRefParameter && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.ArgumentsSkipWeaving ) == 0 )
					{
						// Explicitly load all byRef methods to fill the cached argument array....
						this.EmitLoadByRefArguments( argumentsWriter, ourMethodMappingWriter, writer, adviseContext.Context.MethodMapping );
					}

					if ( !advice.Method.Method.IsStatic )
					{
						this.parentInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, ourMethodMappingWriter );
					}

					if ( advice.HasLegacyParameter )
					{
						if ( args != null )
						{
							args.EmitLoad( writer );
						}
						else
						{
							writer.EmitInstruction( OpCodeNumber.Ldnull );
						}
					}

					EmitLoadAdviceParameters( adviseContext, advice, writer, ourMethodMappingWriter );


					this.EmitCallHandler( ref advice, writer, adviseContext.Context.MethodMapping );

					if ( this.hasByRefParameter && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.ArgumentsSkipRestoring ) == 0 )
					{
						argumentsWriter.EmitRestoreOutputArguments( ourMethodMappingWriter, writer );
					}

					AdviceInfo onExceptionAdviceInfo = this.parent.advices.OnException.AdviceInfo;

					// FlowBehavior is read from args when OnException takes args and does not skip
					// restoring flow behavior. Otherwise a [FlowBehavior]-bound parameter, if
					// present, supplies the value.
					bool onExceptionUseArgs = advice.HasLegacyParameter && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.FlowBehaviorSkipRestoring ) == 0;


					FlowBehaviorParameterBinding flowBehaviorParameter = onExceptionAdviceInfo != null ? (FlowBehaviorParameterBinding) onExceptionAdviceInfo.GetFirstParameter( typeof( FlowBehaviorAttribute ) ) : null;
					object flowBehaviorState = flowBehaviorParameter != null ? this.adviceParameterBindingStateBag.GetState<FlowBehaviorAttribute>() : null;

					if ( onExceptionUseArgs || flowBehaviorParameter != null )
					{

						bool isStateMachineAware = this.parentInstance.IsStateMachineAware;
						bool isMoveNext = isStateMachineAware && stateMachineInfo.Kind == StateMachineKind.AsyncMethodBuilder;
						bool isIterator = isStateMachineAware && stateMachineInfo.Kind == StateMachineKind.Iterator;
						bool isAsyncStateMachine = isStateMachineAware && stateMachineInfo.Kind == StateMachineKind.CompilerAsync;

						// Three target sequences are appended after the handler call, in this
						// order: rethrow, set return value and leave, and throw.
						InstructionSequence rethrowBeginSeq = methodBody.CreateInstructionSequence();
						block.AddInstructionSequence( rethrowBeginSeq, NodePosition.After, null );
						InstructionSequence setReturnBeginSeq = methodBody.CreateInstructionSequence();
						block.AddInstructionSequence( setReturnBeginSeq, NodePosition.After, null );
						InstructionSequence throwBeginSeq = methodBody.CreateInstructionSequence();
						block.AddInstructionSequence( throwBeginSeq, NodePosition.After, null );

						if ( onExceptionUseArgs )
						{
							args.EmitLoad( writer );
							writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetFlowBehaviorMethod );
						}
						else
						{
							// flowBehaviorParameter != null
							flowBehaviorParameter.EmitLoadValue( writer, flowBehaviorState );
						}

						// The flow value is used as a switch index. Indexes 0 and 2 rethrow, 1 and
						// 3 set the return value and leave (or rethrow for ref returns), and 4
						// throws args.Exception.
						writer.EmitSwitchInstruction(
							new[]
								{
									rethrowBeginSeq,
									this.isRefReturn
										? rethrowBeginSeq
										: setReturnBeginSeq,
									rethrowBeginSeq,
									this.isRefReturn
										? rethrowBeginSeq
										: setReturnBeginSeq,
									throwBeginSeq
								} );
						writer.DetachInstructionSequence();

						writer.AttachInstructionSequence( rethrowBeginSeq );
						writer.EmitInstruction( OpCodeNumber.Rethrow );
						writer.DetachInstructionSequence();

						// For a ref return the set-return sequence is never written; the switch
						// above does not target it in that case.
						if ( !this.isRefReturn )
						{
							writer.AttachInstructionSequence( setReturnBeginSeq );

							if ( advice.HasLegacyParameter )
							{
								// args.Exception = null;
								args.EmitLoad( writer );
								writer.EmitInstruction( OpCodeNumber.Ldnull );
								writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetExceptionMethod );
							}

							// For an iterator, returning normally means MoveNext's result becomes
							// false and the state field becomes -1. No ReturnValue is read.
							if ( isIterator )
							{
								// MoveNext returns false and the iterator is finished.
								writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
								writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.ReturnValueVariable );
								writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
								writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -1 );
								writer.EmitInstructionField( OpCodeNumber.Stfld, stateMachineInfo.StateField );
							}
							else if ( ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.ReturnValueSkipRestoring ) == 0 )
							{
								// Otherwise args.ReturnValue, which the handler may have set, is
								// unboxed into the return local. For async builders the task
								// result type is used.
								ITypeSignature realTargetReturnType = isMoveNext
									? stateMachineInfo.AsyncResultType.MapGenericArguments( stateMachineInfo.PublicToMoveNextGenericMap )
									: adviseContext.Context.MethodMapping.MethodSignature.ReturnType;

								// InheritedRetType ret = args.get_ReturnValue();
								// instance.ReturnValue = ret;

								if ( !realTargetReturnType.IsIntrinsic( IntrinsicType.Void ) )
								{
									args.EmitLoad( writer );
									writer.EmitInstructionMethod( OpCodeNumber.Call,
										this.parent.assets.GetReturnValueMethod );
									writer.EmitConvertFromObject( realTargetReturnType );

									writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc,
										adviseContext.Context.ReturnValueVariable );
								}
							}

							// In state machines the flow variable is set to 1, the value
							// WeaveOnExitOrSuccess compares against for async builders to treat
							// this exit as a return.
							if ( isMoveNext || isIterator || isAsyncStateMachine )
							{
								// flow = 1;
								writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 1 );
								writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.StateMachine.FlowVariable );
							}

							if ( isMoveNext )
							{
								// Storing -1 selects no AwaitOnCompleted branch, unlike the await
								// path in ImplementOnEntryAdvice, which stores a branch index.
								writer.EmitInstruction( OpCodeNumber.Ldc_I4_M1 );
								writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.StateMachine.AwaitOnCompletedBranchVariable );
							}

							// Control leaves the protected region with leave, going to the
							// context's leave branch target.
							writer.EmitBranchingInstruction( OpCodeNumber.Leave, adviseContext.Context.LeaveBranchTarget );
							writer.DetachInstructionSequence();
						}

						// When the advice has args, its Exception, which the handler may have
						// replaced, is thrown with throw, starting a new throw. Without args, the
						// original exception is rethrown.
						writer.AttachInstructionSequence( throwBeginSeq );

						// If the advice has a MethodExecutionArgs, call "args.get_Exception();" then "throw". Rethrow otherwise.
						if ( advice.HasLegacyParameter )
						{
							args.EmitLoad( writer );
							writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetExceptionMethod );
							writer.EmitInstruction( OpCodeNumber.Throw );
						}
						else
						{
							writer.EmitInstruction( OpCodeNumber.Rethrow );
						}

						writer.DetachInstructionSequence();
					}
					else
					{
						// With neither args nor a bound FlowBehavior parameter, the handler always
						// ends in rethrow after the advice returns.
						writer.EmitInstruction( OpCodeNumber.Rethrow );
						writer.DetachInstructionSequence();
					}
				}


				public void ImplementOnExceptionFilterAdvice( MethodBodyWrappingAdviseContext adviceContext )
				{
					throw new NotSupportedException();
				}

				/// <summary>
				/// Loads values for the advice's attribute-bound parameters, using the target
				/// method, the current writer and the state machine context. When
				/// publicStateMachineMethod is set, it is reported as the original target instead
				/// of the context's element. Nothing is emitted when the advice has no AdviceInfo.
				/// </summary>
				private void EmitLoadAdviceParameters(
					MethodBodyWrappingAdviseContext adviseContext,
					AdviceInstance advice,
					InstructionWriter instructionWriter,
					MethodMappingWriter ourMethodMappingWriter )
				{
					if ( advice.AdviceInfo != null )
					{
						AdviceParameterBindingEmitContext emitContext = new AdviceParameterBindingEmitContext
						{
							AspectWeaverInstance = this.parentInstance.AspectWeaverInstance,
							TargetDeclaration = (MetadataDeclaration) this.targetMethod,
							InstructionWriter = instructionWriter,
							MethodMappingWriter = ourMethodMappingWriter,
							StateMachineTransformationContext = adviseContext.Context.StateMachine,
							OriginalTargetDeclaration = this.parentInstance.publicStateMachineMethod ?? adviseContext.Context.OriginalTargetElement
						};

						this.adviceParameterBindingStateBag.EmitLoadParameters( advice.AdviceInfo, emitContext );
					}
				}

				public void ImplementOnExitAdvice( MethodBodyWrappingAdviseContext adviseContext )
				{
					this.WeaveOnExitOrSuccess( adviseContext, ref this.parent.advices.OnExit );
				}

				public void ImplementOnSuccessAdvice( MethodBodyWrappingAdviseContext adviseContext )
				{
					this.WeaveOnExitOrSuccess( adviseContext, ref this.parent.advices.OnSuccess );
				}

				/// <summary>
				/// Emits the code placed before the original body and prepares state for the other
				/// advices. This covers combined optimizations, the args local (new, reused or
				/// completed), the OnEntry call, write-back of structs and by-ref arguments, the
				/// FlowBehavior switch, the SharedState for later aspects and the redirected method
				/// mapping. When HasOnEntryAdvice is false it returns at once, so none of that
				/// state is set.
				/// </summary>
				public void ImplementOnEntryAdvice( MethodBodyWrappingAdviseContext adviseContext )
				{
					if ( !this.HasOnEntryAdvice )
						return;


					InstructionBlock block = adviseContext.InstructionBlock;
					InstructionWriter writer = adviseContext.InstructionWriter;
					IStateMachineInfo stateMachineInfo = adviseContext.Context.StateMachine?.StateMachineInfo;

					MethodBodyDeclaration methodBody = adviseContext.InstructionBlock.MethodBody;

					InstructionSequence beginSequence = adviseContext.InstructionBlock.MethodBody.CreateInstructionSequence();
					adviseContext.InstructionBlock.AddInstructionSequence( beginSequence, NodePosition.Before, null );
					writer.AttachInstructionSequence( beginSequence );
					writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

					AdviceInstance advice = this.parent.advices.OnEntry;
					// Combined optimizations AND together the flags of OnEntry, OnSuccess, OnExit,
					// OnYield and OnResume, so a skip flag survives only if every one of them has
					// it. For example, if OnEntry carries ArgumentsSkipWeaving but OnExit does
					// not, the result lacks it and the shared args object is built with arguments.
					MethodExecutionAdviceOptimizations optimizations = (MethodExecutionAdviceOptimizations) (advice.LegacyParameterOptimizations & this.parent.advices.OnSuccess.LegacyParameterOptimizations & this.parent.advices.OnExit.LegacyParameterOptimizations & this.parent.advices.OnYield.LegacyParameterOptimizations & this.parent.advices.OnResume.LegacyParameterOptimizations);

					// Recorded so that ImplementOnExceptionAdvice can tell which parts of args
					// were skipped when it completes them.
					this.cachedOnEntryCombinedOptimizations.Set( optimizations, adviseContext.Context );

					MethodMappingWriter ourMethodMappingWriter = this.cachedMethodMappingWriter.Get( adviseContext.Context.MethodMapping );
					ArgumentsWriter argumentsWriter = this.cachedArgumentsWriter.Get( adviseContext.Context );


					// If we are preceded by another aspect, we reuse its MethodExecutionArgs object. However, we may need to complete it because we use a different advice
					// owner (aspect) that needs to be passed as a method argument.

					SharedState precedingState = (SharedState) adviseContext.Context.GetPipelineStateItem( typeof( OnMethodBoundaryTransformation ) );

					// A preceding boundary transformation counts only if its state was recorded
					// for this same method body; state left for another method is ignored.
					if ( precedingState != null && precedingState.Method == (MethodDefDeclaration) adviseContext.Context.InstructionBlock.MethodBody.Method )
					{
						// Reuse is refused only when both aspects use MethodExecutionTag. Each of
						// them then gets its own args object, and therefore its own tag.
						if ( !precedingState.UsesMethodExecutionTag || !this.parent.usesMethodExecutionTag )
						{
							// The preceding aspect uses a MethodExecutionArgs object that is compatible with us, so reuse it.
							this.aspectArgsVariable = precedingState.AspectArgsVariable;
						}
					}

					MethodExecutionAdviceOptimizations legacyParameterOptimizations = (MethodExecutionAdviceOptimizations) advice.LegacyParameterOptimizations;

					// An args object is needed when OnEntry, OnExit or OnSuccess takes one.
					// OnException, OnYield and OnResume build their own later if this leaves none.
					if ( advice.HasLegacyParameter || this.parent.advices.OnExit.HasLegacyParameter || this.parent.advices.OnSuccess.HasLegacyParameter )
					{
						if ( this.aspectArgsVariable == null )
						{
							IMethod method =
								this.targetMethod
									.GetMethodDefinition()
									.GetGenericInstance( adviseContext.Context.MethodMapping.GenericMap.Translate(
															 this.targetMethod.Module ) );

							// A new args local is built from the combined optimizations, not from
							// OnEntry's alone, so it already holds what every later advice needs.
							// The redirection's method mapping is passed here, whereas the other
							// callbacks pass null.
							this.parent.adviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
								this.parentInstance.AspectWeaverInstance,
								method,
								(IMethod) adviseContext.Context.OriginalTargetElement,
								ourMethodMappingWriter,
								adviseContext.Redirection.MethodMapping,
								argumentsWriter,
								writer,
								optimizations,
								adviseContext.Context.InstructionBlock,
								out this.aspectArgsVariable );
						}
						else
						{
							// A reused args local gets the parts the preceding aspect skipped,
							// measured against this aspect's combined optimizations.
							this.EmitCompleteEventArgs(
								precedingState.Optimizations,
								optimizations,
								this.aspectArgsVariable,
								argumentsWriter,
								writer,
								ourMethodMappingWriter,
								adviseContext );
						}
					}


					// Captured before the handler call and published as SharedState.ArgsVariable,
					// so a following aspect's CachedArgumentsWriter loads arguments from this
					// storage.
					ILocalStorage cacheStorage = argumentsWriter.CacheStorage;

					if ( advice.IsActive )
					{
						GenericMethodReference aspectMethod = advice.Method;

						if ( !aspectMethod.Method.IsStatic )
						{
							this.parentInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, ourMethodMappingWriter );
						}

						if ( advice.HasLegacyParameter )
						{
							if ( this.aspectArgsVariable != null )
							{
								this.aspectArgsVariable.EmitLoad( writer );
							}
							else
							{
								writer.EmitInstruction( OpCodeNumber.Ldnull );
							}
						}

						AdviceInfo adviceInfo = this.parent.advices.OnEntry.AdviceInfo;

						this.EmitLoadAdviceParameters( adviseContext, advice, writer, ourMethodMappingWriter );

						this.EmitCallHandler( ref advice, writer, adviseContext.Context.MethodMapping );

						// A value-type instance is held in args as a boxed copy, so changes made
						// to it through args do not reach the real instance by themselves. Unless
						// InstanceSkipRestoring is set, args.Instance is stored back into the
						// instance.
						if ( this.isStruct && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.InstanceSkipRestoring ) == 0 )
						{
							ourMethodMappingWriter.EmitStoreInstance(
								true,
								writer,
								delegate( InstructionWriter writer2 )
								{
									this.aspectArgsVariable.EmitLoad( writer2 );
									writer2.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetInstanceMethod );
								} );
						}

						ArgumentsWriter cachedLocalArgumentsInitializationWriter = argumentsWriter.Clone();

						// Save the arguments back into each arguments local variable that is a byRef parameter.
						if ( this.hasByRefParameter && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.ArgumentsSkipRestoring ) == 0 )
						{
							cachedLocalArgumentsInitializationWriter.EmitRestoreOutputArguments( ourMethodMappingWriter, writer );
						}

						// Same rule as in ImplementOnExceptionAdvice: FlowBehavior comes from args
						// when OnEntry takes args and does not skip restoring it, and otherwise
						// from a [FlowBehavior]-bound parameter.
						bool onEntryUseArgs = advice.HasLegacyParameter && ( legacyParameterOptimizations & MethodExecutionAdviceOptimizations.FlowBehaviorSkipRestoring ) == 0;

						FlowBehaviorParameterBinding flowBehaviorParameter = adviceInfo != null ? (FlowBehaviorParameterBinding) adviceInfo.GetFirstParameter( typeof( FlowBehaviorAttribute ) ) : null;
						object flowBehaviorState = flowBehaviorParameter != null ? this.adviceParameterBindingStateBag.GetState<FlowBehaviorAttribute>() : null;

						if ( onEntryUseArgs || flowBehaviorParameter != null )
						{
							bool isStateMachineAware = this.parentInstance.IsStateMachineAware;
							bool isMoveNext = isStateMachineAware && stateMachineInfo.Kind == StateMachineKind.AsyncMethodBuilder;
							bool isIterator = isStateMachineAware && stateMachineInfo.Kind == StateMachineKind.Iterator;
							bool isAsyncStateMachine = isStateMachineAware && stateMachineInfo.Kind == StateMachineKind.CompilerAsync;

							// Four sequences are appended in order: return, await, completed and
							// continue. completedSeq is placed right before continueSeq, so the
							// completed path falls into it.
							InstructionSequence returnSeq = methodBody.CreateInstructionSequence();
							block.AddInstructionSequence( returnSeq, NodePosition.After, null );
							InstructionSequence awaitSeq = methodBody.CreateInstructionSequence();
							block.AddInstructionSequence( awaitSeq, NodePosition.After, null );
							InstructionSequence completedSeq = methodBody.CreateInstructionSequence();
							block.AddInstructionSequence( completedSeq, NodePosition.After, null );
							InstructionSequence continueSeq = methodBody.CreateInstructionSequence();
							block.AddInstructionSequence( continueSeq, NodePosition.After, null );

							if ( onEntryUseArgs )
							{
								this.aspectArgsVariable.EmitLoad( writer );
								writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetFlowBehaviorMethod );
							}
							else
							{
								// flowBehaviorParameter != null
								flowBehaviorParameter.EmitLoadValue( writer, flowBehaviorState );
							}

							// Switch on the flow value. Indexes 0, 1, 2 and 4 continue, 3 returns
							// (or continues for ref returns), and 5 goes to the await path. Values
							// outside 0 to 5 reach the unconditional branch to continueSeq that
							// follows.
							writer.EmitSwitchInstruction(
								new[]
                                    {
                                        continueSeq,
                                        continueSeq,
                                        continueSeq,
                                        this.isRefReturn ? continueSeq : returnSeq,
                                        continueSeq,
                                        awaitSeq,
                                    } );
							writer.EmitBranchingInstruction( OpCodeNumber.Br, continueSeq );
							writer.DetachInstructionSequence();

							if ( !this.isRefReturn )
							{
								// ---- exit by return
								writer.AttachInstructionSequence( returnSeq );

								// The iterator return mirrors the exception path: MoveNext's
								// result is false, the state field is -1, and 1 is stored in
								// StateMachineExitFlagStorage.
								if ( isIterator )
								{
									// MoveNext returns false and the iterator is finished.
									writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
									writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.ReturnValueVariable );
									writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
									writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, -1 );
									writer.EmitInstructionField( OpCodeNumber.Stfld, stateMachineInfo.StateField );

									adviseContext.StateMachineExitFlagStorage.EmitStore( writer, innerWriter => innerWriter.EmitInstruction( OpCodeNumber.Ldc_I4_1 ) );
								}
								else if ( ( legacyParameterOptimizations &
											MethodExecutionAdviceOptimizations.ReturnValueSkipRestoring ) == 0 && !this.isRefReturn )
								{
									// Copy advice result into return value.
									ITypeSignature realTargetReturnType = isMoveNext
										? stateMachineInfo.AsyncResultType.MapGenericArguments( stateMachineInfo.PublicToMoveNextGenericMap )
										: adviseContext.Context.MethodMapping.MethodSignature.ReturnType;

									// If real return type is void, don't get return value
									if ( !realTargetReturnType.IsIntrinsic( IntrinsicType.Void ) )
									{
										// InheritedRetType ret = args.get_ReturnValue();
										// instance.ReturnValue = ret;
										if ( !realTargetReturnType.IsByRef() )
										{
											this.aspectArgsVariable.EmitLoad( writer );
											writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetReturnValueMethod );
											writer.EmitConvertFromObject( realTargetReturnType );
											// With a leave target, the value goes into the return
											// local before leave. Without one, it stays on the
											// evaluation stack and the ret below returns it
											// directly.
											if ( adviseContext.Context.LeaveBranchTarget != null )
											{
												writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.ReturnValueVariable );
											}
										}
									}
								}

								if ( isMoveNext || isIterator || isAsyncStateMachine )
								{
									// flow = 1;
									writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 1 );
									writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc,
										adviseContext.Context.StateMachine.FlowVariable );
								}

								if ( isMoveNext )
								{
									writer.EmitInstruction( OpCodeNumber.Ldc_I4_M1 );
									writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.StateMachine.AwaitOnCompletedBranchVariable );
								}

								if ( adviseContext.Context.LeaveBranchTarget != null )
								{
									writer.EmitBranchingInstruction( OpCodeNumber.Leave, adviseContext.Context.LeaveBranchTarget );
								}
								else
								{
									writer.EmitInstruction( OpCodeNumber.Ret );
								}

								writer.DetachInstructionSequence();
							}

							if ( isMoveNext )
							{
								// The await path is written only for async builder state machines
								// and only when OnEntry takes an awaiter parameter. A
								// [FlowBehavior] parameter without an awaiter is reported as error
								// LA0154 on the public method.
								AwaiterParameterBinding awaiterParameterBinding = (AwaiterParameterBinding) adviceInfo?.GetFirstParameter( typeof( AwaiterAttribute ) );

								if ( awaiterParameterBinding != null )
								{
									// ---- exit by await
									writer.AttachInstructionSequence( awaitSeq );

									// The resume flag is set to 1 before IsCompleted is tested, so
									// both the completed path and the suspended path see it set.
									adviseContext.StateMachineResumeFlagStorage.EmitStore( writer, istream => istream.EmitInstruction( OpCodeNumber.Ldc_I4_1 ) );

									object awaiterState = this.adviceParameterBindingStateBag.GetState<AwaiterAttribute>();
									awaiterParameterBinding.EmitCallGetIsCompleted( writer, awaiterState );
									// A completed awaiter branches to completedSeq, and the body
									// continues without suspending. Otherwise this await site's
									// AwaitOnCompleted branch is selected, flow is set to 0 and
									// the method leaves.
									writer.EmitBranchingInstruction( OpCodeNumber.Brtrue, completedSeq );

									//  ---- not completed: select the AwaitOnCompleted branch and leave.
									writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, adviseContext.Context.StateMachine.CurrentAwaitOnCompletedBranch.Index );
									writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.StateMachine.AwaitOnCompletedBranchVariable );
									writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
									writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.StateMachine.FlowVariable );
									writer.EmitBranchingInstruction( OpCodeNumber.Leave, adviseContext.Context.LeaveBranchTarget );

									writer.DetachInstructionSequence();

									//  ---- completed: reset the flow behavior and continue.
									writer.AttachInstructionSequence( completedSeq );


									// FlowBehavior is reset to Default through whichever source
									// supplied it: args, or the bound parameter.
									if ( onEntryUseArgs )
									{
										this.aspectArgsVariable.EmitLoad( writer );

										writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 );
										writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetFlowBehaviorMethod );
									}
									else
									{
										flowBehaviorParameter.EmitStoreValue( writer, flowBehaviorState, FlowBehavior.Default );
									}

									writer.DetachInstructionSequence();

									// The AwaitOnCompleted call itself is written into the current
									// await branch's own sequence, not into completedSeq.
									this.EmitAwaitOnCompletedCall( adviseContext, awaiterParameterBinding, awaiterState );
								}
								else if ( flowBehaviorParameter != null )
								{
									AspectWeaverMessageSource.Instance.Write( MessageLocation.Of( stateMachineInfo.PublicMethod ), SeverityType.Error, "LA0154",
										adviceInfo.TargetElement, stateMachineInfo.PublicMethod );
								}
							}
						}
						else
						{
							writer.DetachInstructionSequence();
						}
					}
					else
					{
						writer.EmitNopIfNecessary();
						writer.DetachInstructionSequence();
					}

					// Published for the next OnMethodBoundaryTransformation on the same body.
					// UsesMethodExecutionTag accumulates: once an aspect in the chain uses the
					// tag, every later aspect sees true.
					SharedState sharedState = new SharedState
					{
						AspectArgsVariable = this.aspectArgsVariable,
						ArgsVariable = cacheStorage,
						Method = (MethodDefDeclaration) adviseContext.Context.TargetElement,
						Optimizations = optimizations,
						UsesMethodExecutionTag = ( precedingState != null && precedingState.UsesMethodExecutionTag ) || this.parent.usesMethodExecutionTag
					};

					// Stored on the redirection under this transformation's type.
					// CachedArgumentsWriter and CachedOnEntryCombinedOptimizations read the same
					// key through the context.
					adviseContext.Redirection.SetPipelineStateItem( typeof( OnMethodBoundaryTransformation ), sharedState );

					// We need to modify the remainder of the code in a special way even if no OnEntry advice was woven.
					adviseContext.Redirection.MethodMapping = new OnMethodBoundaryMethodMapping( adviseContext.Context.MethodMapping, this.aspectArgsVariable, this.parent.assets );
				}

				/// <summary>
				/// Writes the builder's AwaitOnCompleted or AwaitUnsafeOnCompleted call into the
				/// current await branch sequence, at most once per branch. It then sets a
				/// redirection with moveToNextAwaitOnCompletedBranch.
				/// </summary>
				private void EmitAwaitOnCompletedCall( MethodBodyWrappingAdviseContext adviseContext, AwaiterParameterBinding awaiterParameterBinding, object awaiterState )
				{
					if ( !adviseContext.Context.StateMachine.CurrentAwaitOnCompletedBranch.BranchSequence.IsEmpty )
					{
						// If this method was already called, avoiding multiple generation of OnCompletedCall....
						return;
					}

					// Write in the corresponding awaitOnCompletedBranch's InstructionSequence.
					IStateMachineInfo stateMachineInfo = adviseContext.Context.StateMachine.StateMachineInfo;

					// A separate pooled writer is used, which leaves the caller's writer, possibly
					// still attached to another sequence, untouched.
					using ( InstructionWriter writer = InstructionWriter.GetInstance() )
					{
						TypeDefDeclaration builderType = stateMachineInfo.AsyncMethodBuilderField.FieldType.GetTypeDefinition();

						// The method has two generic parameters, so provide type arguments for both:
						// the awaiter (e.g. TaskAwaiter<string>), and the canonical instance of the stateMachine.
						ITypeSignature awaiterType = awaiterParameterBinding.GetAwaiterType( awaiterState );

						// Awaiters assignable to ICriticalNotifyCompletion use
						// AwaitUnsafeOnCompleted; others use AwaitOnCompleted. Both are looked up
						// on the builder type with the two-generic-parameter signature from
						// Assets.
						string methodName = awaiterType.IsAssignableTo( this.parent.assets.ICriticalNotifyCompletionType )
							? "AwaitUnsafeOnCompleted"
							: "AwaitOnCompleted";

						GenericMethodReference method = builderType.FindMethod( methodName, this.parent.assets.AwaitOnCompletedMethodSignature );

						ModuleDeclaration module = adviseContext.Context.TargetElement.Module;
                        // The generic arguments are the awaiter type and the canonical state
                        // machine type. The generic context comes from the builder field's type,
                        // so the builder's own type arguments are kept.
                        IMethod awaitMethodInstance = method.GetInstance(
                            module,
                            new GenericMap(
                                module,
                                stateMachineInfo.AsyncMethodBuilderField.FieldType.GetGenericContext( GenericContextOptions.None ),
                                new ITypeSignature[]
                                    {
                                        awaiterType,
                                        stateMachineInfo.StateMachineType.GetCanonicalGenericInstance()
                                    } ) );

						writer.AttachInstructionSequence( adviseContext.Context.StateMachine.CurrentAwaitOnCompletedBranch.BranchSequence );
						// The stack for the call holds the address of the builder field on the
						// state machine, the address of the awaiter, and then a reference to the
						// state machine, matching the two ref parameters.
						writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
						writer.EmitInstructionField( OpCodeNumber.Ldflda, stateMachineInfo.AsyncMethodBuilderField.GetCanonicalGenericInstance() );
						awaiterParameterBinding.EmitLoadAddress( writer, awaiterState );

						//  The stateMachine register.
						if ( stateMachineInfo.StateMachineTypeIsValueType )
						{
							// In a value-type state machine's MoveNext, argument 0 is already a
							// managed pointer to the state machine.
							writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
						}
						else
						{
							// For a class state machine, this is copied into InstanceVariable and
							// that local's address is passed, because the parameter is a reference
							// to a state machine variable.
							writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
							writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.StateMachine.InstanceVariable );
							writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, adviseContext.Context.StateMachine.InstanceVariable );
						}

						writer.EmitInstructionMethod( OpCodeNumber.Call, awaitMethodInstance );
						writer.DetachInstructionSequence();
					}

					adviseContext.Redirection.StateMachineRedirection = new StateMachineRedirection( moveToNextAwaitOnCompletedBranch: true );
				}

				public void ImplementOnResumeAdvice( MethodBodyWrappingAdviseContext adviseContext )
				{
					ImplementOnYieldOrOnResumeAdvice( adviseContext, ref this.parent.advices.OnResume, false );
				}

				/// <summary>
				/// Emits OnYield or OnResume at the start of the supplied block. It builds args if
				/// none is shared, copies the iterator's current value into args.YieldValue for
				/// OnYield, and calls the handler. For OnResume in async builders it then handles a
				/// Yield flow behavior, and for OnYield it writes YieldValue back into the
				/// iterator's current field.
				/// </summary>
				private void ImplementOnYieldOrOnResumeAdvice( MethodBodyWrappingAdviseContext adviseContext, ref AdviceInstance advice, bool isOnYield )
				{
					InstructionBlock block = adviseContext.InstructionBlock;
					InstructionWriter writer = adviseContext.InstructionWriter;

					MethodMappingWriter ourMethodMappingWriter = this.cachedMethodMappingWriter.Get( adviseContext.Context.MethodMapping ).Clone();
					// Starts from the OnEntry args local. When that is null and the advice uses
					// event args, a local built here is used for this advice only;
					// aspectArgsVariable is not updated.
					ILocalStorage sharedArgumentsLocal = this.aspectArgsVariable;
					MethodBodyDeclaration methodBody = adviseContext.InstructionBlock.MethodBody;
					IStateMachineInfo stateMachineInfo = adviseContext.Context.StateMachine.StateMachineInfo;

					InstructionSequence beginSequence = methodBody.CreateInstructionSequence();
					block.AddInstructionSequence( beginSequence, NodePosition.Before, null );
					writer.AttachInstructionSequence( beginSequence );
					writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

					ArgumentsWriter argumentsWriter = this.cachedArgumentsWriter.Get( adviseContext.Context ).Clone();

					if ( sharedArgumentsLocal == null && ( (MethodExecutionAdviceOptimizations) advice.LegacyParameterOptimizations & MethodExecutionAdviceOptimizations.Custom ) == 0 )
					{
						IMethod method =
							this.targetMethod
								.GetMethodDefinition()
								.GetGenericInstance( adviseContext.Context.MethodMapping.GenericMap.Translate(
														 this.targetMethod.Module ) );

						this.parent.adviceArgsBuilder.EmitStoreMethodExecutionAdviceArgsIntoLocal(
							this.parentInstance.AspectWeaverInstance,
							method,
							(IMethod) adviseContext.Context.OriginalTargetElement,
							ourMethodMappingWriter,
							null,
							argumentsWriter,
							writer,
							(MethodExecutionAdviceOptimizations) advice.LegacyParameterOptimizations,
							adviseContext.Context.InstructionBlock,
							out sharedArgumentsLocal );
					}

					IField currentValueField;

					// Yield values exist only for OnYield in iterators. For async methods
					// currentValueField stays null and no value is copied.
					bool isYieldCurrentValue = isOnYield && stateMachineInfo.Kind == StateMachineKind.Iterator;

					if ( isYieldCurrentValue )
					{
						currentValueField = stateMachineInfo.CurrentValueField;

						// Unless ValueSkipWeaving is set, the iterator's current field is boxed
						// into args.YieldValue before the handler runs. Its type is mapped through
						// the field's generic context.
						if ( ( (MethodExecutionAdviceOptimizations) advice.LegacyParameterOptimizations & MethodExecutionAdviceOptimizations.ValueSkipWeaving ) == 0 )
						{
							sharedArgumentsLocal.EmitLoad( writer );

							// Get the field instance from Generator in GeneratorType<TGenerator>
							writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
							writer.EmitInstructionField( OpCodeNumber.Ldfld, currentValueField );

							// call MethodExecutionArgs.set_YieldValue on it
							writer.EmitConvertToObject( currentValueField.FieldType.MapGenericArguments( currentValueField.GetGenericContext( GenericContextOptions.None ) ) );
							writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.SetYieldValueMethod );
						}
					}
					else
					{
						currentValueField = null;
					}

					if ( !advice.Method.Method.IsStatic )
					{
						this.parentInstance.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, ourMethodMappingWriter );
					}

					if ( advice.HasLegacyParameter )
					{
						if ( sharedArgumentsLocal != null )
						{
							sharedArgumentsLocal.EmitLoad( writer );
						}
						else
						{
							writer.EmitInstruction( OpCodeNumber.Ldnull );
						}
					}

					this.EmitLoadAdviceParameters( adviseContext, advice, writer, ourMethodMappingWriter );
					this.EmitCallHandler( ref advice, writer, adviseContext.Context.MethodMapping );

					// If we are doing OnResume, we need to handle FlowBehavior == Yield,
					// which may require us to branch in the while instead of the next code.
					if ( stateMachineInfo.Kind == StateMachineKind.AsyncMethodBuilder && !isOnYield )
					{
						AdviceInfo adviceInfo = this.parent.advices.OnResume.AdviceInfo;

						if ( adviceInfo != null )
						{
							FlowBehaviorParameterBinding flowBehaviorParameter = (FlowBehaviorParameterBinding) adviceInfo.GetFirstParameter( typeof( FlowBehaviorAttribute ) );

							if ( flowBehaviorParameter != null )
							{
								AwaiterParameterBinding awaiterParameterBinding = (AwaiterParameterBinding) adviceInfo.GetFirstParameter( typeof( AwaiterAttribute ) );

								// Same rule as on entry: a [FlowBehavior] parameter on OnResume
								// without an awaiter parameter is error LA0154.
								if ( awaiterParameterBinding == null )
								{
									AspectWeaverMessageSource.Instance.Write( MessageLocation.Of( stateMachineInfo.PublicMethod ), SeverityType.Error, "LA0154",
										adviceInfo.TargetElement, stateMachineInfo.PublicMethod );
								}
								else
								{
									// When the handler leaves Yield and the awaiter is already
									// completed, FlowBehavior is reset and control branches back
									// to beginSequence, running OnResume again. When the awaiter
									// is not completed, the await branch is selected, flow is set
									// to 0 and the method leaves.
									InstructionSequence hasNoMoreCompletedSitseSeq = methodBody.CreateInstructionSequence();
									block.AddInstructionSequence( hasNoMoreCompletedSitseSeq, NodePosition.After, beginSequence );
									InstructionSequence continueSeq = methodBody.CreateInstructionSequence();
									block.AddInstructionSequence( continueSeq, NodePosition.After, hasNoMoreCompletedSitseSeq );

									object flowBehaviorState = this.adviceParameterBindingStateBag.GetState<FlowBehaviorAttribute>();

									flowBehaviorParameter.EmitLoadValue( writer, flowBehaviorState );

									writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) FlowBehavior.Yield );
									// Any flow value other than Yield jumps to continueSeq, and
									// the code after the handler runs as usual.
									writer.EmitBranchingInstruction( OpCodeNumber.Bne_Un, continueSeq );

									// hasNoMoreCompletedSites = args.Awaiter.IsCompleted;
									object awaiterState = this.adviceParameterBindingStateBag.GetState<AwaiterAttribute>();
									awaiterParameterBinding.EmitCallGetIsCompleted( writer, awaiterState );
									writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, hasNoMoreCompletedSitseSeq );

									// args.FlowBehavior = FlowBehavior.Default;
									flowBehaviorParameter.EmitStoreValue( writer, flowBehaviorState, FlowBehavior.Default );
									// Branching back to beginSequence repeats the args setup and
									// the OnResume call for the completed awaiter.
									writer.EmitBranchingInstruction( OpCodeNumber.Br, beginSequence );

									writer.DetachInstructionSequence();
									writer.AttachInstructionSequence( hasNoMoreCompletedSitseSeq );

									writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4,
																 adviseContext.Context.StateMachine.CurrentAwaitOnCompletedBranch.Index );
									writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc,
										adviseContext.Context.StateMachine.AwaitOnCompletedBranchVariable );
									writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, 0 ); // Flag = false
									writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, adviseContext.Context.StateMachine.FlowVariable );
									writer.EmitBranchingInstruction( OpCodeNumber.Leave, adviseContext.Context.LeaveBranchTarget );

									// The AwaitOnCompleted call is written once per await branch;
									// the empty-sequence check inside shares it with
									// ImplementOnEntryAdvice.
									this.EmitAwaitOnCompletedCall( adviseContext, awaiterParameterBinding, awaiterState );
								}
							}
						}
					}

					// Enumerators need Current to be refreshed.
					if ( isYieldCurrentValue && ( (MethodExecutionAdviceOptimizations) advice.LegacyParameterOptimizations & MethodExecutionAdviceOptimizations.ValueSkipRestoring ) == 0 )
					{
						// Unless ValueSkipRestoring is set, args.YieldValue, which the handler may
						// have changed, is unboxed and stored back into the iterator's current
						// field.
						writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
						sharedArgumentsLocal.EmitLoad( writer );
						writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetYieldValueMethod );
						writer.EmitConvertFromObject( currentValueField.FieldType.MapGenericArguments( currentValueField.GetGenericContext( GenericContextOptions.None ) ) );
						writer.EmitInstructionField( OpCodeNumber.Stfld, currentValueField );
					}

					writer.DetachInstructionSequence();
				}

				public void ImplementOnYieldAdvice( MethodBodyWrappingAdviseContext adviseContext )
				{
					ImplementOnYieldOrOnResumeAdvice( adviseContext, ref this.parent.advices.OnYield, isOnYield: true );
				}


				/// <summary>
				/// Lazily creates one ArgumentsWriter per Implementation. It is a mutable struct
				/// held in a field, so Get updates the field in place; copying it into a local
				/// would lose the cache. If the preceding boundary aspect on this method left an
				/// arguments variable, the writer loads arguments from it instead of building them
				/// again.
				/// </summary>
				private struct CachedArgumentsWriter
				{
					private MethodBodyTransformationContext context;
					private ArgumentsWriter argumentsWriter;

					public ArgumentsWriter Get( MethodBodyTransformationContext context )
					{
						if ( this.argumentsWriter == null )
						{
							// To avoid multiple computations of arguments
							this.context = context;

							this.argumentsWriter = ArgumentsWriter.GetArgumentsWriter( context.MethodMapping, 0,
																					   0 );

							SharedState sharedState =
								(SharedState) context.GetPipelineStateItem( typeof( OnMethodBoundaryTransformation ) );

							if ( sharedState != null && sharedState.Method == (MethodDefDeclaration) context.InstructionBlock.MethodBody.Method &&
								 sharedState.ArgsVariable != null )
							{
								this.argumentsWriter.SetLoadArgumentsFromVariable( sharedState.ArgsVariable );
							}
						}

						return this.argumentsWriter;
					}
				}

				/// <summary>
				/// Lazily creates the method mapping writer from the first mapping passed in; later
				/// calls return that writer whatever mapping they pass.
				/// </summary>
				private struct CachedMethodMappingWriter
				{
					private MethodMapping methodMapping;
					private MethodMappingWriter methodMappingWriter;

					public MethodMappingWriter Get( MethodMapping methodMapping )
					{
						if ( this.methodMappingWriter == null )
						{
							this.methodMapping = methodMapping;
							this.methodMappingWriter = methodMapping.CreateWriter();
						}

						return this.methodMappingWriter;
					}
				}

				/// <summary>
				/// Holds the combined optimizations set by ImplementOnEntryAdvice. When Get runs
				/// without a prior Set, it takes the preceding aspect's value for the same method,
				/// or 0, meaning no skip flags, so EmitCompleteEventArgs then adds nothing. The
				/// result is kept for later calls.
				/// </summary>
				private struct CachedOnEntryCombinedOptimizations
				{
					private MethodExecutionAdviceOptimizations? optimizations;
					private MethodBodyTransformationContext context;

					public MethodExecutionAdviceOptimizations Get( MethodBodyTransformationContext context )
					{
						if ( !this.optimizations.HasValue )
						{
							SharedState sharedState =
								(SharedState) context.GetPipelineStateItem( typeof( OnMethodBoundaryTransformation ) );

							if ( sharedState != null && sharedState.Method == (MethodDefDeclaration) context.InstructionBlock.MethodBody.Method )
							{
								// use optimizations from the predecessing aspect if it wove the current method
								this.optimizations = sharedState.Optimizations;
							}
							else
							{
								this.optimizations = 0;
							}
						}

						return this.optimizations.Value;
					}

					public void Set( MethodExecutionAdviceOptimizations optimizations, MethodBodyTransformationContext context )
					{
						this.optimizations = optimizations;
						this.context = context;
					}
				}
			}
		}

		/// <summary>
		/// Method mapping installed after OnEntry for the rest of the pipeline. It forwards
		/// signature, generic map, instance types and local definitions to the mapping it wraps,
		/// and its writer reads the MethodBase context item from args.Method.
		/// </summary>
		private class OnMethodBoundaryMethodMapping : MethodMapping
		{
			private readonly MethodMapping underlying;
			private readonly ILocalStorage aspectArgsVariable;
			private readonly Assets assets;

			public OnMethodBoundaryMethodMapping(
				MethodMapping underlying,
				ILocalStorage aspectArgsVariable,
				Assets assets )
				: base( underlying.Task, underlying.MethodMappingInformation )
			{
				this.underlying = underlying;
				this.assets = assets;
				this.aspectArgsVariable = aspectArgsVariable;
			}

			public override MethodMappingWriter CreateWriter()
			{
				return new Writer( this );
			}

			public override ILocalStorage DefineLocalStorage( ITypeSignature type, InstructionBlock instructionBlock, string name = null, bool longLived = true )
				=> this.underlying.DefineLocalStorage( type, instructionBlock, name, longLived );

			public override GenericMap GenericMap => this.underlying.GenericMap;

			public override IMethodSignature MethodSignature => this.underlying.MethodSignature;

			public override ITypeSignature InstanceType => this.underlying.InstanceType;

			public override bool IsValueType => this.underlying.IsValueType;

			public override ITypeSignature InstanceValueType => this.underlying.InstanceValueType;

			/// <summary>
			/// Writer that delegates instance and argument loads and stores to a writer created
			/// from the wrapped mapping.
			/// </summary>
			private class Writer : MethodMappingWriter
			{
				private readonly MethodMappingWriter underlying;
				private readonly OnMethodBoundaryMethodMapping parent;

				public Writer( OnMethodBoundaryMethodMapping parent )
					: base( parent )
				{
					this.parent = parent;
					this.underlying = parent.underlying.CreateWriter();
				}

				public override void EmitLoadInstance( bool cast, InstructionWriter instructionWriter )
					=> this.underlying.EmitLoadInstance( cast, instructionWriter );

				public override void EmitLoadArgument( int index, InstructionWriter instructionWriter ) =>
					this.underlying.EmitLoadArgument( index, instructionWriter );

				public override void EmitStoreByRefArgument( int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter )
					=> this.underlying.EmitStoreByRefArgument( index, getValueAction, instructionWriter );

				public override void EmitStoreInstance( bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction )
					=> this.underlying.EmitStoreInstance( cast, writer, loadValueAction );

				/// <summary>
				/// Supports only the MethodBase item. It emits args.get_Method, which leaves the
				/// MethodBase on the stack, and reports no local and a non-null value. Any other
				/// item throws ArgumentOutOfRangeException, and a mapping built without an args
				/// local throws InvalidOperationException.
				/// </summary>
				public override void EmitStoreContextItemIntoLocal(
					MethodMappingContextItem methodMappingContextItem,
					InstructionWriter instructionWriter,
					ref ILocalStorage local,
					out bool mayBeNull )
				{
					if ( methodMappingContextItem != MethodMappingContextItem.MethodBase )
					{
						throw new ArgumentOutOfRangeException( nameof( methodMappingContextItem ) );
					}

					if ( this.parent.aspectArgsVariable == null )
					{
						throw new InvalidOperationException();
					}

					// Read the method from the MethodExecutionArgs.
					this.parent.aspectArgsVariable.EmitLoad( instructionWriter );
					instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, this.parent.assets.GetMethodMethod );

					mayBeNull = false;
					local = null;
				}
			}
		}

		/// <summary>
		/// Members of MethodExecutionArgs, AdviceArgs and NullTaskSentinel, plus the exception and
		/// notification types, resolved for a module and used by the emitted calls.
		/// </summary>
		private sealed class Assets
		{
			public readonly IMethod GetFlowBehaviorMethod;

			public readonly IMethod SetFlowBehaviorMethod;

			public readonly IMethod GetInstanceMethod;

			public readonly IMethod SetExceptionMethod;

			public readonly IMethod GetReturnValueMethod;

			public readonly IMethod SetReturnValueMethod;

			public readonly IMethod GetYieldValueMethod;

			public readonly IMethod SetYieldValueMethod;

			public readonly IMethod SetInstanceMethod;

			public readonly IMethod SetArgumentsMethod;

			public readonly ITypeSignature ExceptionType;

			public readonly IMethod SetMethodMethod;

			public readonly IMethod GetMethodMethod;

			public readonly IMethod GetExceptionMethod;

			public readonly IMethod NullTaskSentinelGetInstanceMethod;

			public readonly MethodSignature AwaitOnCompletedMethodSignature;
			public readonly ITypeSignature ICriticalNotifyCompletionType;

			public Assets( ModuleDeclaration module )
			{
				INamedType mexaType = (INamedType) module.Cache.GetType( typeof( MethodExecutionArgs ) );
				INamedType advicesArgsType = (INamedType) module.Cache.GetType( typeof( AdviceArgs ) );

				this.SetExceptionMethod = module.FindMethod( mexaType, "set_Exception" );
				this.GetExceptionMethod = module.FindMethod( mexaType, "get_Exception" );
				this.SetMethodMethod = module.FindMethod( mexaType, "set_Method" );
				this.GetMethodMethod = module.FindMethod( mexaType, "get_Method" );
				this.SetReturnValueMethod = module.FindMethod( mexaType, "set_ReturnValue" );
				this.GetReturnValueMethod = module.FindMethod( mexaType, "get_ReturnValue" );
				this.SetYieldValueMethod = module.FindMethod( mexaType, "set_YieldValue" );
				this.GetYieldValueMethod = module.FindMethod( mexaType, "get_YieldValue" );

				this.GetFlowBehaviorMethod = module.FindMethod( mexaType, "get_FlowBehavior" );
				this.SetFlowBehaviorMethod = module.FindMethod( mexaType, "set_FlowBehavior" );

				// Instance get and set are looked up on AdviceArgs; the other accessors come from
				// MethodExecutionArgs.
				this.GetInstanceMethod = module.FindMethod( advicesArgsType, "get_Instance" );
				this.SetInstanceMethod = module.FindMethod( advicesArgsType, "set_Instance" );
				this.SetArgumentsMethod = module.FindMethod( mexaType, "set_Arguments" );

				this.ExceptionType = module.FindType( typeof( Exception ) );

				INamedType nullTaskSentinelType = (INamedType) module.Cache.GetType( typeof( NullTaskSentinel ) );
				this.NullTaskSentinelGetInstanceMethod = module.FindMethod( nullTaskSentinelType, "get_Instance" );

				// Looked up without throwing, so this field can be null when the module cannot
				// resolve the interface.
				this.ICriticalNotifyCompletionType = module.FindType( typeof( ICriticalNotifyCompletion ), BindingOptions.DontThrowException );
				
				// Signature of an instance method void M<T0, T1>(ref T0, ref T1), used to find
				// AwaitOnCompleted or AwaitUnsafeOnCompleted on the builder type.
				this.AwaitOnCompletedMethodSignature = new MethodSignature(
					module,
					CallingConvention.HasThis,
					module.Cache.GetIntrinsic( IntrinsicType.Void ),
					new ITypeSignature[]
						{
							new PointerTypeSignature(
								GenericParameterTypeSignature.GetInstance( module, 0, GenericParameterKind.Method ),
								true ),
							new PointerTypeSignature(
								GenericParameterTypeSignature.GetInstance( module, 1, GenericParameterKind.Method ),
								true ),
						},
					genericParameterCount: 2 );
			}
		}

		/// <summary>
		/// State handed from one boundary transformation to the next on the same method. It holds
		/// the body it was written for, the args local, the combined optimizations, the arguments
		/// cache storage, and whether any aspect so far uses MethodExecutionTag.
		/// </summary>
		private class SharedState
		{
			public MethodDefDeclaration Method;
			public ILocalStorage AspectArgsVariable;
			public MethodExecutionAdviceOptimizations Optimizations;
			public ILocalStorage ArgsVariable;
			public bool UsesMethodExecutionTag;
		}
	}
}
