/*
 * Ways to generate context ids; Default and LazyGlobal share one value.
 */
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics;

public enum ContextIdGenerationStrategy
{
    Default,
    LazyGlobal = Default,
    Global,
    Hierarchical,
}
