using System;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Marks a method that runs on the IDE's main thread (022's Aspect Explorer window puts it on its start). In no part;
    /// written from that use. The aspect that would dispatch the call is not woven here: the mark changes nothing.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class DispatchToVsThreadAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a property that the locator sets to an IDE service (022's Aspect Explorer window puts it on its menu
    /// command service). In no part; written from that use. The locator's aspect is not woven here: the mark changes
    /// nothing.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class VsImportAttribute : Attribute
    {
    }
}

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// Marks an <c>async void</c> method whose exceptions the package reports (022's Aspect Explorer commands put it on
    /// their handlers). In no part; written from that use. The aspect is not woven here: the mark changes nothing.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class AsyncVoidMethodAttribute : Attribute
    {
    }
}
