using System;
using System.Reflection;

namespace PostSharp.Laos
{
    /// <summary>
    /// Configuration shared by every 1.x aspect and configuration attribute.
    /// </summary>
    public interface ILaosAspectConfiguration
    {
        bool? RequiresReflectionWrapper { get; }
    }

    /// <summary>
    /// Configuration of the aspects woven at build time.
    /// </summary>
    public interface ILaosWeavableAspectConfiguration : ILaosAspectConfiguration
    {
        int? AspectPriority { get; }
    }

    /// <summary>
    /// Configuration of the aspects that asked for an instance tag.
    /// </summary>
    [Obsolete( "Instance tags have been deprecated. Make your aspect implement PostSharp.Aspects.IInstanceScopedAspect.", true )]
    public interface IInstanceBoundLaosAspectConfiguration : ILaosWeavableAspectConfiguration
    {
        InstanceTagRequest GetInstanceTagRequest();
    }

    /// <summary>
    /// Configuration of the aspects that handle the exceptions of a method.
    /// </summary>
    public interface IExceptionHandlerAspectConfiguration
    {
        TypeIdentity GetExceptionType( MethodBase method );
    }

    public interface IOnExceptionAspectConfiguration : IExceptionHandlerAspectConfiguration
    {
        OnExceptionAspectOptions? GetOptions();
    }

    public interface IOnFieldAccessAspectConfiguration
    {
        OnFieldAccessAspectOptions? GetOptions();
    }

    public interface IOnMethodInvocationAspectConfiguration
    {
        OnMethodInvocationAspectOptions GetOptions();
    }

    /// <summary>
    /// Configuration of the aspects that compose an interface into a type.
    /// </summary>
    public interface ICompositionAspectConfiguration
    {
        TypeIdentity GetPublicInterface( Type containerType );

        TypeIdentity[] GetProtectedInterfaces( Type containerType );

        CompositionAspectOptions? GetOptions();
    }

    /// <summary>
    /// A 1.x aspect.
    /// </summary>
    public interface ILaosAspect : ILaosAspectConfiguration
    {
    }

    /// <summary>
    /// Build-time semantics of a 1.x aspect.
    /// </summary>
    public interface ILaosAspectBuildSemantics
    {
        bool CompileTimeValidate( object target );
    }

    public interface ILaosWeavableAspect : ILaosAspect, ILaosWeavableAspectConfiguration
    {
    }

    public interface ILaosTypeLevelAspect : ILaosWeavableAspect
    {
        void RuntimeInitialize( Type type );
    }

    public interface ILaosTypeLevelAspectBuildSemantics : ILaosAspectBuildSemantics
    {
        bool CompileTimeValidate( Type type );

        void CompileTimeInitialize( Type type );
    }

    public interface ILaosMethodLevelAspect : ILaosWeavableAspect
    {
        void RuntimeInitialize( MethodBase method );
    }

    public interface ILaosMethodLevelAspectBuildSemantics : ILaosAspectBuildSemantics
    {
        bool CompileTimeValidate( MethodBase method );

        void CompileTimeInitialize( MethodBase method );
    }

    public interface ILaosFieldLevelAspect : ILaosWeavableAspect
    {
        void RuntimeInitialize( FieldInfo field );
    }

    public interface ILaosFieldLevelAspectBuildSemantics : ILaosAspectBuildSemantics
    {
        bool CompileTimeValidate( FieldInfo field );

        void CompileTimeInitialize( FieldInfo field );
    }

    /// <summary>Options of the 1.x OnMethodBoundary aspects.</summary>
    [Flags]
    public enum OnMethodBoundaryAspectOptions
    {
        None = 0
    }

    /// <summary>Options of the 1.x OnException aspects.</summary>
    [Flags]
    public enum OnExceptionAspectOptions
    {
        None = 0
    }

    /// <summary>Options of the 1.x OnMethodInvocation aspects.</summary>
    [Flags]
    public enum OnMethodInvocationAspectOptions
    {
        None = 0
    }

    /// <summary>Options of the 1.x OnFieldAccess aspects.</summary>
    [Flags]
    public enum OnFieldAccessAspectOptions
    {
        None = 0
    }

    /// <summary>Options of the 1.x composition aspects.</summary>
    [Flags]
    public enum CompositionAspectOptions
    {
        None = 0
    }
}
