using System;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Controllers;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Gives a class the thread-affine threading model: the object may be accessed only from the thread that created
    /// it; an access from another thread throws <see cref="ThreadMismatchException"/>.
    /// </summary>
    [Metric( "UsedFeatures", "PostSharp.Patterns.Threading.ThreadAffine" )]
    [Serializer( typeof(ThreadAffineAttribute.Serializer) )]
    public sealed class ThreadAffineAttribute : ThreadAwareAttribute
    {
        public ThreadAffineAttribute()
        {
        }

        private ThreadAffineAttribute( PortableFormatterConstructorContext context ) : base( context )
        {
        }

        internal override IConcurrencyController CreateControllerImpl() => ThreadAffineController.GetInstance();

        internal override ThreadingModel ThreadingModel => ThreadingModels.ThreadAffine;

        /// <summary>
        /// Serializer for <see cref="ThreadAffineAttribute"/>.
        /// </summary>
        public new class Serializer : ThreadAwareAttribute.Serializer
        {
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new ThreadAffineAttribute( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
