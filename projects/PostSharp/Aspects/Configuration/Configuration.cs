using System;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Configuration
{
    /// <summary>
    /// Configuration of an aspect as the weaver reads it at build time: given by the aspect
    /// (<c>CreateAspectConfiguration</c>) or by a configuration custom attribute on the aspect class. Unset
    /// (<c>null</c>) settings take the weaver's default.
    /// </summary>
    [Serializable]
    public class AspectConfiguration
    {
        public int? AspectPriority { get; set; }

        /// <summary>
        /// Gets or sets the type of the serializer of the aspect (see <c>Serialization.AspectSerializer</c>).
        /// </summary>
        public TypeIdentity SerializerType { get; set; }
    }

    [Serializable]
    public class OnMethodBoundaryAspectConfiguration : AspectConfiguration
    {
        public bool? ApplyToStateMachine { get; set; }

        public SemanticallyAdvisedMethodKinds? SemanticallyAdvisedMethodKinds { get; set; }
    }

    [Serializable]
    public class OnExceptionAspectConfiguration : AspectConfiguration
    {
        public bool? ApplyToStateMachine { get; set; }

        /// <summary>
        /// Gets or sets the type of the exceptions that the aspect handles.
        /// </summary>
        public TypeIdentity ExceptionType { get; set; }

        public SemanticallyAdvisedMethodKinds? SemanticallyAdvisedMethodKinds { get; set; }
    }

    [Serializable]
    public class MethodInterceptionAspectConfiguration : AspectConfiguration
    {
        public SemanticallyAdvisedMethodKinds? SemanticallyAdvisedMethodKinds { get; set; }
    }

    [Serializable]
    public class LocationInterceptionAspectConfiguration : AspectConfiguration
    {
    }

    [Serializable]
    public class EventInterceptionAspectConfiguration : AspectConfiguration
    {
    }

    /// <summary>
    /// Configuration of an aspect that introduces interfaces into its target type (composition).
    /// </summary>
    [Serializable]
    public class CompositionAspectConfiguration : AspectConfiguration
    {
        public TypeIdentity[] PublicInterfaces { get; set; }

        public TypeIdentity[] ProtectedInterfaces { get; set; }

        public InterfaceOverrideAction? OverrideAction { get; set; }

        public InterfaceOverrideAction? AncestorOverrideAction { get; set; }

        public bool? GenerateImplementationAccessor { get; set; }

        public bool? NonSerializedImplementation { get; set; }
    }

    /// <summary>
    /// Configuration of an aspect that introduces a custom attribute, given as an object construction.
    /// </summary>
    [Serializable]
    public class CustomAttributeIntroductionAspectConfiguration : AspectConfiguration
    {
        public CustomAttributeIntroductionAspectConfiguration( ObjectConstruction objectConstruction )
        {
            this.ObjectConstruction = objectConstruction;
        }

        public ObjectConstruction ObjectConstruction { get; private set; }
    }

    /// <summary>
    /// Configuration of an aspect that introduces a managed resource: its name and content (given as bytes or as
    /// a function that returns them).
    /// </summary>
    [Serializable]
    public class ManagedResourceIntroductionAspectConfiguration : AspectConfiguration
    {
        public ManagedResourceIntroductionAspectConfiguration( string name, byte[] data )
        {
            this.Name = name;
            this.Data = data;
        }

        public ManagedResourceIntroductionAspectConfiguration( string name, Func<byte[]> dataProvider )
        {
            this.Name = name;
            this.DataProvider = dataProvider;
        }

        public string Name { get; private set; }

        public byte[] Data { get; private set; }

        public Func<byte[]> DataProvider { get; private set; }
    }

    /// <summary>
    /// Custom attribute that configures an aspect class (the configuration that the aspect does not give itself).
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public class AspectConfigurationAttribute : Attribute
    {
        private int? aspectPriority;

        public int AspectPriority
        {
            get { return this.aspectPriority ?? 0; }
            set { this.aspectPriority = value; }
        }

        public Type SerializerType { get; set; }

        /// <summary>
        /// Creates the configuration object that this attribute stands for.
        /// </summary>
        public AspectConfiguration GetAspectConfiguration()
        {
            AspectConfiguration configuration = this.CreateAspectConfiguration();
            this.SetAspectConfiguration( configuration );
            return configuration;
        }

        protected virtual AspectConfiguration CreateAspectConfiguration()
        {
            return new AspectConfiguration();
        }

        protected virtual void SetAspectConfiguration( AspectConfiguration aspectConfiguration )
        {
            aspectConfiguration.AspectPriority = this.aspectPriority;
            if ( this.SerializerType != null )
                aspectConfiguration.SerializerType = TypeIdentity.FromType( this.SerializerType );
        }
    }

    public sealed class OnMethodBoundaryAspectConfigurationAttribute : AspectConfigurationAttribute
    {
        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new OnMethodBoundaryAspectConfiguration();
        }
    }

    public sealed class OnExceptionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
        public Type ExceptionType { get; set; }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new OnExceptionAspectConfiguration();
        }

        protected override void SetAspectConfiguration( AspectConfiguration aspectConfiguration )
        {
            base.SetAspectConfiguration( aspectConfiguration );
            if ( this.ExceptionType != null )
                ( (OnExceptionAspectConfiguration) aspectConfiguration ).ExceptionType = TypeIdentity.FromType( this.ExceptionType );
        }
    }

    public sealed class MethodInterceptionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new MethodInterceptionAspectConfiguration();
        }
    }

    public sealed class LocationInterceptionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new LocationInterceptionAspectConfiguration();
        }
    }

    public sealed class EventInterceptionAspectConfigurationAttribute : AspectConfigurationAttribute
    {
        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new EventInterceptionAspectConfiguration();
        }
    }

    /// <summary>
    /// Names, on an aspect class, the type of the configuration attribute that applies to it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class AspectConfigurationAttributeTypeAttribute : Attribute
    {
        public AspectConfigurationAttributeTypeAttribute( Type type )
        {
            this.Type = type;
        }

        public Type Type { get; private set; }
    }
}
