using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// Base, serializable custom attribute class for all custom attributes that can be weaved at compile time.
    /// </summary>
    [Serializable]
    [Obsolete("Replaced by PostSharp.Aspects.Aspect.", true)]
    public abstract class LaosWeavableAspect : LaosAspect, ILaosWeavableAspect
    {
        /// <summary>
        /// Both accessors throw. A priority given as a named attribute argument fails when the
        /// attribute is built by reflection.
        /// </summary>
        public int AspectPriority
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {

                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Virtual, so a subclass can return a type. The base getter throws.
        /// </summary>
        public virtual Type SerializerType
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Explicit nullable view reached through the interface. It throws regardless of any
        /// override above.
        /// </summary>
        int? ILaosWeavableAspectConfiguration.AspectPriority
        {
            get
            {
                throw new NotSupportedException();
            }
        }
    }
}
