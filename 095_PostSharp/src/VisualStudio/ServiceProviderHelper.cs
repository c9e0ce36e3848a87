/*
 * Extension methods that turn a null from IServiceProvider.GetService into
 * ServiceNotFoundException, so a caller gets a service or an exception.
 */
using System;

namespace PostSharp.VisualStudio
{
	public static class ServiceProviderHelper
	{
		public static void GetService<T>(this IServiceProvider site, out T service) where T : class
		{
			// The cast throws InvalidCastException if the returned object is not a T.
			service = (T)site.GetServiceChecked(typeof(T));
		}

		public static object GetServiceChecked(this IServiceProvider site, Type serviceType)
		{
			object obj = site.GetService(serviceType);
			if (obj == null)
			{
				throw new ServiceNotFoundException(serviceType);
			}
			return obj;
		}
	}
}
