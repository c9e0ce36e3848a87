/*
 * Maps custom modifier types, found by full reflection name, to specialized wrapper signatures.
 * The static table pairs the names of IsVolatile, InAttribute and UnmanagedType with constructors
 * for the volatile, in-parameter and unmanaged-constraint wrappers. TryGetTypeSignature looks a
 * modifier up there, and the extension methods test for the In modifier or add it to a signature.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    internal static class WellKnownCustomModifiers
    {
        private static readonly Dictionary<string, TypeSignatureConstructor> typeSignatureConstructors;


        static WellKnownCustomModifiers()
        {
            typeSignatureConstructors = new Dictionary<string, TypeSignatureConstructor>();
            typeSignatureConstructors.Add( typeof( IsVolatile ).FullName,
                                        (m, t) => new VolatileFieldTypeSignature( m, t ) );
            typeSignatureConstructors.Add( typeof( System.Runtime.InteropServices.InAttribute ).FullName,
                                        (m, t) => new InParameterTypeSignature( m, t ) );
            typeSignatureConstructors.Add( typeof(System.Runtime.InteropServices.UnmanagedType).FullName ,
                            (m, t) => new UnmanagedConstraintTypeSignature(m,t) );
        }


        private delegate CustomModifierTypeSignature TypeSignatureConstructor( CustomModifier customModifier,
                                                                              ITypeSignature innerType );


        public static bool TryGetTypeSignature( CustomModifier customModifier, ITypeSignature innerType,
                                                out CustomModifierTypeSignature typeSignature )
        {
            TypeSignatureConstructor c;
            // The lookup uses only the modifier type's reflection name, so required and optional
            // modifiers of the same type get the same wrapper, and any name missing from the table
            // yields false with a null signature.
            if ( typeSignatureConstructors.TryGetValue( customModifier.Type.GetReflectionName(), out c ) )
            {
                typeSignature = c( customModifier, innerType );
                return true;
            }
            else
            {
                typeSignature = null;
                return false;
            }
        }


        public static bool HasInParameterCustomModifier( this ITypeSignature typeSignature )
        {
            // Only the object itself is tested, so an In wrapper nested beneath another modifier
            // wrapper is not detected.
            return typeSignature is InParameterTypeSignature;
        }


        public static CustomModifierTypeSignature AddInParameterCustomModifier( this ITypeSignature typeSignature )
        {
            ModuleDeclaration module = typeSignature.Module;

            // The InAttribute type is resolved in the wrapped signature's own module, and the
            // modifier is marked required, making it a modreq.
            ITypeSignature customModifierType =
                module.Cache.GetType( typeof(  System.Runtime.InteropServices.InAttribute ) );
            CustomModifier customModifier = new CustomModifier( true, customModifierType );

            return new InParameterTypeSignature( customModifier, typeSignature );
        }
    }
}
