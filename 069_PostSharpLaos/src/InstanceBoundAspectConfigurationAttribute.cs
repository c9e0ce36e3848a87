using System;
using PostSharp.Extensibility;

namespace PostSharp.Laos
{
	/// <summary>
	/// Classes that can be used as configuration attributes of custom attributes derived from <see cref="InstanceBoundAspect"/>.
	/// </summary>
    [Obsolete( "Instance tags have been deprecated. Make your aspect implement PostSharp.Aspects.IInstanceScopedAspect.", true )]
    public abstract class InstanceBoundAspectConfigurationAttribute : LaosWeavableAspectConfigurationAttribute, IInstanceBoundLaosAspectConfiguration
	{
		#region Configuration properties

		/// <summary>
		/// Instance tag preferred name configuration.
		/// </summary>
		public string InstanceTagPreferredName
		{
			// Every instance-tag setting throws on read and write. None of them can reach
			// InstanceTagRequest.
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
		/// Instance tag unique identifier configuration.
		/// </summary>
		public string InstanceTagGuid
		{
			// Typed as string, while InstanceTagRequest.Guid is a Guid. No conversion between them
			// is ever made.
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
		/// Instance tag forced static configuration.
		/// </summary>
		public bool InstanceTagForceStatic
		{
			// Throws both ways, so the static flag cannot be configured.
			get
			{
				throw new NotSupportedException();
			}
			set
			{
                throw new NotSupportedException();
            }
		}

		/// <summary>Configures the instance tag.</summary>
		public InstanceTagRequest GetInstanceTagRequest()
		{
			// Always throws and never returns null, unlike
			// ExceptionHandlerAspect.GetInstanceTagRequest.
			throw new NotSupportedException();
		}

		#endregion
	}
}
