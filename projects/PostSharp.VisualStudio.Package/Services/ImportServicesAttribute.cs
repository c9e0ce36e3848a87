using System;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Marks a class whose properties are the services that the locator imports into it (034's Aspect Explorer control
    /// puts it on its <c>ImportedServices</c>). In no part; written from that use. The locator's aspects that would
    /// set the properties are not woven here: the mark changes nothing.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    public sealed class ImportServicesAttribute : Attribute
    {
    }
}
