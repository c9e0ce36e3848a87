using System;
using System.Reflection;

namespace PostSharp.Laos
{
	/// <summary>
	/// Configurates an <see cref="ExceptionHandlerAspect"/>.
	/// </summary>
    [Obsolete( "Replaced by PostSharp.Aspects.OnExceptionAspectConfigurationAspect or PostSharp.Aspects.OnMethodBoundaryAspectConfigurationAspect.", true )]
    public abstract class ExceptionHandlerOptionsAttribute : InstanceBoundAspectConfigurationAttribute, IExceptionHandlerAspectConfiguration
	{
		#region Configuration properties

		/// <summary>
		/// Gets or sets the nominal interface of the exception type.
		/// </summary>
		public string ExceptionType
		{
			// Both accessors throw. Naming an exception type on a derived attribute fails when the
			// attribute is built.
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// The method argument is ignored. The call throws for every method, including null.
		/// </summary>
		TypeIdentity IExceptionHandlerAspectConfiguration.GetExceptionType( MethodBase method )
		{
            throw new NotSupportedException();
		}

		#endregion
	}
}
