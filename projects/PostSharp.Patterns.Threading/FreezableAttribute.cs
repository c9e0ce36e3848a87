using System;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading.Models;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Freezable threading model: an instance of the class can be changed until it is frozen
    /// (<see cref="IFreezable.Freeze"/>, through <see cref="FreezableServices"/>), and is read-only from then on.
    /// The aspect acts once woven. Declared in no part (the settings programs apply it): written in the form of
    /// <see cref="ImmutableAttribute"/>, which freezes on construction instead.
    /// </summary>
    [Metric( "UsedFeatures", "PostSharp.Patterns.Threading.Freezable" )]
    [Serializer( typeof(FreezableAttribute.Serializer) )]
    public sealed class FreezableAttribute : ReadOnlyThreadAwareAttribute
    {
        public FreezableAttribute() { }

        private FreezableAttribute( PortableFormatterConstructorContext context ) : base( context ) { }

        internal override ThreadingModel ThreadingModel => ThreadingModels.Freezable;

        /// <summary>
        /// Serializer for <see cref="FreezableAttribute"/>.
        /// </summary>
        public class Serializer : ReadOnlyThreadAwareAttribute.Serializer
        {
            /// <inheritdoc/>
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new FreezableAttribute( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
