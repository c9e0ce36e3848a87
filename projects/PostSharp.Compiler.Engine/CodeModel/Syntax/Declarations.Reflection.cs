using System;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class ParameterDeclaration
    {
        /// <summary>
        /// Gets the runtime parameter of the parameter (the return parameter of the runtime method for the return parameter).
        /// </summary>
        public ParameterInfo GetSystemParameter( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions = BindingOptions.Default )
            => (ParameterInfo) this.GetReflectionObjectImpl( genericTypeArguments, genericMethodArguments, bindingOptions );
    }

    public static class FieldExtensions
    {
        /// <summary>
        /// Gets the runtime field of a field definition or reference.
        /// </summary>
        public static FieldInfo GetSystemField( this IField field, Type[] genericTypeArguments, Type[] genericMethodArguments,
                                                BindingOptions bindingOptions = BindingOptions.Default )
            => (FieldInfo) field.GetReflectionObject( genericTypeArguments, genericMethodArguments, bindingOptions );
    }
}
