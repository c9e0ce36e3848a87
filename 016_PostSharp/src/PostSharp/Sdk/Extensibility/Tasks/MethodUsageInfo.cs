using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
	/// <summary>
	/// Object that describes how a method is used.
	/// </summary>
	public struct MethodUsageInfo
	{
		readonly MethodDefDeclaration usingMethod;
		readonly MetadataDeclaration usedDeclaration;
		readonly IndexUsagesInstructions instructions;

		/// <summary>
		/// Initializes a new <see cref="MethodUsageInfo"/>.
		/// </summary>
		/// <param name="usingMethod">Method that uses the method.</param>
		/// <param name="usedDeclaration">Methods or type declaration used by the method.</param>
		/// <param name="instructions">Indexes of instructions using the method.</param>
		public MethodUsageInfo( MethodDefDeclaration usingMethod, MetadataDeclaration usedDeclaration,
		                        IndexUsagesInstructions instructions )
		{
			this.usingMethod = usingMethod;
			this.usedDeclaration = usedDeclaration;
			this.instructions = instructions;
		}

		/// <summary>
		/// Gets the collection of instructions indexes which use the method. The indexes
		/// shall be processed from the highest to the lowest.
		/// </summary>
		public IndexUsagesInstructions Instructions
		{
			get { return this.instructions; }
		}

		/// <summary>
		/// Gets a method or a type that is used by the method.
		/// </summary>
		public MetadataDeclaration UsedDeclaration
		{
			get { return this.usedDeclaration; }
		}

		/// <summary>
		/// Gets a method that uses the method.
		/// </summary>
		public MethodDefDeclaration UsingMethod
		{
			get { return this.usingMethod; }
		}
	}
}
