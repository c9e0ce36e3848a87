/*
 * Weaves method-execution aspects onto methods and both kinds of constructors. For an advice
 * template method, it finds the aspect type's override, analyzes which parts of the advice can be
 * skipped, and produces an AdviceTarget only when that override still has to be woven. Weaver
 * instances for single aspect applications derive from the nested class.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.CodeModel;

internal abstract class MethodExecutionWeaverBase : MethodLevelAspectWeaver
{
	protected MethodExecutionWeaverBase( AspectConfigurationAttribute defaultConfiguration )
		: base( defaultConfiguration, MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor )
	{
	}

	/// <summary>
	/// adviceTarget stays default when the aspect type has no override, or when every IgnoreAll
	/// flag is set. The caller reads a default value as nothing to weave.
	/// </summary>
	protected void ResolveAdviceOptimizations( IMethod templateMethod, bool ignoreBaseImplementation, out AdviceTarget adviceTarget )
	{
		MethodDefDeclaration templateMethodDef = templateMethod.GetMethodDefinition();
		GenericMethodReference overrideMethod = templateMethodDef.FindOverride( this.AspectType );
		MethodExecutionAdviceOptimizations optimizations;

		if ( overrideMethod != null )
		{
			optimizations = MethodExecutionAdviceAnalyzer.GetMethodExecutionOptimizations( this, overrideMethod.Method );
			if ( optimizations == MethodExecutionAdviceOptimizations.None )
			{
				// The empty base implementation of an optional advice does not need to be woven.
				if ( ignoreBaseImplementation && overrideMethod.Method.DeclaringType.Name == typeof(OnMethodBoundaryAspect).FullName )
				{
					optimizations = MethodExecutionAdviceOptimizations.IgnoreAll;
				}
			}
		}
		else
		{
			optimizations = MethodExecutionAdviceOptimizations.IgnoreEventArgs;
		}

		// The whole mask must match, so an override with only some ignore flags set is still
		// woven.
		if ( overrideMethod != null && (optimizations & MethodExecutionAdviceOptimizations.IgnoreAll) != MethodExecutionAdviceOptimizations.IgnoreAll )
		{
			adviceTarget = new AdviceTarget( overrideMethod, (int) optimizations, null, true );
			this.IncrementLinesOfCodeSaved( overrideMethod.Method );
			return;
		}

		adviceTarget = default( AdviceTarget );
	}

	protected abstract class MethodExecutionWeaverInstance : MethodLevelAspectWeaverInstance
	{
		protected MethodExecutionWeaverInstance( MethodExecutionWeaverBase aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
			: base( aspectWeaver, aspectInstanceInfo )
		{
		}
	}
}
