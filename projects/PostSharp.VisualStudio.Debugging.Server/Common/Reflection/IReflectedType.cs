namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// A type defined in a module of the debuggee.
    /// </summary>
    internal interface IReflectedType
    {
        IReflectedModule DeclaringModule { get; }

        IReflectedType DeclaringType { get; }

        /// <summary>
        /// The base type where the module defines it, else <c>null</c>.
        /// </summary>
        IReflectedType BaseType { get; }

        int Token { get; }

        string Name { get; }

        IReflectedMethod FindMethod(string methodName);

        /// <summary>
        /// The field of the type or of its base types of a name, or <c>null</c>.
        /// </summary>
        IReflectedField FindField(string name);
    }
}
