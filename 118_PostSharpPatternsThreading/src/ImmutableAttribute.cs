using System;
using System.Runtime.Remoting.Messaging;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Controllers;
using PostSharp.Patterns.Threading.Models;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// <para>Makes a class immutable.</para>
    /// <para>An immutable instance is forever read-only. All fields are read-only, and so is the content of associated
    /// collections.
    /// </para>
    /// <para>The instance is frozen as soon as its construction completes, and can never be unfrozen.
    /// </para>
    /// </summary>
    [IntroduceInterface(typeof(IImmutable), OverrideAction = InterfaceOverrideAction.Fail)]
    [Metric("UsedFeatures", "PostSharp.Patterns.Threading.Immutable")]
    [Serializer(typeof(ImmutableAttribute.Serializer))]
    public sealed class ImmutableAttribute : ReadOnlyThreadAwareAttribute, IImmutable, IThreadAware
    {
        /// <summary>
        /// Initializes a new <see cref="ImmutableAttribute"/>.
        /// </summary>
        public ImmutableAttribute() { }

        /// <summary>
        /// Constructor for deserialization.
        /// </summary>
        /// <param name="context">Serialization context.</param>
        private ImmutableAttribute(PortableFormatterConstructorContext context) : base(context) { }

        /// <inheritdoc/>
        public override void OnInstanceConstructed()
        {
            base.OnInstanceConstructed();

            var impl = (ImmutableAttribute)this.GetActualController();
            impl.Implementation.Freeze();
        }

        internal override ThreadingModel ThreadingModel => ThreadingModels.Immutable;

        /// <summary>
        /// Serializer for <see cref="ImmutableAttribute"/>.
        /// </summary>
        public class Serializer : ReadOnlyThreadAwareAttribute.Serializer
        {
            public Serializer() { }

            /// <inheritdoc/>
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                IArgumentsWriter initializationArguments)
            {
                base.SerializeObject(obj, constructorArguments, initializationArguments);
                var attribute = (ImmutableAttribute)obj;
            }

            /// <inheritdoc/>
            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                base.DeserializeFields(obj, initializationArguments);
                var attribute = (ImmutableAttribute)obj;
            }

            /// <inheritdoc/>
            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new ImmutableAttribute((PortableFormatterConstructorContext)null);
            }
        }
    }
}
