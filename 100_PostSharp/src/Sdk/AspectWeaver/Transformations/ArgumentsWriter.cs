/*
 * Emits IL that packs a woven method's parameters into an arguments object and then reads or
 * writes single values in it. A factory picks a nested implementation from the parameter count
 * left after trimming ignored leading and trailing parameters. Zero uses the static Empty
 * instance, one to eight use a generic type with one typed field per parameter, and more use an
 * array-backed type. The base class tracks how the arguments object is put on the stack: not set,
 * by delegate, by delegate plus cast, or from a cached local. Creating the object, or loading it
 * through a cast, stores it in that cached local so later loads reuse it. A load action must exist
 * before single values are stored or loaded, and Reset and Clone let one configured writer serve
 * several emission sites.
 */
using System;
using System.Globalization;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Base of the three nested implementations; its constructor is private, so only they can
    /// derive from it.
    /// </summary>
    public abstract class ArgumentsWriter
    {
        /// <summary>
        /// Emits the IL that pushes the arguments object; used only while the kind is
        /// InvokeDelegate or InvokeDelegateCast, and cleared once the object is cached.
        /// </summary>
        private Action<InstructionWriter> loadArgumentsActionDelegate;
        private LoadArgumentsActionKind loadArgumentsActionKind;
        /// <summary>
        /// Number of parameters this writer handles, i.e. the signature's count minus the ignored
        /// leading and trailing ones.
        /// </summary>
        private protected readonly int parameterCount;
        /// <summary>
        /// Offset added to a writer index to reach the signature position, e.g. with 1 ignored,
        /// writer index 0 is signature parameter 1.
        /// </summary>
        private protected readonly int ignoredFirstParameters;

        public abstract void EmitCreateArguments(MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter);
        public abstract void EmitStoreArgument( int index, InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction );
        public abstract void EmitLoadArgument( int index, InstructionWriter instructionWriter );


        private ArgumentsWriter( ILocalStorageProvider localStorageProvider, ITypeSignature argumentsTypeSpec, int parameterCount, int ignoredFirstParameters )
        {
            this.LocalStorageProvider = localStorageProvider;
            this.ArgumentsType = argumentsTypeSpec;
            this.parameterCount = parameterCount;
            this.ignoredFirstParameters = ignoredFirstParameters;
        }


        public ILocalStorageProvider LocalStorageProvider { get; private set; }
        public ITypeSignature ArgumentsType { get; private set; }
        /// <summary>
        /// Stays null until StoreAsLocalVariable defines a local or SetLoadArgumentsFromVariable
        /// supplies one.
        /// </summary>
        public ILocalStorage CacheStorage { get; private set; }

        /// <summary>
        /// Only the generic implementation returns true, since its values live in fields whose
        /// address can be taken.
        /// </summary>
        public virtual bool CanLoadArgumentAddress => false;




        /// <summary>
        /// Pushes the arguments object on the stack according to the current load kind.
        /// </summary>
        public void EmitLoadArguments( InstructionWriter instructionWriter )
        {
            switch (this.loadArgumentsActionKind)
            {
                case LoadArgumentsActionKind.None:
                    // No load action is configured yet; EmitCreateArguments or one of the Set
                    // methods must run first.
                    throw new InvalidOperationException();
                    
            
                case LoadArgumentsActionKind.InvokeDelegate:
                    this.loadArgumentsActionDelegate(instructionWriter);
                    break;

                case LoadArgumentsActionKind.InvokeDelegateCast:
                    // The first call runs the delegate, casts to ArgumentsType and stores the
                    // result in the cached local, which switches the kind to LoadCacheVariable, so
                    // the delegate and cast are emitted only once.
                    this.StoreAsLocalVariable(instructionWriter, w =>
                    {
                        this.loadArgumentsActionDelegate(instructionWriter);
                        instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.ArgumentsType);
                    });
                    // StoreAsLocalVariable leaves nothing on the stack, so the cached value is
                    // loaded again here.
                    this.CacheStorage.EmitLoad(instructionWriter);
                    break;

                case LoadArgumentsActionKind.LoadCacheVariable:
                    this.CacheStorage.EmitLoad(instructionWriter);
                    break;

                default:
                    throw new AssertionFailedException();

            }
        }


        /// <summary>
        /// Stores the method's own parameter: the value is produced by the method mapping's
        /// EmitLoadArgument with the same index.
        /// </summary>
        public void EmitStoreArgument( int index, MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
        {

            this.EmitStoreArgument(index, instructionWriter,
                writer => { methodMappingWriter.EmitLoadArgument(index, writer); });
        }

        /// <summary>
        /// Only writers that report CanLoadArgumentAddress override this.
        /// </summary>
        public virtual void EmitLoadArgumentAddress( int index, InstructionWriter instructionWriter )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies values back out of the arguments object into the method's output parameters, as
        /// chosen by IsOutputParameter, through the mapping's by-ref store.
        /// </summary>
        public void EmitRestoreOutputArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
        {
            // Store in-out and output arguments,
            for (int i = 0; i < this.parameterCount; i++)
            {
                // The kind is looked up at the signature position, so the ignored leading
                // parameters are skipped.
                ParameterKind kind = methodMappingWriter.MethodMapping.MethodMappingInformation.GetParameterKind(i + this.ignoredFirstParameters);
                if (kind.IsOutputParameter())
                {
                    // Each lambda captures its own copy of the index rather than the shared loop
                    // variable.
                    int index = i;
                    methodMappingWriter.EmitStoreByRefArgument(i + this.ignoredFirstParameters,
                        writer => { this.EmitLoadArgument(index, writer); }, instructionWriter);
                }
            }
        }


        /// <summary>
        /// Builds a parameterless writer that uses the method mapping as its local storage
        /// provider.
        /// </summary>
        internal static ArgumentsWriter GetZeroArgumentsWriter( MethodMapping methodMapping )
        {
            return new ParameterlessImpl(methodMapping, methodMapping.Module);
        }

        public static ArgumentsWriter GetArgumentsWriter( MethodMapping methodMapping, IMethodSignature methodSignature )
        {
            // Treats every parameter of the signature as handled, ignoring none.
            return GetArgumentsWriter((ILocalStorageProvider) methodMapping, methodSignature, 0, 0);
        }

        public static ArgumentsWriter GetArgumentsWriter( IMethodSignature methodSignature )
        {
            return GetArgumentsWriter(methodSignature, 0, 0);
        }




        public static ArgumentsWriter GetArgumentsWriter( IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters )
        {
            // Without a method mapping, locals come from the shared LocalVariableStorageProvider.
            return GetArgumentsWriter(LocalVariableStorageProvider.GetInstance(), methodSignature, ignoredFirstParameters, ignoredLastParameters);
        }


        public static ArgumentsWriter GetArgumentsWriter( MethodMapping methodMapping, int ignoredFirstParameters = 0, int ignoredLastParameters = 0 )
        {
            return GetArgumentsWriter((ILocalStorageProvider) methodMapping, methodMapping.MethodSignature, ignoredFirstParameters, ignoredLastParameters);
        }


        /// <summary>
        /// Picks the implementation by remaining parameter count, e.g. 3 parameters with 1 ignored
        /// first gives 2, so Arguments with two type arguments; 10 parameters with none ignored
        /// gives ArrayImpl.
        /// </summary>
        public static ArgumentsWriter GetArgumentsWriter( ILocalStorageProvider localStorageProvider, IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters )
        {
            int parameterCount = methodSignature.ParameterCount - ignoredFirstParameters - ignoredLastParameters;


            if ( parameterCount == 0 )
            {
                return new ParameterlessImpl(localStorageProvider, methodSignature.Module);
            }
            else if ( parameterCount <= 8 )
            {
                return GenericImpl.CreateInstance(localStorageProvider, methodSignature, ignoredFirstParameters, ignoredLastParameters);
            }
            else
            {
                return new ArrayImpl(localStorageProvider, methodSignature, ignoredFirstParameters, ignoredLastParameters);
            }
        }


        /// <summary>
        /// Creates a new instance of the current object, sharing the loading actions.
        /// </summary>
        public ArgumentsWriter Clone()
        {
            // MemberwiseClone is shallow, so the clone starts with the same delegate, load kind,
            // CacheStorage and subclass fields.
            ArgumentsWriter clone = (ArgumentsWriter) this.MemberwiseClone();
            return clone;
        }

        public ArgumentsWriter Clone(bool reset)
        {
            ArgumentsWriter clone = this.Clone();

            if (reset)
            {
                // Clears the load action on the clone only; CacheStorage is not touched by Reset,
                // so the clone keeps pointing at the same local.
                clone.Reset();
            }

            return clone;
        }

     
        public bool HasLoadArgumentsAction
        {
            get { return this.loadArgumentsActionKind != LoadArgumentsActionKind.None; }
        }

        /// <summary>
        /// Later loads just emit a load of this variable; the delegate is dropped.
        /// </summary>
        public void SetLoadArgumentsFromVariable( ILocalStorage variable )
        {
            this.CacheStorage = variable;
            this.loadArgumentsActionDelegate = null;
            this.loadArgumentsActionKind = LoadArgumentsActionKind.LoadCacheVariable;
        }

        /// <summary>
        /// If sourceType is not assignable to ArgumentsType, the kind records that a castclass is
        /// needed, and the first load caches the cast result.
        /// </summary>
        public void SetLoadArgumentsAction( Action<InstructionWriter> loadArgumentsAction, ITypeSignature sourceType )
        {
            this.loadArgumentsActionDelegate = loadArgumentsAction;
            if (sourceType.IsAssignableTo(this.ArgumentsType))
            {
                this.loadArgumentsActionKind = LoadArgumentsActionKind.InvokeDelegate;
            }
            else
            {
                this.loadArgumentsActionKind = LoadArgumentsActionKind.InvokeDelegateCast;
            }
        }

        /// <summary>
        /// Subclasses extend this to drop their own per-site state; CacheStorage is kept.
        /// </summary>
        public virtual void Reset()
        {
            this.loadArgumentsActionKind = LoadArgumentsActionKind.None;
            this.loadArgumentsActionDelegate = null;
        }

        /// <summary>
        /// How EmitLoadArguments pushes the arguments object.
        /// </summary>
        enum LoadArgumentsActionKind
        {
            None,
            InvokeDelegate,
            LoadCacheVariable,
            InvokeDelegateCast,
        }

        /// <summary>
        /// Stores the value from loadValueAction into the cached local and switches later loads to
        /// that local.
        /// </summary>
        private void StoreAsLocalVariable( InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction )
        {
            // The local is defined once, in the parent block of the current sequence, and reused
            // by later stores, including after Reset.
            if ( this.CacheStorage == null)
            {
                InstructionBlock instructionBlock = instructionWriter.CurrentInstructionSequence.ParentInstructionBlock;

                // With a provider, the local comes from DefineLocalStorage; otherwise a plain
                // local variable is defined in the block and wrapped.
                if ( this.LocalStorageProvider != null)
                {
                    this.CacheStorage = LocalStorageProvider.DefineLocalStorage(
                        this.ArgumentsType,
                        instructionBlock,
                        DebuggerSpecialNames.GetArgsVariableName(instructionWriter.MethodBody.Domain),
                        true);
                }
                else
                {
                    this.CacheStorage = LocalVariableStorage.Convert(instructionBlock.DefineLocalVariable(this.ArgumentsType, DebuggerSpecialNames.GetArgsVariableName(instructionWriter.MethodBody.Domain)));
                }
            }

            this.CacheStorage.EmitStore(instructionWriter, loadValueAction);

            // From here on every load reads the local, so the delegate is no longer needed.
            this.loadArgumentsActionDelegate = null;
            this.loadArgumentsActionKind = LoadArgumentsActionKind.LoadCacheVariable;
        }


        /// <summary>
        /// Writer for methods with no handled parameters; its arguments object is the static Empty
        /// field.
        /// </summary>
        private class ParameterlessImpl : ArgumentsWriter
        {
            public ParameterlessImpl( ILocalStorageProvider localStorageProvider, ModuleDeclaration module )
                : base(localStorageProvider, module.Cache.GetType(typeof(Aspects.Arguments)), 0, 0)
            {
            }

            public override void EmitCreateArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
            {
                // Creating is allowed only before any load action is set, or after Reset.
                if ( this.loadArgumentsActionKind != LoadArgumentsActionKind.None )
                {
                    throw new InvalidOperationException();
                }

                // Looks up Arguments in the method body's module so the Empty field reference is
                // valid there.
                INamedType argumentsType = (INamedType)instructionWriter.MethodBody.Module.FindType(typeof(Aspects.Arguments));
                ModuleDeclaration module = instructionWriter.MethodBody.Module;
                IField emptyField = module.FindField(argumentsType, "Empty");

                StoreAsLocalVariable(instructionWriter, writer => writer.EmitInstructionField(OpCodeNumber.Ldsfld, emptyField));
            }

            /// <summary>
            /// There are no parameters to store or load.
            /// </summary>
            public override void EmitStoreArgument( int index, InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction )
            {
                throw new NotSupportedException();
            }

            public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Writer for more than eight parameters; values are boxed into an object array wrapped by
        /// ArgumentsArray.
        /// </summary>
        private class ArrayImpl : ArgumentsWriter
        {
            /// <summary>
            /// Local holding the object array inside the arguments object, so single stores and
            /// loads index it directly; null until created or fetched.
            /// </summary>
            private LocalVariableSymbol arrayVariable;
            private readonly IMethodSignature methodSignature;

            public ArrayImpl( ILocalStorageProvider localStorageProvider, IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters )
                : base( localStorageProvider, 
                        methodSignature.Module.Cache.GetType(typeof(Aspects.Internals.ArgumentsArray)), 
                        methodSignature.ParameterCount - ignoredFirstParameters - ignoredLastParameters, 
                        ignoredFirstParameters )
            {
                this.methodSignature = methodSignature;
            }

            private void CreateArrayVariable(InstructionWriter instructionWriter)
            {
                // The local is short-lived and typed as an array of object.
                this.arrayVariable = instructionWriter.CurrentInstructionSequence.ParentInstructionBlock.DefineLocalVariable(
                    new ArrayTypeSignature(instructionWriter.MethodBody.Module.Cache.GetIntrinsic(IntrinsicType.Object)),
                    DebuggerSpecialNames.GetVariableSpecialName(instructionWriter.MethodBody.Domain, "array", DebuggerSpecialVariableKind.ShortLived));
            }


            /// <summary>
            /// Stack trace: count, newarr object; per parameter dup, index, value, box, stelem.ref,
            /// which leaves the array; then dup, stloc to the array local, newobj ArgumentsArray,
            /// whose result StoreAsLocalVariable caches.
            /// </summary>
            public override void EmitCreateArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
            {
                if ( this.loadArgumentsActionKind != LoadArgumentsActionKind.None )
                {
                    // Creating is allowed only before any load action is set, or after Reset.
                    throw new InvalidOperationException();
                }

                ModuleDeclaration module = instructionWriter.MethodBody.Module;
            
                this.StoreAsLocalVariable(instructionWriter, writer =>
                {
                    INamedType argumentsType = (INamedType) module.Cache.GetType(typeof(Aspects.Internals.ArgumentsArray));
                    IMethod constructor = module.FindMethod(argumentsType, ".ctor");

                    // Store all arguments into an array.
                    writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, this.parameterCount);
                    writer.EmitInstructionType(OpCodeNumber.Newarr, module.Cache.GetIntrinsic(IntrinsicType.Object));
                    for (int i = 0; i < this.parameterCount; i++)
                    {
                        writer.EmitInstruction(OpCodeNumber.Dup);
                        writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, i);
                        methodMappingWriter.EmitLoadArgument(i + this.ignoredFirstParameters, writer);
                        // Converts to object using the parameter type with managed pointers
                        // removed, so by-ref parameters use their element type.
                        writer.EmitConvertToObject(methodMappingWriter.MethodMapping.MethodSignature.GetParameterType(i + this.ignoredFirstParameters).GetNakedType(TypeNakingOptions.IgnoreManagedPointers));
                        writer.EmitInstruction(OpCodeNumber.Stelem_Ref);
                    }

                    // Create the object and store it in a variable
                    this.CreateArrayVariable(writer);
                    // The dup keeps the array on the stack for the constructor after stloc
                    // consumes one copy.
                    writer.EmitInstruction(OpCodeNumber.Dup);
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, this.arrayVariable);
                    writer.EmitInstructionMethod(OpCodeNumber.Newobj, constructor);
                });
            }


            /// <summary>
            /// The index is relative to the handled parameters; the offset is added only to look up
            /// the element type.
            /// </summary>
            public override void EmitStoreArgument( int index, InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction )
            {
                // Makes sure the array local holds the array before it is indexed.
                this.SetArrayVariable(instructionWriter);
                ITypeSignature elementType = this.methodSignature.GetParameterType(index + this.ignoredFirstParameters);
                instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, this.arrayVariable);
                instructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, index);
                loadValueAction(instructionWriter);
                instructionWriter.EmitConvertToObject(elementType.GetNakedType(TypeNakingOptions.IgnoreManagedPointers));
                instructionWriter.EmitInstruction(OpCodeNumber.Stelem_Ref);
            }

            /// <summary>
            /// Reads element index and converts it from object back to the parameter's type, with
            /// managed pointers removed.
            /// </summary>
            public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
            {
                this.SetArrayVariable(instructionWriter);
                instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, this.arrayVariable);
                instructionWriter.EmitInstructionInt32(OpCodeNumber.Ldc_I4, index);
                instructionWriter.EmitInstruction(OpCodeNumber.Ldelem_Ref);
                instructionWriter.EmitConvertFromObject(this.methodSignature.GetParameterType(index + this.ignoredFirstParameters).GetNakedType(TypeNakingOptions.IgnoreManagedPointers));
            }


            /// <summary>
            /// When no array local exists yet, e.g. after Reset or when the object came from a Set
            /// method, emits code here that loads the arguments object, calls the get_Arguments
            /// getter and stores the array in a new local.
            /// </summary>
            private void SetArrayVariable(InstructionWriter writer)
            {
                if (this.arrayVariable == null)
                {
                    ModuleDeclaration module = writer.MethodBody.Module;


                    this.CreateArrayVariable(writer);
                    this.EmitLoadArguments(writer);

                    writer.EmitInstructionMethod(OpCodeNumber.Call, module.FindMethod((INamedType)module.Cache.GetType(typeof(Aspects.Internals.ArgumentsArray)), "get_Arguments") );
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, this.arrayVariable);
                }
            }

            /// <summary>
            /// Clears the array local too, so the next store or load fetches the array again.
            /// </summary>
            public override void Reset()
            {
                base.Reset();
                this.arrayVariable = null;
            }
           
        }

        /// <summary>
        /// Writer for one to eight parameters, using a generic Arguments instance whose fields
        /// Arg0, Arg1 and so on hold typed values.
        /// </summary>
        private class GenericImpl : ArgumentsWriter
        {
            private IMethod argumentsConstructor;
            private readonly TypeSpecDeclaration argumentsTypeSpec;
            /// <summary>
            /// Type arguments of the generic instance, one per handled parameter; reused to
            /// instantiate field references.
            /// </summary>
            private ITypeSignature[] genericParameterTypes;

            /// <summary>
            /// Builds the type arguments from the signature, e.g. (ref int a, string b) gives
            /// Arguments with int and string.
            /// </summary>
            public static GenericImpl CreateInstance( ILocalStorageProvider localStorageProvider, IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters )
            {
                ModuleDeclaration module = methodSignature.Module;

                int parameterCount = methodSignature.ParameterCount - ignoredFirstParameters - ignoredLastParameters;

                ITypeSignature[] genericParameterTypes = new ITypeSignature[parameterCount];

                for (int i = 0; i < genericParameterTypes.Length; i++)
                {
                    ITypeSignature parameterType = methodSignature.GetParameterType(i + ignoredFirstParameters);

                    if ( parameterType.IsByRef() )
                    {
                        // by-reference parameters are stored by their element type.
                        PointerTypeSignature pointerType = (PointerTypeSignature)parameterType.GetNakedType(TypeNakingOptions.IgnoreModifiers);
                        parameterType = pointerType.ElementType;
                    }

                    if (parameterType.IsPointer(false))
                    {
                        // pointers are stored as IntPtr.
                        parameterType = module.Cache.GetIntrinsic(IntrinsicType.IntPtr);
                    }
                    
                    genericParameterTypes[i] = parameterType;
                }

                ITypeSignature argumentsTypeDef;
                // The factory sends only counts 1 to 8 here.
                switch (parameterCount)
                {
                    case 1: argumentsTypeDef = module.Cache.GetType(typeof(Aspects.Internals.Arguments<>)); break;
                    case 2: argumentsTypeDef = module.Cache.GetType(typeof(Aspects.Internals.Arguments<,>)); break;
                    case 3: argumentsTypeDef = module.Cache.GetType(typeof(Aspects.Internals.Arguments<,,>)); break;
                    case 4: argumentsTypeDef = module.Cache.GetType(typeof(Aspects.Internals.Arguments<,,,>)); break;
                    case 5: argumentsTypeDef = module.Cache.GetType(typeof(Aspects.Internals.Arguments<,,,,>)); break;
                    case 6: argumentsTypeDef = module.Cache.GetType(typeof(Aspects.Internals.Arguments<,,,,,>)); break;
                    case 7: argumentsTypeDef = module.Cache.GetType(typeof(Aspects.Internals.Arguments<,,,,,,>)); break;
                    case 8: argumentsTypeDef = module.Cache.GetType(typeof(Aspects.Internals.Arguments<,,,,,,,>)); break;
                    default: throw new AssertionFailedException();
                }

                // Maps the definition's generic parameters to the chosen types, for both the type
                // instance and its constructor.
                GenericMap genericMap = new GenericMap(module, genericParameterTypes, null);

                return new GenericImpl(localStorageProvider, (TypeSpecDeclaration)((IGenericTypeDefinition)argumentsTypeDef).GetGenericInstance(genericMap), parameterCount, ignoredFirstParameters) 
                {
                    // The constructor is taken from the generic definition and instantiated with
                    // the same map as the type.
                    argumentsConstructor = ((IMethod) module.FindMethod((INamedType)argumentsTypeDef, ".ctor", 0)).GetGenericMethod().GetGenericInstance(genericMap), 
                    genericParameterTypes = genericParameterTypes
                };
            }

            private GenericImpl( ILocalStorageProvider localStorageProvider, TypeSpecDeclaration argumentsTypeSpec, int parameterCount, int ignoredFirstParameters )
                : base(localStorageProvider, argumentsTypeSpec, parameterCount, ignoredFirstParameters)
            {
                this.argumentsTypeSpec = argumentsTypeSpec;
            }

            public override bool CanLoadArgumentAddress => true;


            /// <summary>
            /// Emits newobj with nothing pushed before it, caches the new object, then fills one
            /// field per handled parameter.
            /// </summary>
            public override void EmitCreateArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
            {
                // Creating is allowed only before any load action is set, or after Reset.
                if (this.loadArgumentsActionKind != LoadArgumentsActionKind.None)
                {
                    throw new InvalidOperationException();
                }

                ModuleDeclaration module = instructionWriter.MethodBody.Module;

                this.StoreAsLocalVariable(instructionWriter, writer =>
                {
                    writer.EmitInstructionMethod(OpCodeNumber.Newobj, this.argumentsConstructor);
                });

                for (int i = 0; i < this.parameterCount; i++)
                {
                    // Don't copy out parameters.
                    if (methodMappingWriter.MethodMapping.MethodMappingInformation.GetParameterKind(i + this.ignoredFirstParameters) != ParameterKind.ByRefOut)
                    {
                        // The field is found on the generic definition by name Arg followed by the
                        // writer index, then bound to the type arguments.
                        IField field =
                            module.FindField(this.argumentsTypeSpec.GetTypeDefinition(),
                            string.Format(CultureInfo.InvariantCulture, "Arg{0}", i)).GetGenericInstance(
                            new GenericMap(module, this.genericParameterTypes, null));
                        // After the store above the kind is LoadCacheVariable, so this pushes the
                        // cached local.
                        this.EmitLoadArguments(instructionWriter);
                        methodMappingWriter.EmitLoadArgument(i + this.ignoredFirstParameters, instructionWriter);
                        instructionWriter.EmitInstructionField(OpCodeNumber.Stfld, field);
                    }
                }
            }


            /// <summary>
            /// Stores into field Arg with the index, referenced through the type instance with a
            /// generic parameter type; the object, then the value, are pushed before stfld.
            /// </summary>
            public override void EmitStoreArgument( int index, InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction )
            {
                ModuleDeclaration module = instructionWriter.MethodBody.Module;

                IField field = this.argumentsTypeSpec.FieldRefs.GetField(
                    string.Format(CultureInfo.InvariantCulture, "Arg{0}", index),
                    module.Cache.GetGenericParameter(index, GenericParameterKind.Type), BindingOptions.Default);

                this.EmitLoadArguments(instructionWriter);
                loadValueAction(instructionWriter);
                instructionWriter.EmitInstructionField(OpCodeNumber.Stfld, field);
            }

            /// <summary>
            /// Shared body of value and address loads; the opcode chooses ldfld or ldflda, after
            /// the arguments object is pushed.
            /// </summary>
            private void EmitLoadArgumentImpl(int index, InstructionWriter instructionWriter, OpCodeNumber opCode)
            {
                ModuleDeclaration module = instructionWriter.MethodBody.Module;

                this.EmitLoadArguments(instructionWriter);

                IField field = this.argumentsTypeSpec.FieldRefs.GetField(
                        "Arg" + index.ToString(CultureInfo.InvariantCulture),
                        module.Cache.GetGenericParameter(index, GenericParameterKind.Type), BindingOptions.Default);

                instructionWriter.EmitInstructionField(opCode, field);
            }


            /// <summary>
            /// Pushes the stored value of the parameter at this writer index.
            /// </summary>
            public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
            {
                this.EmitLoadArgumentImpl(index, instructionWriter, OpCodeNumber.Ldfld);
            }

            /// <summary>
            /// Pushes the field's address, which CanLoadArgumentAddress advertises for this writer.
            /// </summary>
            public override void EmitLoadArgumentAddress(int index, InstructionWriter instructionWriter)
            {
                this.EmitLoadArgumentImpl(index, instructionWriter, OpCodeNumber.Ldflda);
            }
        }

    }
}
