using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Readonly representation of a context ID and its parent context ID. 
    /// </summary>
    public interface IHierarchicalContextIdInfo
    {
        /// <summary>
        /// Overrides synthetic ID roots. This property is set by configuration. Default is <c>null</c>.
        /// </summary>
        string SyntheticIdRootOverride { get; }

        /// <summary>
        /// Overrides synthetic ID parents. This property is set by configuration. Default is <c>null</c>.
        /// </summary>
        string SyntheticIdParentOverride { get; }

        /// <summary>
        /// Generates the ID of a child context. This method is thread-safe.
        /// </summary>
        long GenerateChildContextId();

        /// <summary>
        /// Gets the ID of the current context, or 0 if no ID has been assigned and generated. The value can be initialized by
        /// <see cref="GenerateChildContextId" />.
        /// </summary>
        long ContextId { get; }

        /// <summary>
        /// Gets the parent context ID information, or <c>null</c> if this object represents the global
        /// context identifiers.
        /// </summary>
        IHierarchicalContextIdInfo Parent { get; }

        ContextIdGenerationStrategy IdGenerationStrategy { get; }
    }



}
