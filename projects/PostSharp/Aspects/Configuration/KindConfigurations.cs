using System;
using PostSharp.Aspects.Advices;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Configuration
{
    /// <summary>
    /// Configuration of an <see cref="OnMethodBoundaryAspect"/>.
    /// </summary>
    [Serializable]
    public class OnMethodBoundaryAspectConfiguration : AspectConfiguration
    {
        public SemanticallyAdvisedMethodKinds? SemanticallyAdvisedMethodKinds { get; set; }
    }

    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class OnMethodBoundaryAspectConfigurationAttribute : AspectConfigurationAttribute
    {
    }

    /// <summary>
    /// Configuration of an <see cref="OnExceptionAspect"/>.
    /// </summary>
    [Serializable]
    public class OnExceptionAspectConfiguration : AspectConfiguration
    {
        /// <summary>
        /// Gets or sets the type of the exceptions caught, or <c>null</c> for <see cref="Exception"/>.
        /// </summary>
        public TypeIdentity ExceptionType { get; set; }

        public SemanticallyAdvisedMethodKinds? SemanticallyAdvisedMethodKinds { get; set; }
    }

    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class OnExceptionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
    }

    /// <summary>
    /// Configuration of a <see cref="MethodInterceptionAspect"/>.
    /// </summary>
    [Serializable]
    public class MethodInterceptionAspectConfiguration : AspectConfiguration
    {
        public SemanticallyAdvisedMethodKinds? SemanticallyAdvisedMethodKinds { get; set; }
    }

    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class MethodInterceptionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
    }

    /// <summary>
    /// Configuration of a <see cref="LocationInterceptionAspect"/>.
    /// </summary>
    [Serializable]
    public class LocationInterceptionAspectConfiguration : AspectConfiguration
    {
    }

    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class LocationInterceptionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
    }

    /// <summary>
    /// Configuration of an <see cref="EventInterceptionAspect"/>.
    /// </summary>
    [Serializable]
    public class EventInterceptionAspectConfiguration : AspectConfiguration
    {
    }

    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class EventInterceptionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
    }

    /// <summary>
    /// Configuration of an <see cref="ICompositionAspect"/>: the interfaces it introduces and what to do when the
    /// target type already implements them.
    /// </summary>
    [Serializable]
    public class CompositionAspectConfiguration : AspectConfiguration
    {
        public TypeIdentity[] PublicInterfaces { get; set; }

        public InterfaceOverrideAction? OverrideAction { get; set; }

        public InterfaceOverrideAction? AncestorOverrideAction { get; set; }

        /// <summary>
        /// Gets or sets whether the implementation object is left out of the serialization of the target.
        /// </summary>
        public bool? NonSerializedImplementation { get; set; }
    }

    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class CompositionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
    }

    /// <summary>
    /// Configuration of a <see cref="ManagedResourceIntroductionAspect"/>: the name of the resource and what gives
    /// its content.
    /// </summary>
    public sealed class ManagedResourceIntroductionAspectConfiguration : AspectConfiguration
    {
        public ManagedResourceIntroductionAspectConfiguration( string name, byte[] data )
        {
            this.Name = name;
            this.DataProvider = () => data;
        }

        public string Name { get; }

        public Func<byte[]> DataProvider { get; }
    }

    /// <summary>
    /// Configuration of a <see cref="CustomAttributeIntroductionAspect"/>: the custom attribute to add to the target.
    /// </summary>
    public sealed class CustomAttributeIntroductionAspectConfiguration : AspectConfiguration
    {
        public ObjectConstruction ObjectConstruction { get; set; }
    }
}
