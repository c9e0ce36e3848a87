/*
 * Weaves OnExceptionAspect advice into target methods. Initialize runs once per weaver: it looks
 * up the interface's OnException method through the module cache, resolves the aspect's override
 * into the tertiary advice slot and, only when that advice survives, builds the shared
 * MethodExecutionTransformation. Each aspect instance then goes through
 * OnExceptionWeaverInstance.ProvideAspectTransformations. That method picks the method to enhance
 * (the method itself or its state machine's MoveNext), resolves the configured exception type and
 * registers a transformation built from the shared helper.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.WeavingSymbols;

internal class OnExceptionAspectWeaver : MethodExecutionWeaverBase
{
	private static readonly OnExceptionAspectConfigurationAttribute defaultConfiguration = new OnExceptionAspectConfigurationAttribute();

	public OnExceptionAspectWeaver()
		: base( defaultConfiguration )
	{
	}

	protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
	{
		return new OnExceptionWeaverInstance( this, aspectInstanceInfo );
	}

	private OnExceptionMethodCache referencedMethods;
	/// <summary>
	/// Stays null when the aspect has no OnException advice to weave, and instances then register
	/// nothing.
	/// </summary>
	private MethodExecutionTransformation weaverHelper;
	/// <summary>
	/// Shared by all instances of this weaver, so the state-machine edition check runs only for the
	/// first instance that targets a state machine.
	/// </summary>
	private bool issueStateMachineWarningIsIssued;

	protected override void Initialize()
	{
		base.Initialize();

		this.RequiresRuntimeReflectionObject = false;

		ModuleDeclaration module = this.Module;
		this.referencedMethods = this.Module.Cache.GetItem( delegate { return new OnExceptionMethodCache( module ); } );

		AdviceSlots adviceSlots = default( AdviceSlots );
		// Only the tertiary slot is filled; the other slots of adviceSlots stay default.
		this.ResolveAdviceOptimizations( this.referencedMethods.OnExceptionMethod, false, out adviceSlots.Tertiary );
		if ( !adviceSlots.Tertiary.HasMethod() )
		{
			return;
		}

		this.weaverHelper = new MethodExecutionTransformation( this, ref adviceSlots );
		this.ApplyWaivedEffects( this.weaverHelper );

		if ( !this.HasUserMetricsBeenExcluded() )
		{
			PostSharp.Sdk.User.Metrics.UsedFeatures.Set.AddIfAbsent( "OnExceptionAspect" );
		}
	}

	private class OnExceptionWeaverInstance : MethodExecutionWeaverBase.MethodExecutionWeaverInstance
	{
		private readonly OnExceptionAspectWeaver aspectWeaver;
		/// <summary>
		/// Static delegates, assigned on first use and reused by every instance, that read values
		/// from the aspect configuration.
		/// </summary>
		private static ConfigurationGetter<OnExceptionAspectConfiguration, bool?> GetApplyToStateMachineValue;
		private static ConfigurationGetter<OnExceptionAspectConfiguration, TypeIdentity> GetExceptionTypeSetting;

		public OnExceptionWeaverInstance( OnExceptionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
			: base( aspectWeaver, aspectInstanceInfo )
		{
			this.aspectWeaver = aspectWeaver;
		}

		public override void ProvideAspectTransformations( AspectWeaverTransformationAdder transformationAdder )
		{
			if ( this.aspectWeaver.weaverHelper == null )
			{
				return;
			}

			MethodDefDeclaration targetMethod = (MethodDefDeclaration) this.TargetElement;
			StateMachineInfo stateMachineInfo = this.AspectWeaver.AspectInfrastructureTask.Project.GetService<ICompilerAdapterService>( true ).GetStateMachineInfo( targetMethod );
			bool applyToStateMachine = false;

			// A method that cannot have a body has nothing to weave into.
			if ( !targetMethod.MayHaveBody )
			{
				return;
			}

			if ( stateMachineInfo.Kind != StateMachineKind.None )
			{
				if ( GetApplyToStateMachineValue == null )
				{
					GetApplyToStateMachineValue = delegate( OnExceptionAspectConfiguration configuration ) { return configuration.ApplyToStateMachine; };
				}

				// An unset ApplyToStateMachine counts as false, so by default the handler wraps
				// the public method rather than MoveNext.
				applyToStateMachine = this.GetConfigurationNullableValue( GetApplyToStateMachineValue ) ?? false;

				if ( applyToStateMachine )
				{
					// If the OnExceptionAspect is applied to the state machine, enhance the MoveNext method.
					targetMethod = stateMachineInfo.MoveNextMethod;
				}
			}

			if ( applyToStateMachine && !aspectWeaver.issueStateMachineWarningIsIssued )
			{
				aspectWeaver.issueStateMachineWarningIsIssued = true;
				// When the edition check fails, this instance registers no transformation. The
				// flag is already set, so later instances skip the check.
				if ( !LicenseManager.EnsureEdition( aspectWeaver.Module, SeverityType.Error, LicenseRequirement.StateMachineSupport, false ) )
				{
					return;
				}
			}

			if ( GetExceptionTypeSetting == null )
			{
				GetExceptionTypeSetting =
					delegate( OnExceptionAspectConfiguration configuration ) { return configuration.ExceptionType; };
			}

			ITypeSignature exceptionType;
			TypeIdentity exceptionTypeSetting = this.GetConfigurationObject( GetExceptionTypeSetting );
			// A concrete Type is used before the type name. With no setting at all, null is passed
			// to the transformation.
			if ( exceptionTypeSetting != null )
			{
				if ( exceptionTypeSetting.Type != null )
				{
					exceptionType = this.aspectWeaver.Module.FindType( exceptionTypeSetting.Type, BindingOptions.RequireGenericInstance );
				}
				else
				{
					exceptionType = this.aspectWeaver.Module.FindType( exceptionTypeSetting.TypeName, BindingOptions.Default );
				}
			}
			else
			{
				exceptionType = null;
			}


			// The transformation receives the original target element even when it is added to
			// MoveNext.
			AspectWeaverTransformationInstance transformationInstance =
				this.aspectWeaver.weaverHelper.CreateTransformationInstance( this, exceptionType, applyToStateMachine,
																		 this.GetWeavingSymbolAttributes(),
																		 (MethodDefDeclaration) this.TargetElement );

			transformationAdder.Add( targetMethod, transformationInstance );
		}
	}

	private class OnExceptionMethodCache
	{
		/// <summary>
		/// The template method whose override the aspect type may provide.
		/// </summary>
		public readonly IMethod OnExceptionMethod;

		public OnExceptionMethodCache( ModuleDeclaration module )
		{
			INamedType aspectInterface = (INamedType) module.Cache.GetType( typeof(IOnExceptionAspect) );
			this.OnExceptionMethod = module.FindMethod( aspectInterface, "OnException" );
		}
	}
}
