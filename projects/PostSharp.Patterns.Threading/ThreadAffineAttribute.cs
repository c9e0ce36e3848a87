using System;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading.Controllers;
using PostSharp.Patterns.Threading.Models;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Thread-affine threading model: an instance of the class can be used only from the thread (or the
    /// synchronization context) that created it; another thread gets a <see cref="ThreadMismatchException"/>.
    /// The aspect acts once woven. Declared in no part (the settings programs apply it): written in the form of the
    /// other threading-model aspects, on 118's <see cref="ThreadAffineController"/>.
    /// </summary>
    [Metric( "UsedFeatures", "PostSharp.Patterns.Threading.ThreadAffine" )]
    [Serializer( typeof(ThreadAffineAttribute.Serializer) )]
    public sealed class ThreadAffineAttribute : ThreadAwareAttribute
    {
        public ThreadAffineAttribute() { }

        private ThreadAffineAttribute( PortableFormatterConstructorContext context ) : base( context ) { }

        internal override IConcurrencyController CreateControllerImpl() => ThreadAffineController.GetInstance();

        /// <inheritdoc />
        public override void RuntimeInitializeInstance()
        {
            base.RuntimeInitializeInstance();

            // The object belongs to the thread that creates it: its controller is that thread's.
            this.GetConcurrencyController();
        }

        internal override ThreadingModel ThreadingModel => ThreadingModels.ThreadAffine;

        /// <summary>
        /// Serializer for <see cref="ThreadAffineAttribute"/>.
        /// </summary>
        public class Serializer : ThreadAwareAttribute.Serializer
        {
            /// <inheritdoc/>
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new ThreadAffineAttribute( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
