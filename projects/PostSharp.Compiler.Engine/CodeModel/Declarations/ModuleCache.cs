using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Values computed once per module (<see cref="ModuleDeclaration.Cache"/>): items made by a factory (one per factory
    /// method), and the types of the module's references to reflection types.
    /// </summary>
    public sealed partial class ModuleCache
    {
        private readonly ModuleDeclaration module;
        private readonly Dictionary<MethodInfo, object> items = new Dictionary<MethodInfo, object>();
        private readonly Dictionary<Type, IType> types = new Dictionary<Type, IType>();

        internal ModuleCache( ModuleDeclaration module )
        {
            this.module = module;
        }

        /// <summary>
        /// Gets the item that a factory makes, making it on the first call (the factory method is the key).
        /// </summary>
        public T GetItem<T>( Func<T> factory ) => this.GetOrAdd( factory.Method, factory );

        /// <summary>
        /// Gets the item that a factory makes from the module, making it on the first call.
        /// </summary>
        public T GetModuleItem<T>( Func<ModuleDeclaration, T> factory ) => this.GetOrAdd( factory.Method, () => factory( this.module ) );

        private T GetOrAdd<T>( MethodInfo key, Func<T> factory )
        {
            lock ( this.items )
            {
                if ( this.items.TryGetValue( key, out object value ) )
                    return (T) value;
            }

            T created = factory();
            lock ( this.items )
            {
                if ( this.items.TryGetValue( key, out object value ) )
                    return (T) value;

                this.items.Add( key, created );
            }

            return created;
        }

        /// <summary>
        /// Gets the type (definition, reference or specification) of a reflection type in the module.
        /// </summary>
        public IType GetType( Type type )
        {
            lock ( this.types )
            {
                if ( this.types.TryGetValue( type, out IType cached ) )
                    return cached;
            }

            IType result = this.module.GetType( this.module.FindType( type, BindingOptions.Default ) );
            lock ( this.types )
            {
                this.types[type] = result;
            }

            return result;
        }

        public IMethod TypeGetTypeFromHandle()
            => this.module.FindMethod( typeof(Type).GetMethod( nameof(Type.GetTypeFromHandle), new[] { typeof(RuntimeTypeHandle) } ), BindingOptions.Default );

        public IMethod MethodBaseGetMethodFromHandle()
            => this.module.FindMethod( typeof(MethodBase).GetMethod( nameof(MethodBase.GetMethodFromHandle), new[] { typeof(RuntimeMethodHandle) } ),
                                       BindingOptions.Default );
    }
}
