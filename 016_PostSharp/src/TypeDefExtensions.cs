/*
 * Reports whether a type is public according to VisibilityHelper, or is declared in the assembly
 * named "PostSharp".
 */
using PostSharp.Sdk.CodeModel;

internal static class TypeDefExtensions
{
	public static bool IsPublicOrPostSharp(this TypeDefDeclaration typeDef)
	{
		return VisibilityHelper.IsPublic(typeDef) || typeDef.DeclaringAssembly.Name == "PostSharp";
	}
}
