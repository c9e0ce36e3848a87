/*
 * Handles methods that keep one to eight parameters, using a typed Arguments<...> class with one
 * field per parameter, named Arg0, Arg1, and so on. Create turns each parameter type into a
 * generic argument, picks the open class by arity, and instantiates both the class and its
 * constructor with the same generic map. EmitCreateArguments constructs the object, stores it
 * through StoreArguments, then copies each non-out parameter into its field. Value loads, address
 * loads and by-ref stores act on the field named by the index. They reach the arguments object
 * through EmitLoadArguments.
 */
using System;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    partial class ArgumentsWriter
    {
        /// <summary>
        /// An <see cref="ArgumentsWriter"/> for methods with 1 to 8 parameters.
        /// </summary>
        private class GenericArgumentsWriter : ArgumentsWriter
        {
            public static GenericArgumentsWriter Create( ILocalStorageProvider localStorageProvider, IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters)
            {
                ModuleDeclaration module = methodSignature.Module;
                // For example, 5 parameters with 1 ignored first and 1 ignored last gives 3, which
                // selects Arguments<,,>.
                int parameterCount = methodSignature.ParameterCount - ignoredFirstParameters - ignoredLastParameters;
                ITypeSignature[] genericArguments = new ITypeSignature[parameterCount];

                for ( int i = 0; i < genericArguments.Length; i++ )
                {
                    ITypeSignature argType = methodSignature.GetParameterType(i + ignoredFirstParameters);

                    // A ref or out parameter contributes its element type, so ref int becomes int.
                    if (argType.BelongsToClassification(TypeClassifications.ManagedPointer))
                    {
                        PointerTypeSignature pointerTypeSignature = (PointerTypeSignature) argType.GetNakedType( TypeNakingOptions.IgnoreAll);
                        argType = pointerTypeSignature.ElementType;
                    }

                    // This check runs after the unwrapping above, so a native pointer, whether
                    // plain or behind a ref, is represented as IntPtr.
                    if ( argType.BelongsToClassification( TypeClassifications.NativePointer))
                    {
                        argType = module.Cache.GetIntrinsic( IntrinsicType.IntPtr );
                    }

                    genericArguments[i] = argType;
                }

                ITypeSignature argumentsOpenTypeSig;

                switch ( parameterCount )
                {
                    case 1:
                        argumentsOpenTypeSig = module.Cache.GetType( typeof( Arguments<> ) );
                        break;

                    case 2:
                        argumentsOpenTypeSig = module.Cache.GetType( typeof( Arguments<,> ) );
                        break;

                    case 3:
                        argumentsOpenTypeSig = module.Cache.GetType( typeof( Arguments<,,> ) );
                        break;

                    case 4:
                        argumentsOpenTypeSig = module.Cache.GetType( typeof( Arguments<,,,> ) );
                        break;

                    case 5:
                        argumentsOpenTypeSig = module.Cache.GetType( typeof( Arguments<,,,,> ) );
                        break;

                    case 6:
                        argumentsOpenTypeSig = module.Cache.GetType( typeof( Arguments<,,,,,> ) );
                        break;

                    case 7:
                        argumentsOpenTypeSig = module.Cache.GetType( typeof( Arguments<,,,,,,> ) );
                        break;

                    case 8:
                        argumentsOpenTypeSig = module.Cache.GetType( typeof( Arguments<,,,,,,,> ) );
                        break;

                    // GetArgumentsWriter sends counts of zero and above eight to the other
                    // writers, so any other count here is an assertion failure.
                    default:
                        throw new AssertionFailedException();
                }

                // This pattern here is more efficient than using the static method GenericMap.CreateGenericMap, as the GenericMap instance is used only once.
                GenericMap genericMap = new GenericMap( module, genericArguments, null );

                // The map built from genericArguments instantiates the open class here and its
                // constructor below, so the type and the constructor agree.
                GenericArgumentsWriter writer = new GenericArgumentsWriter( localStorageProvider, (TypeSpecDeclaration) ((IGenericTypeDefinition) argumentsOpenTypeSig).GetGenericInstance( genericMap ), parameterCount, ignoredFirstParameters );

                // The constructor is looked up on the open class and then instantiated;
                // EmitCreatesArray emits newobj on it.
                writer.arrayConstructor = ((IMethod) module.FindMethod( (INamedType) argumentsOpenTypeSig, ".ctor", 0 )).GetGenericMethod().GetGenericInstance(genericMap);
                // Kept so EmitCreateArguments can instantiate the Arg field references with the
                // same generic arguments.
                writer.genericParameters = genericArguments;

                return writer;   
                }


            private readonly TypeSpecDeclaration argumentsTypeSpec;
            private IMethod arrayConstructor;
            private ITypeSignature[] genericParameters;

            private GenericArgumentsWriter( ILocalStorageProvider localStorageProvider, TypeSpecDeclaration argumentsTypeSpec, int parameterCount, int ignoredFirstParameters )
                : base( localStorageProvider, argumentsTypeSpec, parameterCount, ignoredFirstParameters )
            {
                this.argumentsTypeSpec = argumentsTypeSpec;
            }

            /// <summary>
            /// Each argument is a field, which ldflda can address, so address loads are supported
            /// here.
            /// </summary>
            public override bool CanLoadArgumentAddress { get { return true; } }
            
            
            public override void EmitCreateArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
            {
                // Creation is only allowed before any load mode is set.
                if ( this.loadArgumentsKind != LoadArgumentsMode.None )
                    throw new InvalidOperationException();

                ModuleDeclaration module = instructionWriter.MethodBody.Module;

                // Create the object.
                this.StoreArguments( instructionWriter, this.EmitCreatesArray );

                for ( int i = 0; i < this.parameterCount; i++ )
                {
                    // j indexes the full method signature while i names the field; with one
                    // ignored first parameter, for example, field Arg0 receives method parameter
                    // 1.
                    int j = i + this.ignoredFirstParameters;

                    if (methodMappingWriter.MethodMapping.MethodMappingInformation.IsOutParameter(j))
                    {
                        // An out parameter cannot be assigned from the provider.
                        continue;
                    }

                    // Get the field.
                    IField fieldInfo =
                        module.FindField( this.argumentsTypeSpec.GetTypeDefinition(),
                                          String.Format( "Arg{0}", i ) ).GetGenericInstance(
                                              new GenericMap( module, this.genericParameters, null ) );

                    // Push the object on the stack.
                    this.EmitLoadArguments( instructionWriter );

                    // Push the value on the stack.
                    methodMappingWriter.EmitLoadArgument( i + this.ignoredFirstParameters, instructionWriter );

                    // Store the value to the field.
                    instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, fieldInfo );
                }
            }


            /// <summary>
            /// The index is used directly as the field number, without adding
            /// ignoredFirstParameters.
            /// </summary>
            public override void EmitStoreByRefArgument( int index, InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction )
            {
                ModuleDeclaration module = instructionWriter.MethodBody.Module;

                // Get the field definition.
                IField fieldInfo = this.argumentsTypeSpec.FieldRefs.GetField( string.Format( "Arg{0}", index ), module.Cache.GetGenericParameter( index, GenericParameterKind.Type ), BindingOptions.Default );

                // stfld needs the arguments object first and the value from loadValueAction on top
                // of it.
                this.EmitLoadArguments( instructionWriter );

                loadValueAction( instructionWriter );

                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, fieldInfo );
            }

            /// <summary>
            /// Shared by value and address loads. It pushes the arguments object, then resolves
            /// field Arg{index} on the instantiated type, declared with the index-th generic type
            /// parameter as its type. The given opcode, ldfld or ldflda, is then applied to it.
            /// </summary>
            private void EmitLoadArgumentCore( int index, InstructionWriter instructionWriter, OpCodeNumber opCode )
            {
                ModuleDeclaration module = instructionWriter.MethodBody.Module;

                this.EmitLoadArguments( instructionWriter );

                IField fieldInfo = this.argumentsTypeSpec.FieldRefs.GetField( "Arg" + index.ToString(),
                                                                              module.Cache.GetGenericParameter( index,
                                                                                                                GenericParameterKind.Type ),
                                                                              BindingOptions.Default );

                instructionWriter.EmitInstructionField( opCode, fieldInfo );

            }

            

            public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
            {
                EmitLoadArgumentCore( index, instructionWriter, OpCodeNumber.Ldfld);
            }

            public override void EmitLoadArgumentAddress( int index, InstructionWriter instructionWriter )
            {
                EmitLoadArgumentCore( index, instructionWriter, OpCodeNumber.Ldflda );
            }

            /// <summary>
            /// Used by StoreArguments as the producer of the value to store: it pushes a new
            /// instance built by the constructor instantiated in Create.
            /// </summary>
            private void EmitCreatesArray( InstructionWriter instructionWriter )
            {
                instructionWriter.EmitInstructionMethod( OpCodeNumber.Newobj, this.arrayConstructor );
            }
        }
    }
}
