/*
 * Declares COM interfaces, matched by GUID, through which a shared assets project returns the
 * projects that import it as an enumeration with a count and indexed hierarchies.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Shell.Interop
{
	[ComImport, TypeIdentifier]
	[Guid("0DA5E196-3694-469F-B27E-D9C981B51A97")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IVsSharedAssetsProject
	{
		IVsEnumHierarchies EnumImportingProjects();
	}

	[ComImport, TypeIdentifier]
	[Guid("97A31B3B-B37F-43A5-92F4-71E6E63F80F6")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IVsEnumHierarchies
	{
		int Count { get; }

		/// <summary>
		/// The getter's result is marshaled as a COM interface pointer.
		/// </summary>
		IVsHierarchy this[[In] Int32 index]
		{
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}
