using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.CodeModel;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using ExceptionHelper = PostSharp.Sdk.Utilities.ExceptionHelper;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Provides helper methods concerning generic types and methos.
    /// </summary>
    public static class GenericHelper
    {
        /// <summary>
        /// Determines, using reflection, whether a <see cref="MemberInfo"/> is a generic instance.
        /// </summary>
        /// <param name="type">Object to check.</param>
        /// <returns><b>true</b> if <paramref name="type"/> is a generic instance, otherwise <b>false.</b></returns>
        internal static bool IsGenericInstance( MemberInfo member )
        {
            if ( member is Type )
            {
                return IsGenericInstance( (Type) member );
            }

            if ( member is MethodBase )
            {
                return IsGenericInstance( (MethodBase) member );
            }

            return IsGenericInstance( member.DeclaringType );
        }

        /// <summary>
        /// Determines, using reflection, whether a <see cref="FieldInfo"/> is a generic instance.
        /// </summary>
        /// <param name="type">Object to check.</param>
        /// <returns><b>true</b> if <paramref name="type"/> is a generic instance, otherwise <b>false.</b></returns>
        internal static bool IsGenericInstance( FieldInfo field )
        {
            return IsGenericInstance( field.DeclaringType );
        }

        /// <summary>
        /// Determines, using reflection, whether a <see cref="PropertyInfo"/> is a generic instance.
        /// </summary>
        /// <param name="type">Object to check.</param>
        /// <returns><b>true</b> if <paramref name="type"/> is a generic instance, otherwise <b>false.</b></returns>
        internal static bool IsGenericInstance( PropertyInfo property )
        {
            return IsGenericInstance( property.DeclaringType );
        }

        /// <summary>
        /// Determines, using reflection, whether a <see cref="PropertyInfo"/> is a generic instance.
        /// </summary>
        /// <param name="type">Object to check.</param>
        /// <returns><b>true</b> if <paramref name="type"/> is a generic instance, otherwise <b>false.</b></returns>
        internal static bool IsGenericInstance( EventInfo @event )
        {
            return IsGenericInstance( @event.DeclaringType );
        }

        /// <summary>
        /// Determines, using reflection, whether a <see cref="Type"/> is a generic instance.
        /// </summary>
        /// <param name="type">Object to check.</param>
        /// <returns><b>true</b> if <paramref name="type"/> is a generic instance, otherwise <b>false.</b></returns>
        internal static bool IsGenericInstance( Type type )
        {
            if ( type.HasElementType )
            {
                type = type.GetElementType();
            }

            return type.IsGenericType && !type.IsGenericTypeDefinition;
        }

        /// <summary>
        /// Gets the default generic binding options when a generic reflection element is being bound.
        /// </summary>

        /// <param name="member">Reflection element being queried.</param>
        /// <returns>Default binding options corresponding to the parameter.</returns>
        internal static BindingOptions GetDefaultBindingOptions( MemberInfo member )
        {
            // If member is not a generic instance, default binding options are binding options of a generic definition.
            if ( !IsGenericInstance( member ) )
            {
                return BindingOptions.RequireGenericDefinition;
            }
            else
            {
                return BindingOptions.RequireGenericInstance;
            }
        }

        /// <summary>
        /// Gets the default generic binding options when a generic reflection element is being bound.
        /// </summary>
        /// <param name="method">Reflection element being queried.</param>
        /// <returns>Default binding options corresponding to the parameter.</returns>
        internal static BindingOptions GetDefaultBindingOptions( MethodBase method )
        {
            // If member is a generic instance, default binding options are binding options of a full generic instance.
            if ( method.IsGenericMethod && !method.IsGenericMethodDefinition )
            {
                return BindingOptions.RequireGenericInstance;
            }

            // If declaring type is a generic instance, default binding options are binding options of a half generic instance.
            if ( IsGenericInstance( method.DeclaringType ) )
            {
                return BindingOptions.RequireHalfGenericInstance;
            }

            return BindingOptions.RequireGenericDefinition;
        }

        /// <summary>
        /// Gets the default generic binding options when a generic model element is being bound.
        /// </summary>
        /// <param name="method">Model element being queried.</param>
        /// <returns>Default binding options corresponding to the parameter.</returns>
        internal static BindingOptions GetDefaultBindingOptions( IMethod method )
        {
            // If member is a generic instance, default binding options are binding options of a full generic instance.
            if ( method.IsGenericInstance )
            {
                return BindingOptions.RequireGenericInstance;
            }

            // If declaring type is a generic instance, default binding options are binding options of a half generic instance.
            if ( method.DeclaringType.IsGenericInstance )
            {
                return BindingOptions.RequireHalfGenericInstance;
            }

            return BindingOptions.RequireGenericDefinition;
        }

        /// <summary>
        /// Determines whether a method is a generic instance, using reflection.
        /// </summary>
        /// <param name="method">Method to check.</param>
        /// <returns><b>true</b> if the member is a generic instance, otherwise <b>false</b>.</returns>
        private static bool IsGenericInstance( MethodBase method )
        {
            // If member is a generic instance, default binding options are binding options of a full generic instance.
            if ( method.IsGenericMethod && !method.IsGenericMethodDefinition )
            {
                return true;
            }

            // If declaring type is a generic instance, default binding options are binding options of a half generic instance.
            return IsGenericInstance( method.DeclaringType );
        }

        /// <summary>
        /// Gets the generic canonical instance of a generic-type definition, i.e. the generic instance parameterized
        /// by its own <see cref="GenericParameterDeclaration"/>s.
        /// </summary>
        /// <param name="type">A generic type definition.</param>
        /// <returns>The generic canonical instance.</returns>
        public static IType GetCanonicalGenericInstance( this IGenericTypeDefinition type )
        {
            if ( type.IsGenericDefinition )
            {
                return type.Module.TypeSpecs.GetBySignature(
                              new GenericTypeInstanceTypeSignature(
                                  type,
                                  type.Module.Cache.GetGenericParameterArray( type.GenericParameterCount, GenericParameterKind.Type ) ),
                              true );
            }
            else
            {
                return type;
            }
        }

        /// <summary>
        /// Gets the generic canonical instance of a generic method definition, i.e. the generic instance parameterized
        /// by its own <see cref="GenericParameterDeclaration"/>s.
        /// </summary>
        /// <param name="method">A generic method definition.</param>
        /// <returns>The generic canonical instance.</returns>
        public static IMethod GetCanonicalGenericInstance( this IGenericMethodDefinition method )
        {
            IMethod retValue;

            ModuleDeclaration module = method.Module;

            if ( method.IsGenericDefinition || method.DeclaringType.IsGenericDefinition )
            {
                IGenericMethodDefinition genericMethod;
                if ( method.DeclaringType.IsGenericDefinition )
                {
                    // Create a generic instance of the type
                    IType type = module.TypeSpecs.GetBySignature(
                        new GenericTypeInstanceTypeSignature(
                            (INamedType) method.DeclaringType,
                            module.Cache.GetGenericParameterArray( ( (IGenericDefinition) method.DeclaringType ).GenericParameterCount,
                                                                     GenericParameterKind.Type ) ),
                        true );

                    genericMethod = (IGenericMethodDefinition) type.Methods.GetMethod( method.Name, method, BindingOptions.Default );
                }
                else
                {
                    genericMethod = method;
                }

                if ( method.IsGenericDefinition )
                {
                    retValue = genericMethod.MethodSpecs.GetGenericInstance(
                        module.Cache.GetGenericParameterArray( ( (IGenericDefinition) method ).GenericParameterCount, GenericParameterKind.Method ),
                        true );
                }
                else
                {
                    retValue = genericMethod;
                }
            }
            else
            {
                retValue = method;
            }
            return retValue;
        }

        /// <summary>
        /// Gets a generic instance of a generic method definition.
        /// </summary>
        /// <param name="method">A method, generalizing the returned element.</param>
        /// <param name="genericArguments">The arguments </param>
        /// <returns></returns>
        public static IMethod GetGenericInstance( this IGenericMethodDefinition method, GenericMap genericArguments )
        {
            IMethod retValue;

            ModuleDeclaration module = method.Module;

            if ( method.IsGenericDefinition || method.DeclaringType.IsGenericDefinition )
            {
                IGenericMethodDefinition genericMethod;
                if ( method.DeclaringType.IsGenericDefinition )
                {
                    // Create a generic instance of the type
                    IType type = module.TypeSpecs.GetBySignature(
                        new GenericTypeInstanceTypeSignature(
                            (INamedType) method.DeclaringType,
                            genericArguments.GetGenericTypeParameters() ),
                        true );

                    genericMethod = (IGenericMethodDefinition) type.Methods.GetMethod( method.Name, method, BindingOptions.Default );
                }
                else
                {
                    genericMethod = method;
                }

                if ( method.IsGenericDefinition )
                {
                    retValue = genericMethod.MethodSpecs.GetGenericInstance( genericArguments.GetGenericMethodParameters(), true );
                }
                else
                {
                    retValue = genericMethod;
                }
            }
            else
            {
                retValue = method;
            }
            return retValue;
        }

        /// <summary>
        /// Gets the generic canonical instance of a field of a generic type definition, i.e. the field of the generic instance parameterized
        /// by its own <see cref="GenericParameterDeclaration"/>s.
        /// </summary>
        /// <param name="field">A field.</param>
        /// <returns>The generic canonical instance.</returns>
        public static IField GetCanonicalGenericInstance( this FieldDefDeclaration field )
        {
            // I don't imagine of a situation where we would not need the same semantics as for methods. 
            // If an uripolution is encoutered, then we can improvise a new logic.

            ModuleDeclaration module = field.Module;

            if ( field.DeclaringType.IsGenericDefinition )
            {
                // Create a generic instance of the type
                TypeSpecDeclaration type = module.TypeSpecs.GetBySignature(
                    new GenericTypeInstanceTypeSignature(
                        field.DeclaringType,
                        field.Module.Cache.GetGenericParameterArray( field.DeclaringType.GenericParameters.Count, GenericParameterKind.Type ) ),
                    true );

                return type.FieldRefs.GetField( field.Name, field.FieldType, BindingOptions.Default );
            }
            return field;
        }


        /// <summary>
        /// Gets the kind of brackets to use to enclose generic type arguments or parameters.
        /// </summary>
        /// <param name="options">Configuration of reflection name generation.</param>
        /// <param name="opening">Return the opening bracket.</param>
        /// <param name="closing">Return the closing bracket.</param>
        internal static void GetGenericBrackets( ReflectionNameOptions options, out char opening, out char closing )
        {
            switch ( options & ReflectionNameOptions.GenericBracketsMask )
            {
                case ReflectionNameOptions.None:
                    opening = '<';
                    closing = '>';
                    break;
                case ReflectionNameOptions.CurlGenericBrackets:
                    opening = '{';
                    closing = '}';
                    break;
                case ReflectionNameOptions.SquareGenericBrackets:
                    opening = '[';
                    closing = ']';
                    break;
                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException( options & ReflectionNameOptions.GenericBracketsMask, "options" );
            }
        }


        /// <summary>
        /// Gets the specified generic instance of the current <see cref="GenericTypeDefinitionDeclaration"/>. If this
        /// generic definition is not open or closed, return the current object.
        /// </summary>
        /// <param name="genericArguments">List of arguments of the specified generic instance, or <b>null</b>. This list can contain
        /// open generic type parameters.</param>
        /// <returns>The specified generic type instance.</returns>
        internal static IType GetTypeGenericInstance( IGenericTypeDefinition type, IList<ITypeSignature> genericArguments )
        {
            if ( type.IsGenericDefinition )
            {
                GenericTypeInstanceTypeSignature spec = new GenericTypeInstanceTypeSignature( type, genericArguments );
                return type.Module.TypeSpecs.GetBySignature( spec, true );
            }
            else
            {
                return type;
            }
        }

        /// <summary>
        /// Gets the matching generic method instance.
        /// </summary>
        /// <param name="method">A definition (<see cref="IMethod.IsGenericDefinition"/> must be <b>true</b>).</param>
        /// <param name="genericMap">The generic map being used.</param>
        /// <returns>The generic method instance matching the <see cref="GenericMap"/>.</returns>
        internal static IMethod GetMethodGenericInstance( IGenericMethodDefinition method, GenericMap genericMap )
        {
            if ( method.DeclaringType.IsGenericDefinition )
            {
                // Create a generic instance of the type.
                TypeSpecDeclaration type =
                    (TypeSpecDeclaration) ( (IGenericTypeDefinition) method.DeclaringType ).GetGenericInstance( genericMap );

                // Get the method in the generic instance.
                MethodRefDeclaration genericMethod = (MethodRefDeclaration)
                                                      type.MethodRefs.GetMethod( method.Name, method, BindingOptions.Default );

                // Create a generic instance of the method.
                if ( method.IsGenericDefinition )
                {
                    return genericMethod.MethodSpecs.GetGenericInstance( genericMap.GetGenericMethodParameters(), true );
                }
                else
                {
                    // But it can completely be without any open generic parameter.
                    return genericMethod;
                }
            }
            else
            {
                // Create a generic instance of the method.
                if ( method.IsGenericDefinition )
                {
                    return method.MethodSpecs.GetGenericInstance( genericMap.GetGenericMethodParameters(), true );
                }
                else
                {
                    // But it can completely be without any open generic parameter.
                    return method;
                }
            }
        }

        /// <summary>
        /// Gets the matching generic field instance.
        /// </summary>
        /// <param name="field">A field, possibly of a generic type definition.</param>
        /// <param name="genericMap">The generic map being used.</param>
        /// <returns>The generic field instance matching the <see cref="GenericMap"/>.</returns>
        internal static IField GetFieldGenericInstance( IField field, GenericMap genericMap )
        {
            if ( field.DeclaringType.IsGenericDefinition )
            {
                // Create a generic instance of the type.
                TypeSpecDeclaration type =
                    (TypeSpecDeclaration) ( (IGenericTypeDefinition) field.DeclaringType ).GetGenericInstance( genericMap );

                // Get the field in the generic instance.
                IField genericField = type.FieldRefs.GetField( field.Name, field.FieldType, BindingOptions.Default );

                IndexGenericInstancesTask.AddReference( field.GetFieldDefinition(), (MetadataDeclaration) genericField );

                return genericField;
            }
            else
            {
                // But it can completely be without any open generic parameter.
                return field;
            }
        }

        /// <summary>
        /// Emits the instructions required to load all generic method arguments in an array.
        /// </summary>
        /// <param name="method">The method for which all generic arguments are loaded.</param>
        /// <param name="writer">The writer used to emit the code.</param>
        internal static void MakeArrayOfGenericMethodArguments( MethodDefDeclaration method, InstructionWriter writer )
        {
            int n = method.GenericParameters.Count;
            if ( n == 0 )
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
            }
            else
            {
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, n );
                writer.EmitInstructionType( OpCodeNumber.Newarr, method.Module.Cache.GetType( typeof(Type) ) );
                for ( int i = 0; i < n; i++ )
                {
                    writer.EmitInstruction( OpCodeNumber.Dup );
                    writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, i );
                    writer.EmitInstructionType( OpCodeNumber.Ldtoken, method.GenericParameters[i] );
                    writer.EmitInstructionMethod( OpCodeNumber.Call,
                                                  method.Module.Cache.GetItem( method.Module.Cache.TypeGetTypeFromHandle ) );
                    writer.EmitInstruction( OpCodeNumber.Stelem_Ref );
                }
            }
        }

        /// <summary>
        /// Emits the instructions required to load all generic type arguments in an array.
        /// </summary>
        /// <param name="type">The type for which all generic arguments are loaded.</param>
        /// <param name="writer">The writer used to emit the code.</param>
        internal static void MakeArrayOfGenericTypeArguments( TypeDefDeclaration type, InstructionWriter writer )
        {
            ModuleDeclaration module = type.Module;
            int n = type.GenericParameters.Count;
            if ( n == 0 )
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
            }
            else
            {
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, n );
                writer.EmitInstructionType( OpCodeNumber.Newarr, module.Cache.GetType( typeof(Type) ) );
                for ( int i = 0; i < n; i++ )
                {
                    writer.EmitInstruction( OpCodeNumber.Dup );
                    writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, i );
                    writer.EmitInstructionType( OpCodeNumber.Ldtoken, type.GenericParameters[i] );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, module.Cache.GetItem( module.Cache.TypeGetTypeFromHandle ) );
                    writer.EmitInstruction( OpCodeNumber.Stelem_Ref );
                }
            }
        }
    }
}
