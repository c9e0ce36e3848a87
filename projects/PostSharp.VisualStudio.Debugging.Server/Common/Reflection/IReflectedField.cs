namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// A field defined in a module of the debuggee.
    /// </summary>
    internal interface IReflectedField
    {
        IReflectedModule DeclaringModule { get; }

        IReflectedType DeclaringType { get; }

        int Token { get; }
    }
}
