/*
 * Callbacks that produce a reflection object of type T for binding options; one form also takes
 * generic type and method arguments.
 */
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.CodeModel.Binding
{
    internal delegate T GetGenericReflectionObjectDelegate<T>(
        System.Type[] genericTypeArguments, 
        System.Type[] genericMethodArguments,
        BindingOptions options);

    internal delegate T GetReflectionObjectDelegate<T>(BindingOptions options);
}
