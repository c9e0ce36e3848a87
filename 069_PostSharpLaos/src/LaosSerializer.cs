using System;
using System.IO;
using System.Reflection;

namespace PostSharp.Laos
{
    /// <summary>
    /// Serializes and deserializes <see cref="LaosAspect"/>s. 
    /// </summary>
    /// <remarks>
    /// A <see cref="LaosSerializer"/> provides an alternative source of
    /// custom attributes during the compilation time.
    /// </remarks>
    [Obsolete( "Replaced by PostSharp.Aspects.AspectSerializer.", true )]
    public abstract class LaosSerializer
    {
        /// <summary>
        /// Serializes <see cref="LaosAspect"/> to a <see cref="Stream"/>.
        /// </summary>
        /// <param name="aspects">A collection of <see cref="LaosAspect"/>s to be serialized.</param>
        /// <param name="stream">A destination <see cref="Stream"/>.</param>
        public abstract void Serialize( ILaosAspect[] aspects, Stream stream );

        /// <summary>
        /// Loads serialized aspects from a <see cref="Stream"/> back into an <see cref="ILaosAspect"/> array.
        /// </summary>
        /// <param name="stream">The stream that contains serialized aspects.</param>
        /// <returns>An array deserialized aspects.</returns>
        public abstract ILaosAspect[] Deserialize( Stream stream );

        /// <summary>
        /// Loads serialized aspects from an assembly resource.
        /// </summary>
        /// <param name="assembly">Assembly that contains the serialized aspects.</param>
        /// <param name="resourceName">Name of the assembly resource that contains the serialized assembly.</param>
        /// <returns>An array deserialized aspects.</returns>
        public ILaosAspect[] Deserialize( Assembly assembly, string resourceName )
        {
            // This overload never opens the resource and never delegates to Deserialize(Stream). A
            // subclass's stream implementation is not reached through it, and every call throws,
            // whatever the assembly or resource name.
            throw new NotSupportedException();
        }
    }
}
