using PostSharp.Extensibility;

namespace PostSharp.Reflection.Syntax
{
    /// <summary>
    /// Service of the weaver's project that gives the syntax trees of method bodies to build-time code.
    /// </summary>
    public interface ISyntaxReflectionService : IService
    {
    }
}
