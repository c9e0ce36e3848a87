using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Finds the methods of a type, of its base types and of its interfaces, with the generic map that binds the
    /// generic parameters of the type that declares the method in terms of the generic parameters of the type searched.
    /// </summary>
    internal static class BindingHelper
    {
        /// <summary>
        /// Finds the method that is <paramref name="method"/> (the same definition, or one of the same name and
        /// signature) in <paramref name="typeSignature"/> or the types it derives from; <c>null</c> if there is none.
        /// </summary>
        public static GenericMethodReference FindMethod( ITypeSignature typeSignature, IMethod method )
        {
            MethodDefDeclaration definition = method.GetMethodDefinition( BindingOptions.DontThrowException );

            return Find( typeSignature, method.Name, candidate => candidate == definition ||
                                                                 ( definition == null &&
                                                                   MethodSignature.Equals( candidate, method, BindingOptions.Default ) ),
                         false );
        }

        /// <summary>
        /// Finds a method of <paramref name="methodName"/> whose signature, bound to the searched type, is
        /// <paramref name="methodSignature"/>, in <paramref name="typeSignature"/>, its base types or its interfaces;
        /// <c>null</c> if there is none.
        /// </summary>
        public static GenericMethodReference FindMethod( ITypeSignature typeSignature, string methodName, IMethodSignature methodSignature,
                                                         BindingOptions bindingOptions = BindingOptions.Default )
            => Find( typeSignature, methodName, null, true, methodSignature, bindingOptions );

        private static GenericMethodReference Find( ITypeSignature typeSignature, string methodName, System.Func<MethodDefDeclaration, bool> predicate,
                                                    bool bySignature, IMethodSignature methodSignature = null,
                                                    BindingOptions bindingOptions = BindingOptions.Default )
        {
            TypeDefDeclaration start = typeSignature.GetTypeDefinition( bindingOptions | BindingOptions.DontThrowException );
            if ( start == null )
            {
                return null;
            }

            ModuleDeclaration module = start.Module;

            // Each type to search, as its definition and the map that binds its generic parameters in terms of the
            // generic parameters of the definition of the searched type.
            Queue<KeyValuePair<TypeDefDeclaration, GenericMap>> queue = new Queue<KeyValuePair<TypeDefDeclaration, GenericMap>>();
            HashSet<TypeDefDeclaration> seen = new HashSet<TypeDefDeclaration>();
            queue.Enqueue( new KeyValuePair<TypeDefDeclaration, GenericMap>(
                               start, new GenericMap( module, module.Cache.GetGenericParameterArray( start.GenericParameters.Count, GenericParameterKind.Type ) ) ) );

            while ( queue.Count > 0 )
            {
                KeyValuePair<TypeDefDeclaration, GenericMap> current = queue.Dequeue();
                TypeDefDeclaration type = current.Key;
                GenericMap map = current.Value;

                if ( !seen.Add( type ) )
                {
                    continue;
                }

                foreach ( MethodDefDeclaration candidate in type.Methods.GetByName( methodName ) )
                {
                    bool matches = bySignature
                        ? MethodSignature.Equals( new MethodSignature( candidate ).MapGenericArguments( map ), methodSignature, bindingOptions )
                        : predicate( candidate );

                    if ( matches )
                    {
                        return new GenericMethodReference( candidate, map );
                    }
                }

                Enqueue( queue, type.BaseType, map );

                foreach ( InterfaceImplementationDeclaration implementation in type.InterfaceImplementations )
                {
                    Enqueue( queue, implementation.ImplementedInterface, map );
                }
            }

            return null;
        }

        /// <summary>
        /// Queues a parent type (base type or interface) of a type bound by <paramref name="map"/>.
        /// </summary>
        private static void Enqueue( Queue<KeyValuePair<TypeDefDeclaration, GenericMap>> queue, ITypeSignature parent, GenericMap map )
        {
            if ( parent == null )
            {
                return;
            }

            ITypeSignature boundParent = parent.MapGenericArguments( map ).GetNakedType( TypeNakingOptions.IgnoreModifiers );
            TypeDefDeclaration definition = boundParent.GetTypeDefinition( BindingOptions.DontThrowException );
            if ( definition == null )
            {
                return;
            }

            GenericMap parentMap = boundParent is GenericTypeInstanceTypeSignature instance
                ? new GenericMap( map.Module, instance.GenericArguments )
                : new GenericMap( map.Module, null );

            queue.Enqueue( new KeyValuePair<TypeDefDeclaration, GenericMap>( definition, parentMap ) );
        }
    }
}
