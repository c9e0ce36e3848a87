using System;
using PostSharp.Extensibility;

namespace PostSharp.Laos
{
	/// <summary>
	/// Configures a <see cref="CompositionAspect"/>.
	/// </summary>
    [Obsolete("Replaced by PostSharp.Aspects.CompositionAspectConfigurationAttribute.")]
    public sealed class CompositionAspectConfigurationAttribute : InstanceBoundAspectConfigurationAttribute, ICompositionAspectConfiguration
	{
		#region Configuration properties

		/// <summary>
		/// Specifies the public interface to be exposed on the child aspect.
		/// </summary>
		public string PublicInterface
		{
			// The class has only the default constructor, so applying the attribute without named
			// properties still instantiates. Setting this property as a named argument fails.
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Specifies the protected interfaces to be exposed on the child aspect.
		/// </summary>
		public string[] ProtectedInterfaces
		{
			// Same as PublicInterface. Assigning the array, even an empty one, throws.
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

        /// <summary>
        /// Gets or sets the <see cref="CompositionAspectOptions"/>.
        /// </summary>
	    public CompositionAspectOptions Options
	    {
	        // Both accessors throw, so options can neither be configured nor read.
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
		/// Specifies the public interface to be exposed on the child aspect.
		/// </summary>
		TypeIdentity ICompositionAspectConfiguration.GetPublicInterface( Type containerType )
		{
			// The container type is ignored. The call throws for every type, including null.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Specifies the protected interfaces to be exposed on the child aspect.
		/// </summary>
		TypeIdentity [] ICompositionAspectConfiguration.GetProtectedInterfaces( Type containerType )
		{
			// The container type is ignored. No protected interfaces are ever returned, not even
			// an empty array.
			throw new NotSupportedException();
		}

	    /// <summary>
	    /// A nullable result, yet the method throws rather than returning null for "not
	    /// configured".
	    /// </summary>
	    CompositionAspectOptions? ICompositionAspectConfiguration.GetOptions()
	    {
	        throw new NotSupportedException();
	    }

	    #endregion
	}
}
