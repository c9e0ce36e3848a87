using System;

namespace PostSharp.Aspects.Internals
{
    // Markers that the weaver reads on aspect classes and advice methods: which analyses to run, how the
    // debugger steps over aspect code, and which parts of the advice arguments an advice does not use (computed
    // by the weaver's advice analyzer and stored as optimization attributes).

    /// <summary>
    /// How the debugger steps over an advice or aspect method.
    /// </summary>
    public enum DebuggerStepOverAspectBehavior
    {
        Default,
        RunToTarget,
        StepOut,
        StepOver,
        ForceStepOver
    }

    [Flags]
    public enum MethodExecutionAdviceOptimizations : long
    {
        None = 0,
        IgnoreGetInstance = 1L << 0,
        IgnoreSetInstance = 1L << 1,
        IgnoreGetArguments = 1L << 2,
        IgnoreSetArguments = 1L << 3,
        IgnoreGetMethod = 1L << 4,
        IgnoreGetReturnValue = 1L << 5,
        IgnoreSetReturnValue = 1L << 6,
        IgnoreGetYieldValue = 1L << 7,
        IgnoreSetYieldValue = 1L << 8,
        IgnoreGetException = 1L << 9,
        IgnoreSetFlowBehavior = 1L << 10,
        IgnoreGetMethodExecutionTag = 1L << 11,
        IgnoreSetMethodExecutionTag = 1L << 12,
        IgnoreGetDeclarationIdentifier = 1L << 13,
        IgnoreEventArgs = 1L << 14,
        IgnoreAdvice = 1L << 15,
        All = IgnoreGetInstance | IgnoreSetInstance | IgnoreGetArguments | IgnoreSetArguments | IgnoreGetMethod | IgnoreGetReturnValue | IgnoreSetReturnValue | IgnoreGetYieldValue | IgnoreSetYieldValue | IgnoreGetException | IgnoreSetFlowBehavior | IgnoreGetMethodExecutionTag | IgnoreSetMethodExecutionTag | IgnoreGetDeclarationIdentifier | IgnoreEventArgs | IgnoreAdvice
    }

    [Flags]
    public enum MethodInterceptionAdviceOptimizations : long
    {
        None = 0,
        IgnoreGetMethod = 1L << 0,
        IgnoreEventArgs = 1L << 1,
        IgnoreAdvice = 1L << 2,
        Inline = 1L << 3,
        All = IgnoreGetMethod | IgnoreEventArgs | IgnoreAdvice | Inline
    }

    [Flags]
    public enum LocationInterceptionAdviceOptimizations : long
    {
        None = 0,
        IgnoreGetLocation = 1L << 0,
        IgnoreGetLocationName = 1L << 1,
        IgnoreGetLocationFullName = 1L << 2,
        IgnoreGetDeclarationIdentifier = 1L << 3,
        IgnoreEventArgs = 1L << 4,
        IgnoreAdvice = 1L << 5,
        All = IgnoreGetLocation | IgnoreGetLocationName | IgnoreGetLocationFullName | IgnoreGetDeclarationIdentifier | IgnoreEventArgs | IgnoreAdvice
    }

    [Flags]
    public enum EventInterceptionAdviceOptimizations : long
    {
        None = 0,
        IgnoreGetEvent = 1L << 0,
        IgnoreGetDeclarationIdentifier = 1L << 1,
        IgnoreEventArgs = 1L << 2,
        IgnoreAdvice = 1L << 3,
        All = IgnoreGetEvent | IgnoreGetDeclarationIdentifier | IgnoreEventArgs | IgnoreAdvice
    }

    [Flags]
    public enum CreateInstanceOptimizations : long
    {
        None = 0,
        IgnoreGetInstance = 1L << 0,
        All = IgnoreGetInstance
    }

    [Flags]
    public enum RuntimeInitializeOptimizations : long
    {
        None = 0,
        IgnoreAdvice = 1L << 0,
        All = IgnoreAdvice
    }

    /// <summary>
    /// Base of the markers that make the weaver's advice analyzer examine the methods that override the marked one.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public abstract class RequiresAdviceAnalysisAttribute : Attribute
    {
    }

    /// <summary>
    /// Analyze the overrides of the marked method-boundary advices.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresMethodExecutionAdviceAnalysisAttribute : RequiresAdviceAnalysisAttribute
    {
    }

    /// <summary>
    /// Analyze the overrides of the marked method-interception advices.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresMethodInterceptionAdviceAnalysisAttribute : RequiresAdviceAnalysisAttribute
    {
    }

    /// <summary>
    /// Analyze the overrides of the marked location-interception advices.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresLocationInterceptionAdviceAnalysisAttribute : RequiresAdviceAnalysisAttribute
    {
    }

    /// <summary>
    /// Analyze the overrides of the marked event-interception advices.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresEventInterceptionAdviceAnalysisAttribute : RequiresAdviceAnalysisAttribute
    {
    }

    /// <summary>
    /// Analyze the overrides of the marked CreateInstance methods of instance-scoped aspects.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresCreateInstanceAnalysisAttribute : RequiresAdviceAnalysisAttribute
    {
    }

    /// <summary>
    /// Analyze the overrides of the marked method-invocation handlers.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresMethodInterceptionHandlerAnalysisAttribute : RequiresAdviceAnalysisAttribute
    {
    }

    /// <summary>
    /// Analyze the overrides of the marked RuntimeInitialize methods.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresRuntimeInitializeAnalysisAttribute : RequiresAdviceAnalysisAttribute
    {
    }

    /// <summary>
    /// Parts of the advice arguments that the marked advice does not use (MethodExecutionAdviceOptimizations).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class MethodExecutionAdviceOptimizationAttribute : Attribute
    {
        public MethodExecutionAdviceOptimizationAttribute( MethodExecutionAdviceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public MethodExecutionAdviceOptimizations Optimizations { get; private set; }
    }

    /// <summary>
    /// Parts of the advice arguments that the marked advice does not use (MethodInterceptionAdviceOptimizations).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class MethodInterceptionAdviceOptimizationAttribute : Attribute
    {
        public MethodInterceptionAdviceOptimizationAttribute( MethodInterceptionAdviceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public MethodInterceptionAdviceOptimizations Optimizations { get; private set; }
    }

    /// <summary>
    /// Parts of the advice arguments that the marked advice does not use (LocationInterceptionAdviceOptimizations).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class LocationInterceptionAdviceOptimizationAttribute : Attribute
    {
        public LocationInterceptionAdviceOptimizationAttribute( LocationInterceptionAdviceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public LocationInterceptionAdviceOptimizations Optimizations { get; private set; }
    }

    /// <summary>
    /// Parts of the advice arguments that the marked advice does not use (EventInterceptionAdviceOptimizations).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class EventInterceptionAdviceOptimizationAttribute : Attribute
    {
        public EventInterceptionAdviceOptimizationAttribute( EventInterceptionAdviceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public EventInterceptionAdviceOptimizations Optimizations { get; private set; }
    }

    /// <summary>
    /// Parts of the advice arguments that the marked advice does not use (CreateInstanceOptimizations).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class CreateInstanceOptimizationAttribute : Attribute
    {
        public CreateInstanceOptimizationAttribute( CreateInstanceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public CreateInstanceOptimizations Optimizations { get; private set; }
    }

    /// <summary>
    /// Parts of the advice arguments that the marked advice does not use (RuntimeInitializeOptimizations).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class RuntimeInitializeOptimizationAttribute : Attribute
    {
        public RuntimeInitializeOptimizationAttribute( RuntimeInitializeOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public RuntimeInitializeOptimizations Optimizations { get; private set; }
    }

    /// <summary>
    /// How the debugger steps over the overrides of the marked method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = false )]
    public sealed class RequiresDebuggerEnhancementAttribute : Attribute
    {
        public RequiresDebuggerEnhancementAttribute( DebuggerStepOverAspectBehavior behavior )
        {
            this.Behavior = behavior;
        }

        public DebuggerStepOverAspectBehavior Behavior { get; private set; }
    }

    /// <summary>
    /// Marks an advice method that the debugger steps over in the given way.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerAspectMethodAttribute : Attribute
    {
        public DebuggerAspectMethodAttribute( DebuggerStepOverAspectBehavior behavior )
        {
            this.Behavior = behavior;
        }

        public DebuggerStepOverAspectBehavior Behavior { get; private set; }
    }

    /// <summary>
    /// Marks a woven method: the token names the method that holds its original body.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerTargetMethodAttribute : Attribute
    {
        public DebuggerTargetMethodAttribute( int token )
        {
            this.Token = token;
        }

        public int Token { get; private set; }
    }

    /// <summary>
    /// Marks a method that holds an original body: the token names the woven method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerSourceMethodAttribute : Attribute
    {
        public DebuggerSourceMethodAttribute( int token )
        {
            this.Token = token;
        }

        public int Token { get; private set; }
    }

    /// <summary>
    /// Names the binding method of a woven method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerBindingMethodAttribute : Attribute
    {
        public DebuggerBindingMethodAttribute( int token )
        {
            this.Token = token;
        }

        public int Token { get; private set; }
    }

    /// <summary>
    /// Marks code that the weaver generated (the debugger steps over it).
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerAspectGeneratedCodeAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a woven type whose constructors call the instance-constructed advices.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false )]
    public sealed class HasOnInstanceConstructedAttribute : Attribute
    {
    }

}
