/*
 * Attribute with no members that can only be applied to classes.
 */
using System;

namespace PostSharp.VisualStudio.Services
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SafeAsyncInitializedObjectAttribute : Attribute
    {
    }
}
