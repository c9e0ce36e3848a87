/*
 * Lets the weaver treat System.ValueTuple signatures, including nested ones, as flat tuples: it
 * counts elements, finds an element's type, emits IL that loads an element from a tuple on the
 * stack, and finds a parameter's TupleElementNamesAttribute. Positions past the seventh are
 * reached by recursing into the eighth generic argument (Rest) with the index reduced by 7.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using System;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    internal static class ValueTupleHelper
    {
        /// <summary>
        /// Returns 0 for any type that is not a generic ValueTuple instance; for example, an
        /// eight-argument tuple whose Rest has 3 arguments gives 7 + 3 = 10.
        /// </summary>
        public static int GetTupleSize( this ITypeSignature type )
        {
            var nakedType = type.GetNakedType( TypeNakingOptions.IgnoreManagedPointers ) as GenericTypeInstanceTypeSignature;

            if ( nakedType == null )
                return 0;

            if ( !nakedType.GenericDefinition.Name.StartsWith( "System.ValueTuple`", StringComparison.OrdinalIgnoreCase ) )
                return 0;

            var arity = nakedType.GenericArguments.Count;

            if ( arity < 8 )
                return arity;
            else
                return 7 + GetTupleSize( nakedType.GenericArguments[7] );
        }

        /// <summary>
        /// Expects a ValueTuple instance and an index below its GetTupleSize; otherwise the cast or
        /// indexer throws. Index 9 reads argument 2 of Rest.
        /// </summary>
        public static ITypeSignature GetTupleItemType( ITypeSignature tupleType, int index )
        {
            var nakedType = (GenericTypeInstanceTypeSignature) tupleType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );

            if ( index < 7 )
                return nakedType.GenericArguments[index];
            else
                return GetTupleItemType( nakedType.GenericArguments[7], index - 7 );
        }

        /// <summary>
        /// Positions 0 to 6 map to Item1 through Item7, and 7 maps to Rest.
        /// </summary>
        private static readonly string[] fieldNames = new[] { "Item1", "Item2", "Item3", "Item4", "Item5", "Item6", "Item7", "Rest" };

        /// <summary>
        /// Finds the field on the generic definition, then translates it into the type's module and
        /// binds it to the type's generic context, so the reference points at the instantiated
        /// tuple.
        /// </summary>
        private static IField GetValueField( ITypeSignature type, int index )
            => ( (GenericTypeInstanceTypeSignature) type.GetNakedType( TypeNakingOptions.IgnoreManagedPointers ) ).GenericDefinition.GetTypeDefinition()
                                                                                          .Fields.GetByName( fieldNames[index] )
                                                                                          .TranslateField( type.Module ).GetGenericInstance(
                                                                                              type.GetGenericContext() );

        /// <summary>
        /// Emits a load of the i-th item of a tuple. The top of the stack is expected to contain the tuple instance. After the operation, it contains the value.
        /// </summary>
        public static void EmitLoadValue( InstructionWriter writer, ITypeSignature type, int index )
        {
            if ( index < 7 )
            {
                // We directly read one field of the ValueTuple type (in Item1...Item7).
                var itemField = GetValueField( type, index );

                writer.EmitInstructionField( OpCodeNumber.Ldfld, itemField );
                return;
            }

            var rawType = (GenericTypeInstanceTypeSignature) type.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );

            var restField = GetValueField( type, 7 );

            // Ldflda pushes Rest's address rather than a copy, so the recursive Ldfld reads the
            // nested struct in place.
            writer.EmitInstructionField( OpCodeNumber.Ldflda, restField );

            EmitLoadValue( writer, rawType.GenericArguments[7], index - 7 );
        }

        public static CustomAttributeDeclaration GetTupleElementNamesAttribute( ParameterDeclaration parameter )
        {
            foreach ( var customAttribute in parameter.CustomAttributes )
            {
                // Matches on the full type name only, and the first match wins.
                if ( customAttribute.Constructor.DeclaringType.Name == "System.Runtime.CompilerServices.TupleElementNamesAttribute" )
                    return customAttribute;
            }

            return null;
        }
    }
}
