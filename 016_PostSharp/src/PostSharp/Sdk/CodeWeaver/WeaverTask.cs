using System.Collections.Generic;
using System.Xml.XPath;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Extensibility.Messages;

namespace PostSharp.Sdk.CodeWeaver
{
	/// <summary>
	/// Task attached to the <b>Weaver</b> step. Parses code and
	/// generates aspects by invoking the advices provided by the
	/// <see cref="IAdviceProvider"/> interface.
	/// </summary>
	public sealed class WeaverTask : PostSharp.Sdk.Extensibility.Task
	{
		/// <summary>
		/// Imports the code, invokes the <see cref="IAdviceProvider"/> interfaces and
		/// executes the <see cref="Weaver"/>.
		/// </summary>
		public override bool Execute()
		{
			using ( Weaver weaver = new Weaver( this.Project ) )
			{

				using ( IEnumerator<IAdviceProvider> enumerator = this.Project.Tasks.GetInterfaces<IAdviceProvider>() )
				{
					while ( enumerator.MoveNext() )
					{
						enumerator.Current.ProvideAdvices( weaver );
					}
				}

				weaver.Weave();

				return true;
			}
		}
	}

}
