/*
 * Exposes a context's id, parent, id strategy and optional synthetic id overrides, and generates
 * ids for child contexts.
 */
namespace PostSharp.Patterns.Diagnostics.Contexts
{
    public interface IHierarchicalContextIdInfo
    {
        string? SyntheticIdRootOverride { get; }

        string? SyntheticIdParentOverride { get; }

        long GenerateChildContextId();

        long ContextId { get; }

        IHierarchicalContextIdInfo? Parent { get; }

        ContextIdGenerationStrategy IdGenerationStrategy { get; }
    }
}
