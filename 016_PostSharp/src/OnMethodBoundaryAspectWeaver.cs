/*
 * Weaves OnMethodBoundaryAspect advice, including the state-machine advices OnYield and OnResume.
 * Initialize resolves the aspect's overrides of all six interface methods into advice slots and
 * records whether either state-machine advice is present. It also builds one
 * MethodExecutionTransformation and one StateMachineTransformation that every instance shares. For
 * each target, OnMethodBoundaryWeaverInstance first has Validate reject abstract methods. It then
 * decides whether to weave into the public method or into the state machine's MoveNext, adds the
 * state-machine helper transformation in the latter case, and registers the boundary
 * transformation.
 */
#region Using Directives

using PostSharp;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.WeavingSymbols;
using Configuration = PostSharp.Aspects.Configuration;

#endregion

internal class OnMethodBoundaryAspectWeaver : MethodExecutionWeaverBase
{
	private static readonly Configuration.OnMethodBoundaryAspectConfigurationAttribute defaultConfiguration = new PostSharp.Aspects.Configuration.OnMethodBoundaryAspectConfigurationAttribute();

	public OnMethodBoundaryAspectWeaver()
		: base( defaultConfiguration )
	{
	}

	protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
	{
		return new OnMethodBoundaryWeaverInstance( this, aspectInstanceInfo );
	}

	private OnMethodBoundaryMethodCache referencedMethods;
	private MethodExecutionTransformation onMethodBoundaryWeaver;
	private StateMachineTransformation getHelper;
	/// <summary>
	/// True when the aspect's OnYield or OnResume advice survived resolution. In that case
	/// state-machine weaving becomes the default when the configuration leaves it unset.
	/// </summary>
	private bool isLicenseQualified;
	private bool issueStateMachineWarningIsIssued;

	protected override void Initialize()
	{
		base.Initialize();

		this.RequiresRuntimeReflectionObject = false;

		ModuleDeclaration module = this.Module;
		this.referencedMethods = this.Module.Cache.GetItem( delegate { return new OnMethodBoundaryMethodCache( module ); } );

		AdviceSlots adviceSlots = default( AdviceSlots );

		// Slot mapping: Primary is entry, Secondary is success, Quaternary is exit, Tertiary is
		// exception, Quinary is yield and Senary is resume.
		this.ResolveAdviceOptimizations( this.referencedMethods.OnEntryMethod, false, out adviceSlots.Primary );
		this.ResolveAdviceOptimizations( this.referencedMethods.OnSuccessMethod, false, out adviceSlots.Secondary );
		this.ResolveAdviceOptimizations( this.referencedMethods.OnExitMethod, false, out adviceSlots.Quaternary );
		this.ResolveAdviceOptimizations( this.referencedMethods.OnExceptionMethod, false, out adviceSlots.Tertiary );
		// Passing true lets an OnYield or OnResume that is inherited unchanged from
		// OnMethodBoundaryAspect be dropped, so it does not count towards isLicenseQualified.
		this.ResolveAdviceOptimizations( this.referencedMethods.OnYieldMethod, true, out adviceSlots.Quinary );
		this.ResolveAdviceOptimizations( this.referencedMethods.OnResumeMethod, true, out adviceSlots.Senary );
		this.isLicenseQualified = adviceSlots.Quinary.HasMethod() || adviceSlots.Senary.HasMethod();
		// Unlike the exception weaver, this transformation is built even when no advice survived.
		this.onMethodBoundaryWeaver = new MethodExecutionTransformation(
			this,
			ref adviceSlots );
		this.ApplyWaivedEffects( this.onMethodBoundaryWeaver );

		this.getHelper = new StateMachineTransformation( this );

		if ( !this.HasUserMetricsBeenExcluded() )
		{
			PostSharp.Sdk.User.Metrics.UsedFeatures.Set.AddIfAbsent( "OnMethodBoundaryAspect" );
		}
	}


	private class OnMethodBoundaryWeaverInstance : MethodExecutionWeaverBase.MethodExecutionWeaverInstance
	{
		private readonly OnMethodBoundaryAspectWeaver aspectWeaver;
		private static ConfigurationGetter<Configuration.OnMethodBoundaryAspectConfiguration, bool?> GetApplyToStateMachineValue;

		public OnMethodBoundaryWeaverInstance( OnMethodBoundaryAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
			: base( aspectWeaver, aspectInstanceInfo )
		{
			this.aspectWeaver = aspectWeaver;
		}

		public override void ProvideAspectTransformations( AspectWeaverTransformationAdder transformationAdder )
		{
			MethodDefDeclaration targetMethod = (MethodDefDeclaration) this.TargetElement;
			StateMachineInfo stateMachineInfo =
				this.AspectWeaver.AspectInfrastructureTask.Project.GetService<ICompilerAdapterService>( true ).GetStateMachineInfo(
					targetMethod );
			// Nullable: null means the configuration left the choice open, which triggers the
			// warning below.
			bool? applyToStateMachine = false;

			// Only the state machine's public method qualifies. Any other method, including
			// MoveNext itself, is woven as a plain method.
			if ( stateMachineInfo.Kind != StateMachineKind.None && stateMachineInfo.PublicMethod == targetMethod )
			{
				if ( GetApplyToStateMachineValue == null )
				{
					GetApplyToStateMachineValue = delegate( Configuration.OnMethodBoundaryAspectConfiguration configuration ) { return configuration.ApplyToStateMachine; };
				}

				applyToStateMachine = this.GetConfigurationNullableValue( GetApplyToStateMachineValue );

				// For example, an async method whose aspect overrides OnResume but leaves
				// ApplyToStateMachine unset is woven into MoveNext. Without such an override, it
				// gets warning LA0134 and is woven as an ordinary method.
				if ( !applyToStateMachine.HasValue && this.aspectWeaver.isLicenseQualified )
				{
					applyToStateMachine = true;
				}

				if ( !applyToStateMachine.HasValue )
				{
					SdkMessages.Messages.Write(
						(MessageLocation) this.TargetElement,
						SeverityType.Warning,
						"LA0134",
						this.AspectWeaver.GetAspectDisplayName(),
						this.TargetElement );
				}
				else if ( applyToStateMachine.Value )
				{
					// If the default behavior is OnMethodBoundaryAspect on state machine, enhance the MoveNext method.
					targetMethod = stateMachineInfo.MoveNextMethod;

					// The helper transformation goes onto the public method itself, while the
					// boundary transformation below goes onto MoveNext.
					transformationAdder.Add(
						this.TargetElement,
						this.aspectWeaver.getHelper.CreateTransformationInstance( this ) );
				}
			}

			// This flag is shared across instances: the edition check runs only for the first
			// instance that weaves a state machine, and only that instance stops when the check
			// fails.
			if ( applyToStateMachine == true && !aspectWeaver.issueStateMachineWarningIsIssued )
			{
				aspectWeaver.issueStateMachineWarningIsIssued = true;
				if ( !LicenseManager.EnsureEdition( aspectWeaver.Module, SeverityType.Error, LicenseRequirement.StateMachineSupport, false ) )
				{
					return;
				}
			}

			// No exception type filter is passed, and a choice left null weaves the same as false.
			AspectWeaverTransformationInstance transformationInstance2 = this.aspectWeaver.onMethodBoundaryWeaver.CreateTransformationInstance(
				this,
				null,
				applyToStateMachine == true,
				this.GetWeavingSymbolAttributes(),
				(MethodDefDeclaration) this.TargetElement );

			transformationAdder.Add( targetMethod, transformationInstance2 );
		}

		public override bool Validate()
		{
			if ( !base.Validate() ) return false;

			MethodDefDeclaration targetMethod = (MethodDefDeclaration) this.TargetElement;
			// An abstract method has no body to wrap, so the aspect instance is rejected with
			// error LA0126.
			if ( targetMethod.IsAbstract )
			{
				SdkMessages.Messages.Write( this.SymAspectInstance, SeverityType.Error, "LA0126", this.AspectType, targetMethod );
				return false;
			}
			return true;
		}


	}

	/// <summary>
	/// Holds the interface methods whose overrides Initialize resolves. OnYield and OnResume come
	/// from the separate state-machine interface.
	/// </summary>
	private class OnMethodBoundaryMethodCache
	{
		public readonly IMethod OnEntryMethod;
		public readonly IMethod OnExceptionMethod;
		public readonly IMethod OnExitMethod;
		public readonly IMethod OnSuccessMethod;
		public readonly IMethod OnYieldMethod;
		public readonly IMethod OnResumeMethod;

		public OnMethodBoundaryMethodCache( ModuleDeclaration module )
		{
			INamedType boundaryInterface = (INamedType) module.Cache.GetType( typeof(IOnMethodBoundaryAspect) );
			this.OnEntryMethod = module.FindMethod( boundaryInterface, "OnEntry" );
			this.OnExitMethod = module.FindMethod( boundaryInterface, "OnExit" );
			this.OnSuccessMethod = module.FindMethod( boundaryInterface, "OnSuccess" );
			this.OnExceptionMethod = module.FindMethod( boundaryInterface, "OnException" );

			INamedType stateMachineInterface = (INamedType) module.Cache.GetType( typeof(IOnStateMachineBoundaryAspect) );
			this.OnYieldMethod = module.FindMethod( stateMachineInterface, "OnYield" );
			this.OnResumeMethod = module.FindMethod( stateMachineInterface, "OnResume" );
		}
	}
}
