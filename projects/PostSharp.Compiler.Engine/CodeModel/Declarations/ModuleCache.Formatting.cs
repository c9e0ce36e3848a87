using System;

namespace PostSharp.Sdk.CodeModel
{
    // The form of GetType that 100's compiler adapters call with BindingOptions.DontThrowException.
    public sealed partial class ModuleCache
    {
        /// <summary>
        /// Gets the type of a reflection type in the module, as <see cref="GetType(Type)"/>; with
        /// <see cref="BindingOptions.DontThrowException"/>, <c>null</c> when the module cannot reach the type.
        /// </summary>
        public IType GetType( Type type, BindingOptions bindingOptions )
        {
            lock ( this.types )
            {
                if ( this.types.TryGetValue( type, out IType cached ) )
                    return cached;
            }

            ITypeSignature found = this.module.FindType( type, bindingOptions );
            if ( found == null )
                return null;

            IType result = this.module.GetType( found );
            lock ( this.types )
            {
                this.types[type] = result;
            }

            return result;
        }
    }
}
