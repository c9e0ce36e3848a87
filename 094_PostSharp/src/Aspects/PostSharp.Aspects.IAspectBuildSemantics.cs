/*
 * Declares the flow-control values an aspect can return and the interfaces for its build-time
 * configuration, for the instances bound to declarations, for aspects that supply further aspects,
 * and for a service that reports which aspects each declaration carries. They hold no state of
 * their own.
 */
namespace PostSharp.Aspects
{
    public enum FlowBehavior : int
    {
        /// <summary>
        /// Default is zero, so an uninitialized FlowBehavior field holds Default rather than any
        /// explicit behavior.
        /// </summary>
        Default = 0,
        Continue = 1,
        RethrowException = 2,
        Return = 3,
        ThrowException = 4,
        Yield = 5,
    }
    [global::PostSharp.Extensibility.SuppressAnnotationValidation]
    public interface IAspectBuildSemantics : global::PostSharp.Extensibility.IValidableAnnotation
    {
        /// <summary>
        /// The target is typed as object, so any kind of declaration can be passed, and the
        /// returned configuration may differ per target.
        /// </summary>
        global::PostSharp.Aspects.Configuration.AspectConfiguration GetAspectConfiguration(object targetElement);
    }
    [global::PostSharp.Constraints.InternalImplement]
    public interface IAspectInstance
    {
        global::PostSharp.Aspects.Configuration.AspectConfiguration AspectConfiguration
        {
            get;
        }
        global::PostSharp.Reflection.ObjectConstruction AspectConstruction
        {
            get;
        }
        global::PostSharp.Aspects.IAspect Aspect
        {
            get;
        }
        global::System.Type AspectType
        {
            get;
        }

    }
    public interface IAspectProvider : global::PostSharp.Aspects.IAspect, global::PostSharp.Extensibility.IService
    {
        global::System.Collections.Generic.IEnumerable<global::PostSharp.Aspects.AspectInstance> ProvideAspects(object targetElement);
    }
    public interface IAspectRepositoryService : global::PostSharp.Extensibility.IService
    {
        /// <summary>
        /// Returns every instance found on one declaration as an array, while HasAspect only
        /// reports whether one of the given type is present.
        /// </summary>
        global::PostSharp.Aspects.IAspectInstance[] GetAspectInstances(object declaration);
        bool HasAspect(object declaration, global::System.Type aspectType);
        event global::System.EventHandler AspectDiscoveryCompleted;
    }
    public interface IAssemblyLevelAspectBuildSemantics : global::PostSharp.Aspects.IAspect
    {
        void CompileTimeInitialize(global::System.Reflection.Assembly assembly, global::PostSharp.Aspects.AspectInfo aspectInfo);
    }
    [global::PostSharp.Constraints.Internal]
    public interface IAsyncMethodBinding : global::PostSharp.Aspects.IMethodBinding
    {
        /// <summary>
        /// The instance is passed by ref, so the binding may replace the caller's reference, and
        /// the result is awaited rather than returned directly.
        /// </summary>
        global::PostSharp.Aspects.MethodBindingInvokeAwaitable InvokeAsync(ref object instance, global::PostSharp.Aspects.Arguments arguments);
    }
}
