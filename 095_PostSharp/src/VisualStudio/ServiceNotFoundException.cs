/*
 * Exception for when a service provider returns null for a requested type; it keeps that Type and
 * puts its full name into the message.
 */
using System;
using System.Runtime.Serialization;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio
{
	[Serializable]
	[Immutable]
	public class ServiceNotFoundException : Exception
	{
		internal Type ServiceType { get; private set; }

		/// <summary>
		/// A null serviceType throws NullReferenceException from FullName before the base
		/// constructor runs.
		/// </summary>
		public ServiceNotFoundException(Type serviceType) : base("A required service of type '" + serviceType.FullName + "' was not found by the Visual Studio shell.")
		{
			this.ServiceType = serviceType;
		}

		protected ServiceNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
