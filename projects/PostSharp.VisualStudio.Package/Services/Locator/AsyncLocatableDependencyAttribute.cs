using System;

namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// Marks a field that the locator sets, asynchronously, to the service of its type (034's assistant service puts it on
    /// its services). In no part; written from that use. The locator's aspect that would set the fields is not woven
    /// here: the mark changes nothing.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field )]
    public sealed class AsyncLocatableDependencyAttribute : Attribute
    {
    }
}
