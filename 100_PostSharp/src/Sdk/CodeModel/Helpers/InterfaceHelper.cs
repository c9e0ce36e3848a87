/*
 * Collects every interface reachable from a type signature into a set that compares types with
 * TypeComparer. The recursive walk follows each type definition's interface implementations,
 * translating them into the starting module and substituting generic arguments. A signature is
 * added only when its definition is an interface.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    public static class InterfaceHelper
    {
        public static Set<ITypeSignature> GetAllImplementedInterfaces( ITypeSignature type )
        {
            Set<ITypeSignature> interfaces = new Set<ITypeSignature>( 8, TypeComparer.GetInstance() );

            PopulateImplementedInterfaces( type, interfaces );

            return interfaces;
        }


        private static void PopulateImplementedInterfaces( ITypeSignature implementedInterface, Set<ITypeSignature> set )
        {
            TypeDefDeclaration type;
            // Any signature that is not an IType is cast to a generic instance and its generic
            // definition is used; other signature kinds throw InvalidCastException.
            if ( implementedInterface is IType )
                type = ( ( IType ) implementedInterface ).GetTypeDefinition();
            else
                type = ( ( GenericTypeInstanceTypeSignature ) implementedInterface ).GenericDefinition.GetTypeDefinition();


            if ( type.IsInterface() )
            {
                // Returning when the interface is already present keeps shared bases in a diamond
                // hierarchy from being walked twice.
                if ( !set.AddIfAbsent( implementedInterface ) )
                    return;
            }

            foreach ( InterfaceImplementationDeclaration baseImplementation in type.InterfaceImplementations )
            {
                ITypeSignature baseImplementedInterface = baseImplementation.ImplementedInterface;

                // Example: if the definition I<T> implements J<T> and the current signature is
                // I<int>, mapping with I<int>'s generic context turns J<T> into J<int>, which is
                // then walked.
                ITypeSignature translated = baseImplementedInterface.TranslateType( implementedInterface.Module ).
                    MapGenericArguments( implementedInterface.GetGenericContext( GenericContextOptions.None ) );
                PopulateImplementedInterfaces( translated, set );
            }
        }
    }
}
