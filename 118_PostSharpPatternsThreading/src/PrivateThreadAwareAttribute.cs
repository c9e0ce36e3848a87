using System;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading.Controllers;
using PostSharp.Patterns.Threading.Models;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// <para>Following the <see cref="PrivateThreadAwareAttribute"/> threading model, for each instance of the associated class,
    /// only the thread that constructed the object can access it. No other thread can perform reading or
    /// writing, otherwise an exception is thrown.
    /// </para>
    /// </summary>
    [Metric("UsedFeatures", "PostSharp.Patterns.Threading.PrivateThreadAware")]
    [Serializer(typeof(PrivateThreadAwareAttribute.Serializer))]
    public sealed class PrivateThreadAwareAttribute : ThreadAwareAttribute
    {
        /// <summary>
        /// Initializes a new <see cref="PrivateThreadAwareAttribute"/>.
        /// </summary>
        public PrivateThreadAwareAttribute() { }

        /// <summary>
        /// Constructor for deserialization.
        /// </summary>
        /// <param name="context">Serialization context.</param>
        private PrivateThreadAwareAttribute(PortableFormatterConstructorContext context) : base(context) { }

        internal override IConcurrencyController CreateControllerImpl() => PrivateConcurrencyController.Instance;

        internal override ThreadingModel ThreadingModel => ThreadingModels.Private;

        /// <summary>
        /// Serializer for <see cref="PrivateThreadAwareAttribute"/>.
        /// </summary>
        public class Serializer : ThreadAwareAttribute.Serializer
        {
            public Serializer() { }

            /// <inheritdoc/>
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                IArgumentsWriter initializationArguments)
            {
                base.SerializeObject(obj, constructorArguments, initializationArguments);
                var attribute = (PrivateThreadAwareAttribute)obj;
            }

            /// <inheritdoc/>
            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                base.DeserializeFields(obj, initializationArguments);
                var attribute = (PrivateThreadAwareAttribute)obj;
            }

            /// <inheritdoc/>
            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new PrivateThreadAwareAttribute((PortableFormatterConstructorContext)null);
            }
        }
    }
}
