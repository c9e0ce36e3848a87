using System;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect applied to a type.
    /// </summary>
    public interface ITypeLevelAspect : IAspect
    {
        void RuntimeInitialize( Type type );
    }

    /// <summary>
    /// Aspect applied to a method.
    /// </summary>
    public interface IMethodLevelAspect : IAspect
    {
        void RuntimeInitialize( MethodBase method );
    }

    /// <summary>
    /// Aspect applied to a field, a property or a parameter.
    /// </summary>
    public interface ILocationLevelAspect : IAspect
    {
        void RuntimeInitialize( LocationInfo locationInfo );
    }

    /// <summary>
    /// Aspect applied to an assembly.
    /// </summary>
    public interface IAssemblyLevelAspect : IAspect
    {
    }

    /// <summary>
    /// Build-time initialization of a type-level aspect.
    /// </summary>
    public interface ITypeLevelAspectBuildSemantics : IAspectBuildSemantics
    {
        void CompileTimeInitialize( Type type, AspectInfo aspectInfo );
    }

    /// <summary>
    /// Build-time initialization of a method-level aspect.
    /// </summary>
    public interface IMethodLevelAspectBuildSemantics : IAspectBuildSemantics
    {
        void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo );
    }

    /// <summary>
    /// Build-time initialization of a location-level aspect.
    /// </summary>
    public interface ILocationLevelAspectBuildSemantics : IAspectBuildSemantics
    {
        void CompileTimeInitialize( LocationInfo targetLocation, AspectInfo aspectInfo );
    }
}
