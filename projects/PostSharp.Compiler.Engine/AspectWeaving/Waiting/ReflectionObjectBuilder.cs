/*
 * Emits IL that loads, at run time, the reflection object of a declaration, so that woven code can
 * hand it to an aspect. Each kind of object has one shared, stateless builder in a static field.
 * GetBuilder picks one by reflection type, and the Dynamic builder picks one by the kind of
 * declaration. Every builder pairs GetRuntimeReflectionObjectType, the type of the field that
 * caches the object, with EmitLoadRuntimeReflectionObject, which leaves that object on the
 * evaluation stack. It gets there either through ldtoken and a runtime handle method, or by a name
 * lookup on the declaring type. IsCacheable tells the caller whether the loaded value may live in
 * one static field.
 */
using System;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Emits the code that loads, at run time, the reflection object of a declaration: a <see cref="System.Type"/>, a
    /// <see cref="System.Reflection.MethodBase"/>, a <see cref="System.Reflection.FieldInfo"/>, an
    /// <see cref="System.Reflection.EventInfo"/>, a <see cref="PostSharp.Reflection.LocationInfo"/> or an
    /// <see cref="System.Reflection.Assembly"/>. Weavers give their aspects the object of the target, in a static field
    /// of the implementation type when it can be cached there (<see cref="ReflectionObjectCache"/>).
    /// </summary>
    public abstract class ReflectionObjectBuilder
    {
        /// <summary>
        /// DeclaredOnly limits the name lookups of GetProperty and GetEvent to members declared on
        /// the type itself, not inherited ones. The flags are pushed as a plain Int32, since at IL
        /// level BindingFlags is an int.
        /// </summary>
        private const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// The builders keep no state, so each kind has one instance that all weavers share.
        /// </summary>
        public static readonly ReflectionObjectBuilder Type = new TypeBuilder();
        public static readonly ReflectionObjectBuilder MethodBase = new MethodBaseBuilder();
        public static readonly ReflectionObjectBuilder FieldInfo = new FieldInfoBuilder();
        public static readonly ReflectionObjectBuilder EventInfo = new EventInfoBuilder();
        public static readonly ReflectionObjectBuilder LocationInfo = new LocationInfoBuilder();
        public static readonly ReflectionObjectBuilder Assembly = new AssemblyBuilder();

        /// <summary>
        /// Chooses the builder by the kind of the declaration.
        /// </summary>
        public static readonly ReflectionObjectBuilder Dynamic = new DynamicBuilder();

        /// <summary>
        /// The type of the reflection object (the type of the field that caches it).
        /// </summary>
        public abstract ITypeSignature GetRuntimeReflectionObjectType( MetadataDeclaration declaration, ModuleDeclaration module );

        /// <summary>
        /// Emits the load of the reflection object of <paramref name="declaration"/>; <paramref name="parentDeclaration"/>,
        /// when given, is the declaring type as seen from the code (a generic instance).
        /// </summary>
        public abstract void EmitLoadRuntimeReflectionObject( MetadataDeclaration declaration, object parentDeclaration, InstructionWriter writer );

        /// <summary>
        /// Whether the object may be kept in a static field of a non-generic type: not when it depends on generic
        /// arguments.
        /// </summary>
        public virtual bool IsCacheable( MetadataDeclaration declaration, object parentDeclaration )
        {
            // A parent signature that carries generic arguments gives a different object per
            // instantiation, so one static field cannot hold it.
            if ( parentDeclaration is ITypeSignature parentType && parentType.ContainsGenericArguments() )
            {
                return false;
            }

            // GetDeclaringType returns a type itself for a type declaration, so a generic type
            // definition is also not cacheable. Example: a method of Foo<T>, or a method M<U> of a
            // plain type, gives false; a plain method of a plain type gives true.
            return !(GetDeclaringType( declaration ) is TypeDefDeclaration { GenericParameters.Count: > 0 }) &&
                   !(declaration is MethodDefDeclaration { GenericParameters.Count: > 0 });
        }

        /// <summary>
        /// The builder of the reflection objects of a reflection type (<see cref="System.Type"/>,
        /// <see cref="System.Reflection.MethodBase"/>, <see cref="System.Reflection.FieldInfo"/>,
        /// <see cref="System.Reflection.EventInfo"/>, <see cref="PostSharp.Reflection.LocationInfo"/>,
        /// <see cref="System.Reflection.Assembly"/>).
        /// </summary>
        public static ReflectionObjectBuilder GetBuilder( System.Type reflectionType )
        {
            // The first matching test wins: MethodInfo and ConstructorInfo both get the MethodBase
            // builder. PropertyInfo and ParameterInfo match none of the tests; they are reached
            // only through LocationInfo.
            if ( typeof(System.Type).IsAssignableFrom( reflectionType ) )
                return Type;

            if ( typeof(System.Reflection.MethodBase).IsAssignableFrom( reflectionType ) )
                return MethodBase;

            if ( typeof(System.Reflection.FieldInfo).IsAssignableFrom( reflectionType ) )
                return FieldInfo;

            if ( typeof(System.Reflection.EventInfo).IsAssignableFrom( reflectionType ) )
                return EventInfo;

            if ( typeof(PostSharp.Reflection.LocationInfo).IsAssignableFrom( reflectionType ) )
                return LocationInfo;

            if ( typeof(System.Reflection.Assembly).IsAssignableFrom( reflectionType ) )
                return Assembly;

            // Any other reflection type cannot be loaded and stops weaving here.
            throw new ReflectionObjectBuilderException( string.Format( "Cannot load reflection objects of type {0} at run time.", reflectionType ) );
        }

        /// <summary>
        /// Emits the load of a reflection object (of the build-time reflection of the module) at run time.
        /// </summary>
        public void EmitLoadRuntimeReflectionObject( object reflectionObject, InstructionWriter writer )
        {
            // The build-time reflection object is mapped to its declaration in the module of the
            // method being written. The token type is not needed. The parent is passed as null, so
            // the declaring type's canonical instance is used.
            if ( !writer.MethodBody.Module.FindDeclaration( reflectionObject, out MetadataDeclaration declaration, out TokenType _ ) )
                throw new ReflectionObjectBuilderException( string.Format( "Cannot find the declaration of {0}.", reflectionObject ) );

            this.EmitLoadRuntimeReflectionObject( declaration, null, writer );
        }

        /// <summary>
        /// A type counts as its own declaring type, which lets the type builder and IsCacheable
        /// share this path.
        /// </summary>
        private static IType GetDeclaringType( MetadataDeclaration declaration )
            => declaration is IType type ? type : declaration.ParentType;

        /// <summary>
        /// The declaring type as the code sees it: the given parent, else the canonical instance of the declaring type (a
        /// type of another module as it is referenced).
        /// </summary>
        private static ITypeSignature GetParentType( MetadataDeclaration declaration, object parentDeclaration )
            => parentDeclaration as ITypeSignature ??
               ( GetDeclaringType( declaration ) is TypeDefDeclaration typeDef ? typeDef.GetCanonicalGenericInstance() : GetDeclaringType( declaration ) );

        /// <summary>
        /// Resolves a build-time MethodBase of the runtime library to an IMethod of this module, so
        /// it can be the operand of a call.
        /// </summary>
        private static IMethod FindMethod( ModuleDeclaration module, MethodBase method ) => module.FindMethod( method, BindingOptions.Default );

        private static void EmitLoadType( ITypeSignature type, InstructionWriter writer )
        {
            ModuleDeclaration module = writer.MethodBody.Module;
            // ldtoken pushes a RuntimeTypeHandle, and GetTypeFromHandle turns it into the Type
            // that stays on the stack.
            writer.EmitInstructionType( OpCodeNumber.Ldtoken, type );
            writer.EmitInstructionMethod( OpCodeNumber.Call, FindMethod( module, typeof(System.Type).GetMethod( nameof(System.Type.GetTypeFromHandle) ) ) );
        }

        /// <summary>
        /// Loads a method as a member of its declaring type (instance): <c>MethodBase.GetMethodFromHandle(method, type)</c>.
        /// </summary>
        private static void EmitLoadMethod( MethodDefDeclaration method, object parentDeclaration, InstructionWriter writer )
        {
            ModuleDeclaration module = writer.MethodBody.Module;
            ITypeSignature parentType = GetParentType( method, parentDeclaration );
            // When the parent is a generic instance, the method is taken as a member of that
            // instance through its generic context, so that the method token and the type handle
            // pushed next name the same closed type.
            IMethod methodInstance = parentType is IType { IsGenericInstance: true } genericParent
                ? method.GetGenericInstance( genericParent.GetGenericContext() )
                : method;

            // Stack order is method handle, then type handle, to match
            // GetMethodFromHandle(RuntimeMethodHandle, RuntimeTypeHandle). That overload takes the
            // declaring type, which lets the runtime resolve members of generic types.
            writer.EmitInstructionMethod( OpCodeNumber.Ldtoken, methodInstance );
            writer.EmitInstructionType( OpCodeNumber.Ldtoken, parentType );
            writer.EmitInstructionMethod( OpCodeNumber.Call,
                                          FindMethod( module, typeof(System.Reflection.MethodBase).GetMethod( nameof(System.Reflection.MethodBase.GetMethodFromHandle),
                                                                                                             new[] { typeof(RuntimeMethodHandle), typeof(RuntimeTypeHandle) } ) ) );
        }

        private static void EmitLoadField( FieldDefDeclaration field, object parentDeclaration, InstructionWriter writer )
        {
            ModuleDeclaration module = writer.MethodBody.Module;
            ITypeSignature parentType = GetParentType( field, parentDeclaration );

            // The field token names the field on its canonical generic instance; the type handle
            // of the parent then tells the runtime which instantiation is meant.
            writer.EmitInstructionField( OpCodeNumber.Ldtoken, field.GetCanonicalGenericInstance() );
            writer.EmitInstructionType( OpCodeNumber.Ldtoken, parentType );
            writer.EmitInstructionMethod( OpCodeNumber.Call,
                                          FindMethod( module, typeof(System.Reflection.FieldInfo).GetMethod( nameof(System.Reflection.FieldInfo.GetFieldFromHandle),
                                                                                                            new[] { typeof(RuntimeFieldHandle), typeof(RuntimeTypeHandle) } ) ) );
        }

        /// <summary>
        /// Loads a member that has no handle (property, event) by name from its declaring type.
        /// </summary>
        private static void EmitLoadTypeAndName( MetadataDeclaration declaration, string name, object parentDeclaration, InstructionWriter writer )
        {
            // Pushes the three leading arguments of Type.GetProperty or Type.GetEvent: the Type as
            // the callvirt target, the name and AllMembers. Callers push the rest and make the
            // call.
            EmitLoadType( GetParentType( declaration, parentDeclaration ), writer );
            writer.EmitInstructionString( OpCodeNumber.Ldstr, name );
            writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) AllMembers );
        }

        private static void EmitLoadProperty( PropertyDeclaration property, object parentDeclaration, InstructionWriter writer )
        {
            ModuleDeclaration module = writer.MethodBody.Module;
            MethodDefDeclaration getter = property.Getter;
            MethodDefDeclaration accessor = getter ?? property.Setter;
            // A getter's parameters are exactly the index parameters. A setter has the same ones
            // plus the value last, hence the minus one. Example: a setter-only indexer this[int i]
            // has a setter with (int i, T value), giving a count of 1.
            int parameterCount = getter != null ? getter.Parameters.Count : accessor.Parameters.Count - 1;

            EmitLoadTypeAndName( property, property.Name, parentDeclaration, writer );

            // GetProperty( name, flags, binder, returnType, parameterTypes, modifiers ): indexers are told apart by their
            // parameters.
            writer.EmitInstruction( OpCodeNumber.Ldnull );
            // Pushes the property type as the returnType argument, which with the parameter types
            // picks one overload among indexers of the same name.
            EmitLoadType( property.PropertyType, writer );
            writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, parameterCount );
            // newarr Type[parameterCount]; for an ordinary property the count is 0 and the empty
            // array means no index parameters.
            writer.EmitInstructionType( OpCodeNumber.Newarr, module.Cache.GetType( typeof(System.Type) ) );
            for ( int i = 0; i < parameterCount; i++ )
            {
                // dup keeps the array reference on the stack, because stelem.ref consumes one copy
                // with the index and the element.
                writer.EmitInstruction( OpCodeNumber.Dup );
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, i );
                // The first parameterCount parameters of the accessor are the index parameters, in
                // order, whether it is the getter or the setter.
                EmitLoadType( accessor.Parameters[i].ParameterType, writer );
                writer.EmitInstruction( OpCodeNumber.Stelem_Ref );
            }

            // null for the ParameterModifier[] argument, the last of the six.
            writer.EmitInstruction( OpCodeNumber.Ldnull );
            writer.EmitInstructionMethod( OpCodeNumber.Callvirt,
                                          FindMethod( module, typeof(System.Type).GetMethod( nameof(System.Type.GetProperty),
                                                                                            new[]
                                                                                            {
                                                                                                typeof(string), typeof(BindingFlags), typeof(Binder),
                                                                                                typeof(System.Type), typeof(System.Type[]), typeof(ParameterModifier[])
                                                                                            } ) ) );
        }

        private static void EmitLoadParameter( ParameterDeclaration parameter, object parentDeclaration, InstructionWriter writer )
        {
            ModuleDeclaration module = writer.MethodBody.Module;
            // The parameter is reached through its method, so the method load, with its generic
            // handling, runs first.
            EmitLoadMethod( parameter.DeclaringMethod, parentDeclaration, writer );

            if ( parameter.IsReturnParameter )
            {
                // GetMethodFromHandle returns MethodBase, but ReturnParameter is declared on
                // MethodInfo, so the value is cast first.
                writer.EmitInstructionType( OpCodeNumber.Castclass, module.Cache.GetType( typeof(MethodInfo) ) );
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, FindMethod( module, typeof(MethodInfo).GetProperty( nameof(MethodInfo.ReturnParameter) ).GetGetMethod() ) );
            }
            else
            {
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, FindMethod( module, typeof(System.Reflection.MethodBase).GetMethod( nameof(System.Reflection.MethodBase.GetParameters) ) ) );
                // The parameter's Ordinal is used directly as the index into GetParameters(), that
                // is as its zero-based position among the declared parameters.
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, parameter.Ordinal );
                writer.EmitInstruction( OpCodeNumber.Ldelem_Ref );
            }
        }

        private sealed class TypeBuilder : ReflectionObjectBuilder
        {
            public override ITypeSignature GetRuntimeReflectionObjectType( MetadataDeclaration declaration, ModuleDeclaration module )
                => module.Cache.GetType( typeof(System.Type) );

            /// <summary>
            /// For a type definition GetParentType yields its canonical generic instance, so a
            /// generic definition is loaded through that instance.
            /// </summary>
            public override void EmitLoadRuntimeReflectionObject( MetadataDeclaration declaration, object parentDeclaration, InstructionWriter writer )
                => EmitLoadType( GetParentType( declaration, parentDeclaration ), writer );
        }

        private sealed class MethodBaseBuilder : ReflectionObjectBuilder
        {
            public override ITypeSignature GetRuntimeReflectionObjectType( MetadataDeclaration declaration, ModuleDeclaration module )
                => module.Cache.GetType( typeof(System.Reflection.MethodBase) );

            public override void EmitLoadRuntimeReflectionObject( MetadataDeclaration declaration, object parentDeclaration, InstructionWriter writer )
            {
                // A method definition goes through EmitLoadMethod, which handles generic parents.
                if ( declaration is MethodDefDeclaration method )
                {
                    EmitLoadMethod( method, parentDeclaration, writer );
                    return;
                }

                // A method reference (the operand of a call): loaded with the type that declares it.
                IMethod reference = (IMethod) declaration;
                writer.EmitInstructionMethod( OpCodeNumber.Ldtoken, reference );
                // A parent given by the caller takes precedence over the type that declares the
                // reference.
                writer.EmitInstructionType( OpCodeNumber.Ldtoken, parentDeclaration as ITypeSignature ?? reference.DeclaringType );
                writer.EmitInstructionMethod( OpCodeNumber.Call,
                                              FindMethod( writer.MethodBody.Module, typeof(System.Reflection.MethodBase).GetMethod( nameof(System.Reflection.MethodBase.GetMethodFromHandle),
                                                                                                                                   new[] { typeof(RuntimeMethodHandle), typeof(RuntimeTypeHandle) } ) ) );
            }
        }

        private sealed class FieldInfoBuilder : ReflectionObjectBuilder
        {
            public override ITypeSignature GetRuntimeReflectionObjectType( MetadataDeclaration declaration, ModuleDeclaration module )
                => module.Cache.GetType( typeof(System.Reflection.FieldInfo) );

            public override void EmitLoadRuntimeReflectionObject( MetadataDeclaration declaration, object parentDeclaration, InstructionWriter writer )
                => EmitLoadField( (FieldDefDeclaration) declaration, parentDeclaration, writer );
        }

        private sealed class EventInfoBuilder : ReflectionObjectBuilder
        {
            public override ITypeSignature GetRuntimeReflectionObjectType( MetadataDeclaration declaration, ModuleDeclaration module )
                => module.Cache.GetType( typeof(System.Reflection.EventInfo) );

            public override void EmitLoadRuntimeReflectionObject( MetadataDeclaration declaration, object parentDeclaration, InstructionWriter writer )
            {
                EventDeclaration @event = (EventDeclaration) declaration;
                EmitLoadTypeAndName( @event, @event.Name, parentDeclaration, writer );
                // Calls GetEvent(string, BindingFlags) on the declaring type, since an event has
                // no runtime handle that can be loaded.
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt,
                                              FindMethod( writer.MethodBody.Module, typeof(System.Type).GetMethod( nameof(System.Type.GetEvent), new[] { typeof(string), typeof(BindingFlags) } ) ) );
            }
        }

        /// <summary>
        /// A field, a property or a parameter as a <see cref="PostSharp.Reflection.LocationInfo"/>.
        /// </summary>
        private sealed class LocationInfoBuilder : ReflectionObjectBuilder
        {
            public override ITypeSignature GetRuntimeReflectionObjectType( MetadataDeclaration declaration, ModuleDeclaration module )
                => module.Cache.GetType( typeof(PostSharp.Reflection.LocationInfo) );

            /// <summary>
            /// Each case leaves one reflection object on the stack and records its type. The Newobj
            /// below then uses the LocationInfo constructor overload that takes exactly that type.
            /// </summary>
            public override void EmitLoadRuntimeReflectionObject( MetadataDeclaration declaration, object parentDeclaration, InstructionWriter writer )
            {
                System.Type reflectionType;
                switch ( declaration )
                {
                    case FieldDefDeclaration field:
                        EmitLoadField( field, parentDeclaration, writer );
                        reflectionType = typeof(System.Reflection.FieldInfo);
                        break;

                    case PropertyDeclaration property:
                        EmitLoadProperty( property, parentDeclaration, writer );
                        reflectionType = typeof(PropertyInfo);
                        break;

                    case ParameterDeclaration parameter:
                        EmitLoadParameter( parameter, parentDeclaration, writer );
                        reflectionType = typeof(ParameterInfo);
                        break;

                    default:
                        // Events, methods, types and other declarations have no LocationInfo form.
                        throw new ReflectionObjectBuilderException( string.Format( "Cannot build a LocationInfo for {0}.", declaration ) );
                }

                writer.EmitInstructionMethod( OpCodeNumber.Newobj,
                                              FindMethod( writer.MethodBody.Module, typeof(PostSharp.Reflection.LocationInfo).GetConstructor( new[] { reflectionType } ) ) );
            }
        }

        private sealed class AssemblyBuilder : ReflectionObjectBuilder
        {
            public override ITypeSignature GetRuntimeReflectionObjectType( MetadataDeclaration declaration, ModuleDeclaration module )
                => module.Cache.GetType( typeof(System.Reflection.Assembly) );

            /// <summary>
            /// A module lives in one assembly whatever its generic arguments, so the base rule on
            /// generics does not apply.
            /// </summary>
            public override bool IsCacheable( MetadataDeclaration declaration, object parentDeclaration ) => true;

            /// <summary>
            /// <c>typeof(&lt;Module&gt;).Assembly</c>: the module type stands for the assembly.
            /// </summary>
            public override void EmitLoadRuntimeReflectionObject( MetadataDeclaration declaration, object parentDeclaration, InstructionWriter writer )
            {
                // The declaration and parent are ignored: the loaded assembly is always the one
                // that contains the method being written.
                ModuleDeclaration module = writer.MethodBody.Module;
                EmitLoadType( module.Types.GetByName( "<Module>" ), writer );
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, FindMethod( module, typeof(System.Type).GetProperty( nameof(System.Type.Assembly) ).GetGetMethod() ) );
            }
        }

        private sealed class DynamicBuilder : ReflectionObjectBuilder
        {
            /// <summary>
            /// Cases are tested in order, with types first. Any declaration that matches none of
            /// them, including method or field references that are not definitions, gets the
            /// assembly builder.
            /// </summary>
            private static ReflectionObjectBuilder GetBuilder( MetadataDeclaration declaration )
                => declaration switch
                {
                    IType => Type,
                    MethodDefDeclaration => MethodBase,
                    FieldDefDeclaration => FieldInfo,
                    EventDeclaration => EventInfo,
                    PropertyDeclaration or ParameterDeclaration => LocationInfo,
                    _ => Assembly
                };

            public override ITypeSignature GetRuntimeReflectionObjectType( MetadataDeclaration declaration, ModuleDeclaration module )
                => GetBuilder( declaration ).GetRuntimeReflectionObjectType( declaration, module );

            /// <summary>
            /// Delegating here lets the assembly builder's override apply, so the cache decision
            /// matches the builder that will emit the load.
            /// </summary>
            public override bool IsCacheable( MetadataDeclaration declaration, object parentDeclaration )
                => GetBuilder( declaration ).IsCacheable( declaration, parentDeclaration );

            public override void EmitLoadRuntimeReflectionObject( MetadataDeclaration declaration, object parentDeclaration, InstructionWriter writer )
                => GetBuilder( declaration ).EmitLoadRuntimeReflectionObject( declaration, parentDeclaration, writer );
        }
    }
}
