using System;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// A filter whose result depends only on the context and on the filter's own values, so that the evaluation
    /// cache keeps it per context; two filters of equal values share the cached result. Declared in no part: written
    /// from its implementer (<c>CachableQuickActionFilter</c>) and the evaluation cache.
    /// </summary>
    public interface ICachableQuickActionFilter : IQuickActionFilter, IEquatable<IQuickActionFilter>
    {
    }
}
