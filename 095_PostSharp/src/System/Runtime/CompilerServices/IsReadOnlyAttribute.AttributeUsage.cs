using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.ReturnValue | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    sealed partial class IsReadOnlyAttribute : Attribute
    {
    }
}
