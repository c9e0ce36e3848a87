using System;
using PostSharp.Extensibility;

namespace PostSharp.Laos
{
    /// <summary>
    /// Specifies the tag for instance-scoped data.
    /// </summary>
    /// <seealso cref="IInstanceBoundLaosEventArgs"/>
    /// <seealso cref="ExceptionHandlerAspect.GetInstanceTagRequest"/>
    /// <seealso cref="OnMethodInvocationAspect.GetInstanceTagRequest"/>
    /// <seealso cref="OnFieldAccessAspect.GetInstanceTagRequest"/>
    /// <seealso cref="CompositionAspect.GetInstanceTagRequest"/>
    [Obsolete("Instance tags have been deprecated. Make your aspect implement PostSharp.Aspects.IInstanceScopedAspect.", true)]
    public sealed class InstanceTagRequest
    {
        /// <summary>
        /// Initializes a new <see cref="InstanceTagRequest"/>.
        /// </summary>
        /// <param name="preferredName">Name of the field in which the instance tag is stored, if possible.</param>
        /// <param name="guid">Uniquely identifies the current aspect.</param>
        public InstanceTagRequest( string preferredName, Guid guid )
            : this( preferredName, guid, false )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="InstanceTagRequest"/>.
        /// </summary>
        /// <param name="preferredName">Name of the field in which the instance tag is stored, if possible.</param>
        /// <param name="guid">Uniquely identifies the aspect. Used to prevent collisions.</param>
        /// <param name="forceStatic">Specifies if the instance tag should be forced to static.</param>
        public InstanceTagRequest( string preferredName, Guid guid, bool forceStatic)
        {
           
        }

        /// <summary>
        /// Preferred name of the instance tag.
        /// </summary>
        public string PreferredName
        {
            // The constructors keep none of their arguments. Every getter throws, so a request can
            // be created but nothing can be read back from it.
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A Guid that must uniquely identify every aspect type.
        /// </summary>
        public Guid Guid
        {
            // Throws even when a Guid was passed to the constructor. No per-aspect identifier can
            // be obtained from an instance.
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Forces the instance tag to be static.
        /// </summary>
        public bool ForceStatic
        {
            // Throws whichever forceStatic value was given. A caller that needs the static flag
            // must handle NotSupportedException.
            get
            {
                throw new NotSupportedException();
            }
        }
    }
}
