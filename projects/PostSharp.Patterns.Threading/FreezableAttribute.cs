using System;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading.Models;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Freezable threading model: an instance of the class can be changed until it is frozen
    /// (<see cref="IFreezable.Freeze"/>, through <see cref="FreezableServices"/>), and is read-only from then on.
    /// The aspect acts once woven. Declared in no part (the settings programs apply it): written in the form of
    /// <see cref="ImmutableAttribute"/>, which freezes on construction instead. The aspect introduces
    /// <see cref="IFreezable"/> into the class, implemented by the aspect's instance for the object.
    /// </summary>
    [IntroduceInterface( typeof(IFreezable), OverrideAction = InterfaceOverrideAction.Ignore )]
    [Metric( "UsedFeatures", "PostSharp.Patterns.Threading.Freezable" )]
    [Serializer( typeof(FreezableAttribute.Serializer) )]
    public sealed class FreezableAttribute : ReadOnlyThreadAwareAttribute, IFreezable
    {
        public FreezableAttribute() { }

        private FreezableAttribute( PortableFormatterConstructorContext context ) : base( context ) { }

        internal override ThreadingModel ThreadingModel => ThreadingModels.Freezable;

        void IFreezable.Freeze() => this.Implementation.Freeze();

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
