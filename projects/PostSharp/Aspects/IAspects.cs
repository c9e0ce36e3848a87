using System;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    // The run-time semantics of aspects: the interfaces whose methods the woven code calls. Each aspect class
    // implements the interfaces of its kind; the weaver picks the aspect weaver by these interfaces.

    /// <summary>
    /// Base interface of every aspect.
    /// </summary>
    public interface IAspect
    {
    }

    public interface ITypeLevelAspect : IAspect
    {
        void RuntimeInitialize( Type type );
    }

    public interface IMethodLevelAspect : IAspect
    {
        void RuntimeInitialize( MethodBase method );
    }

    public interface ILocationLevelAspect : IAspect
    {
        void RuntimeInitialize( LocationInfo locationInfo );
    }

    public interface IAssemblyLevelAspect : IAspect
    {
    }

    public interface IOnMethodBoundaryAspect : IMethodLevelAspect
    {
        [HasInheritedAttribute]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnEntry( MethodExecutionArgs args );

        [HasInheritedAttribute]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnExit( MethodExecutionArgs args );

        [HasInheritedAttribute]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnSuccess( MethodExecutionArgs args );

        [HasInheritedAttribute]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnException( MethodExecutionArgs args );
    }

    /// <summary>
    /// Semantics of aspects applied to state machines (async and iterator methods): advices called when the state
    /// machine yields and resumes.
    /// </summary>
    public interface IOnStateMachineBoundaryAspect : IOnMethodBoundaryAspect
    {
        [HasInheritedAttribute]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnYield( MethodExecutionArgs args );

        [HasInheritedAttribute]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnResume( MethodExecutionArgs args );
    }

    public interface IOnExceptionAspect : IMethodLevelAspect
    {
        [HasInheritedAttribute]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnException( MethodExecutionArgs args );
    }

    public interface IMethodInterceptionAspect : IMethodLevelAspect
    {
        [HasInheritedAttribute]
        [RequiresMethodInterceptionAdviceAnalysis]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        void OnInvoke( MethodInterceptionArgs args );
    }

    public interface ILocationInterceptionAspect : ILocationLevelAspect
    {
        [HasInheritedAttribute]
        [RequiresLocationInterceptionAdviceAnalysis]
        void OnGetValue( LocationInterceptionArgs args );

        [HasInheritedAttribute]
        [RequiresLocationInterceptionAdviceAnalysis]
        void OnSetValue( LocationInterceptionArgs args );
    }

    /// <summary>
    /// Aspect that introduces a managed resource into the target assembly.
    /// </summary>
    public interface IManagedResourceIntroductionAspect : IAspect, IAspectBuildSemantics
    {
    }

    /// <summary>
    /// Binding through which an intercepted method is invoked (implemented by the code that the weaver generates).
    /// </summary>
    [PostSharp.Constraints.InternalImplement]
    public interface IMethodBinding
    {
        object Invoke( ref object instance, Arguments arguments );
    }

    /// <summary>
    /// Arguments of the advices of location-level aspects.
    /// </summary>
    public interface ILocationInterceptionArgs
    {
        object Instance { get; }

        object Value { get; set; }

        Arguments Index { get; }

        LocationInfo Location { get; }

        void ProceedGetValue();

        void ProceedSetValue();
    }

    /// <summary>
    /// Typed access to the arguments of location-interception advices (see
    /// <see cref="LocationInterceptionArgs.Execute{TPayload}"/>).
    /// </summary>
    public interface ILocationInterceptionArgs<TValue> : ILocationInterceptionArgs
    {
        TValue TypedValue { get; set; }

        TValue GetCurrentTypedValue();

        void SetNewTypedValue( TValue value );
    }

    /// <summary>
    /// Action executed with the typed arguments of a location-interception advice.
    /// </summary>
    public interface ILocationInterceptionArgsAction<TPayload>
    {
        void Execute<TValue>( ILocationInterceptionArgs<TValue> args, ref TPayload payload );
    }
}
