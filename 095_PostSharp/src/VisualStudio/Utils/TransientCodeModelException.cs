/*
 * Exception raised when a Visual Studio code model read fails; the code element helpers wrap COM
 * and other failures in it, keeping the original as inner exception where they have one.
 */
using System;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Utils
{
	[Immutable]
	[Serializable]
	public class TransientCodeModelException : Exception
	{
		#region Constructors

		public TransientCodeModelException()
		{
		}

		public TransientCodeModelException( string message )
			: base( message )
		{
		}

		public TransientCodeModelException( string message, Exception inner )
			: base( message, inner )
		{
		}

		protected TransientCodeModelException( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context )
			: base( info, context )
		{
		}

		#endregion
	}
}
