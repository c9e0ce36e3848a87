using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// A module of the debuggee.
    /// </summary>
    internal interface IReflectedModule
    {
        IRuntimeModuleInstance RuntimeModuleInstance { get; }

        IReflectionProvider ReflectionProvider { get; }

        IRuntimeInstance RuntimeInstance { get; }

        string Name { get; }

        /// <summary>
        /// The type of a full name (nested types after <c>+</c>) that the module defines, or <c>null</c>.
        /// </summary>
        IReflectedType FindTypeDef(string fullName);

        /// <summary>
        /// The engine's metadata reader of the module (a COM object that the caller releases).
        /// </summary>
        IMetadataImport GetMetadataImport();

        IReflectedType GetTypeDef(int token);

        IReflectedField GetFieldDef(int token);

        IReflectedMethod GetMethodDef(int token);
    }
}
