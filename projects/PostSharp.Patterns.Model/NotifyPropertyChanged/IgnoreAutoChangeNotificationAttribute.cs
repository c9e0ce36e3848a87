using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Excludes a property or method from the dependency analysis of <see cref="NotifyPropertyChangedAttribute"/>:
    /// changes it depends on raise no notification for it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Method, Inherited = true )]
    public sealed class IgnoreAutoChangeNotificationAttribute : Attribute
    {
    }
}
