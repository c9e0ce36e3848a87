// 100's ApplicationConfiguration.cs (which declares the search-path, using and service configurations) imports the
// namespace of the method-body expression tree, whose types are written apart. This empty class gives the namespace
// until they build; it goes when they do.
namespace PostSharp.Sdk.CodeModel.Syntax
{
    internal static class SyntaxNamespace
    {
    }
}
