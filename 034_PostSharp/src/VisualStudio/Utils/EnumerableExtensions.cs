using PostSharp.Patterns.Contracts;
using PostSharp.Settings;
using System;

namespace PostSharp.VisualStudio.Utils
{
	static class EnumerableExtensions
	{
		/// <summary>
		/// Returns an enumerator that iterates through the collection. Does not throw.
		/// </summary>
		/// <param name="enumerable">Enumerable collection.</param>
		/// <returns>An <see cref="T:System.Collections.IEnumerator" /> that can be used to iterate through the collection or <c>null</c> in case of failure.</returns>
		public static System.Collections.IEnumerator GetEnumeratorSafe( [Required] this System.Collections.IEnumerable enumerable )
		{
			try
			{
				return enumerable.GetEnumerator();
			}
			catch ( InvalidOperationException e )
			{
				TraceUtility.TraceError( e.ToString() );
				return new object[0].GetEnumerator();
			}
			catch ( System.Runtime.InteropServices.COMException e )
			{
				TraceUtility.TraceError( e.ToString() );
				return new object[0].GetEnumerator();
			}
		}
	}
}
