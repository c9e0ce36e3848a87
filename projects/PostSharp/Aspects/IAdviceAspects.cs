using System;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect whose advices run when the target method starts, ends, succeeds or fails.
    /// </summary>
    [HasInherited]
    public interface IOnMethodBoundaryAspect : IMethodLevelAspect
    {
        [HasInherited, RequiresMethodExecutionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnEntry( MethodExecutionArgs args );

        [HasInherited, RequiresMethodExecutionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnExit( MethodExecutionArgs args );

        [HasInherited, RequiresMethodExecutionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnSuccess( MethodExecutionArgs args );

        [HasInherited, RequiresMethodExecutionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnException( MethodExecutionArgs args );
    }

    /// <summary>
    /// <see cref="IOnMethodBoundaryAspect"/> whose advices also run when an async or iterator method awaits or
    /// yields (<see cref="OnYield"/>) and resumes (<see cref="OnResume"/>).
    /// </summary>
    [HasInherited]
    public interface IOnStateMachineBoundaryAspect : IOnMethodBoundaryAspect
    {
        [HasInherited, RequiresMethodExecutionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnResume( MethodExecutionArgs args );

        [HasInherited, RequiresMethodExecutionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnYield( MethodExecutionArgs args );
    }

    /// <summary>
    /// Aspect whose advice runs when the target method throws.
    /// </summary>
    [HasInherited]
    public interface IOnExceptionAspect : IMethodLevelAspect
    {
        [HasInherited, RequiresMethodExecutionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        void OnException( MethodExecutionArgs args );
    }

    /// <summary>
    /// Aspect whose advice runs instead of the target method.
    /// </summary>
    [HasInherited]
    public interface IMethodInterceptionAspect : IMethodLevelAspect
    {
        [HasInherited, RequiresMethodInterceptionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        void OnInvoke( MethodInterceptionArgs args );
    }

    /// <summary>
    /// Aspect whose advices run instead of reading and writing the target field or property.
    /// </summary>
    [HasInherited]
    public interface ILocationInterceptionAspect : ILocationLevelAspect
    {
        [HasInherited, RequiresLocationInterceptionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        void OnGetValue( LocationInterceptionArgs args );

        [HasInherited, RequiresLocationInterceptionAdviceAnalysis, RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        void OnSetValue( LocationInterceptionArgs args );
    }

    /// <summary>
    /// Aspect that adds a custom attribute to its target element.
    /// </summary>
    public interface ICustomAttributeIntroductionAspect : IAspect
    {
    }

    /// <summary>
    /// Aspect that adds a managed resource to the assembly being built.
    /// </summary>
    public interface IManagedResourceIntroductionAspect : IAspect, IAspectBuildSemantics
    {
    }
}
