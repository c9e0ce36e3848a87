/*
 * Each property forwards to the static Instance member of one threading-model class, so the
 * freezable and thread-affine aspects read their model through these properties instead of naming
 * the model classes.
 */
using PostSharp.Patterns.Threading.Models;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// The instances of the threading models.
    /// </summary>
    internal static class ThreadingModels
    {
        public static ThreadingModel ReaderWriterSynchronized => ReaderWriterSynchronizedThreadingModel.Instance;

        public static ThreadingModel ThreadAffine => ThreadAffineThreadingModel.Instance;

        public static ThreadingModel Private => PrivateThreadingModel.Instance;

        public static ThreadingModel Immutable => ImmutableThreadingModel.Instance;

        public static ThreadingModel Freezable => FreezableThreadingModel.Instance;
    }
}
