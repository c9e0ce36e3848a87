using System;
using System.Collections.ObjectModel;
using System.Linq;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
	/// <summary>
	/// Gets a collection of <see cref="SerilogSemanticParameterOptions"/>.
	/// </summary>
	public sealed class SerilogSemanticParameters : ReadOnlyCollection<SerilogSemanticParameterOptions>
	{
		internal SerilogSemanticParameters() : this(CreateArray())
		{
		}

		readonly SerilogSemanticParameterOptions[] options = new SerilogSemanticParameterOptions[GetNumberOfValues()];

		SerilogSemanticParameters(SerilogSemanticParameterOptions[] options)
			: base(options)
		{
			this.options = options;
		}

		/// <summary>
		/// Gets the options specific to a given <see cref="SemanticParameterKind"/>.
		/// </summary>
		/// <param name="semantic">A specific <see cref="SemanticParameterKind"/>.</param>
		/// <returns>The <see cref="SerilogSemanticParameterOptions"/> for the given <see cref="SemanticParameterKind"/>.</returns>
		public SerilogSemanticParameterOptions this[SemanticParameterKind semantic]
		{
			get { return this.options[(int)semantic]; }
		}

		static int GetNumberOfValues()
		{
			return ((SemanticParameterKind[])Enum.GetValues(typeof(SemanticParameterKind))).Max(x => (int)x) + 1;
		}

		static SerilogSemanticParameterOptions[] CreateArray()
		{
			var array = new SerilogSemanticParameterOptions[GetNumberOfValues()];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = new SerilogSemanticParameterOptions((SemanticParameterKind)i);
			}

			return array;
		}
	}
}
