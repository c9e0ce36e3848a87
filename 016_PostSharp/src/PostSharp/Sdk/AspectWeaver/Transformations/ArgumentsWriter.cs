using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations.CallerInstructionSequenceProviders;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Utilities;


namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Abstract class for transforming references to method arguments.
    /// </summary>
    public abstract partial class ArgumentsWriter
    {
        /// <summary>
        /// Delegate specified as the <see cref="LoadArgumentsAction"/> property.
        /// </summary>
        private Action<InstructionWriter> loadArgumentsAction;

        /// <summary>
        /// Determines how to implement references to <c>arguments</c> (<see cref="MethodExecutionArgs"/>, <see cref="LocationInterceptionArgs"/>, 
        /// <see cref="ClassTemplateTypeInitializationArgs"/>) from the template,
        /// i.e. whether they are loaded with a delegate or from a variable.
        /// </summary>
        private LoadArgumentsMode loadArgumentsKind;

        /// <summary>
        /// Number of real method parameters.
        /// </summary>
        protected readonly int parameterCount;

        /// <summary>
        /// Number of parameters that are not part of the arguments object.
        /// </summary>
        protected readonly int ignoredFirstParameters;

        /// <summary>
        /// Storage provider, or <b>null</b>.
        /// </summary>
        private ILocalStorageProvider localStorageProvider;

        /// <summary>
        /// Type of the <c>arguments</c> object.
        /// </summary>
        private ITypeSignature argumentsType;

        /// <summary>
        /// Local variable where the arguments object is kept.
        /// </summary>
        private ILocalStorage cacheStorage;

        /// <summary>
        /// Emits a sequence of instructions that create the <see cref="Arguments"/> object.
        /// </summary>
        /// <param name="methodMappingWriter">A <see cref="MethodMappingWriter"/> to use for emitting load argument instructions.</param>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        public abstract void EmitCreateArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter );

        /// <summary>
        /// Emits a sequence of instructions that store a parameter from an <c>out</c> or <c>ref</c> argument (the argument
        /// is taken from the value on top of the execution evaluation stack).
        /// </summary>
        /// <param name="index">Parameter index in method signature, excluding the <c>this</c> parameter.
        /// However, when the <see cref="ArgumentsWriter"/> was constructed with the <paramref name="ignoredFirstParameters"/>,
        /// the index is offset by the number of ignored first parameters.</param>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        /// <param name="loadValueAction">The delegate to the instructions that load the value for the store.</param>
        /// <remarks>Use the <see cref="MethodMappingWriter.EmitStoreByRefArgument(int,Action{InstructionWriter},InstructionWriter)"/> method instead.</remarks>
        public abstract void EmitStoreByRefArgument( int index, InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction );

        /// <summary>
        /// Emits a sequence of instructions that load the value of an argument.
        /// </summary>
        /// <param name="index">Parameter index in method signature, excluding the <c>this</c> parameter.
        /// However, when the <see cref="ArgumentsWriter"/> was constructed with the <paramref name="ignoredFirstParameters"/>,
        /// the index is offset by the number of ignored first parameters.</param>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        public abstract void EmitLoadArgument( int index, InstructionWriter instructionWriter );

        /// <summary>
        /// Initializes a new instance of the <see cref="ArgumentsWriter"/> class.
        /// </summary>
        /// <param name="localStorageProvider">Local storage provider, or <b>null</b>.</param>
        /// <param name="argumentsTypeSpec">Type of the <c>Arguments</c> class.</param>
        /// <param name="parameterCount">Number of parameters explicitly implemented by the <paramref name="argumentsTypeSpec"/> type.</param>
        /// <param name="ignoredFirstParameters">Number of first relevant method parameters that should be given an index of zero.</param>
        private ArgumentsWriter( ILocalStorageProvider localStorageProvider, ITypeSignature argumentsTypeSpec, int parameterCount, int ignoredFirstParameters )
        {
            this.LocalStorageProvider = localStorageProvider;
            this.ArgumentsType = argumentsTypeSpec;
            this.parameterCount = parameterCount;
            this.ignoredFirstParameters = ignoredFirstParameters;
        }

        /// <summary>
        /// Gets the <see cref="ILocalStorageProvider"/> used to create <see cref="CacheStorage"/>, or <b>null</b> if none is used.
        /// </summary>
        public ILocalStorageProvider LocalStorageProvider
        {
            get
            {
                return this.localStorageProvider;
            }
            private set
            {
                this.localStorageProvider = value;
            }
        }

        /// <summary>
        /// Gets the type of the <c>Arguments</c> object held by this <see cref="ArgumentsWriter"/>.
        /// </summary>
        public ITypeSignature ArgumentsType
        {
            get
            {
                return this.argumentsType;
            }
            private set
            {
                this.argumentsType = value;
            }
        }

        /// <summary>
        /// Gets the local variable used by the current <see cref="ArgumentsWriter"/> to store
        /// method arguments.
        /// </summary>
        [Obsolete]
        public LocalVariableSymbol CacheVariable
        {
            get { return LocalVariableStorage.GetLocalVariable( this.CacheStorage ); }
        }

        /// <summary>
        /// Gets the <see cref="ILocalStorage"/> where the <see cref="Arguments"/> object is stored (or <b>null</b>
        /// if such cache storage has not been defined).
        /// </summary>
        public ILocalStorage CacheStorage
        {
            get
            {
                return this.cacheStorage;
            }
            private set
            {
                this.cacheStorage = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the argument writer supports reference loads
        /// (<see cref="EmitLoadArgumentAddress"/>).
        /// </summary>
        public virtual bool CanLoadArgumentAddress { get { return false; } }

        /// <summary>
        /// Emits the instructions that load the <c>Arguments</c> object.
        /// </summary>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        public void EmitLoadArguments( InstructionWriter instructionWriter )
        {
            switch ( this.loadArgumentsKind )
            {
                case LoadArgumentsMode.None:
                    throw new InvalidOperationException();

                case LoadArgumentsMode.Action:
                    this.loadArgumentsAction( instructionWriter );
                    return;

                case LoadArgumentsMode.Cache:
                    this.CacheStorage.EmitLoad( instructionWriter );
                    return;

                case LoadArgumentsMode.Variable:
                    // If the value is supposed to be cached, then we emit a local variable and cache it.
                    this.StoreArguments( instructionWriter,
                        iw =>
                            {
                                this.loadArgumentsAction( instructionWriter );
                                instructionWriter.EmitInstructionType( OpCodeNumber.Castclass, this.ArgumentsType );
                            } );
                    this.CacheStorage.EmitLoad( instructionWriter );
                    return;

                default:
                    throw new AssertionFailedException();
            }
        }

        /// <summary>
        /// Emits instructions to store an argument of type <c>ref</c> on the evaluation stack to 
        /// the argument buffer.
        /// </summary>
        /// <param name="index">Parameter index in method signature, including the <c>this</c> parameter.</param>
        /// <param name="methodMappingWriter">The <see cref="MethodMappingWriter"/> that knows how to write a value
        /// </param>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        public void EmitStoreByRefArgument( int index, MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
        {
            this.EmitStoreByRefArgument( index, instructionWriter,
                                         ( iw ) => methodMappingWriter.EmitLoadArgument( index, iw ) );
        }

        /// <summary>
        /// Emits instructions to return a reference to the argument.
        /// </summary>
        /// <param name="index">Parameter index in method signature, excluding the <c>this</c> parameter.</param>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        public virtual void EmitLoadArgumentAddress( int index, InstructionWriter instructionWriter ) { throw new NotSupportedException(); }

        /// <summary>
        /// Emits a sequence of instructions that store all parameters from a set of <c>ref</c> arguments.
        /// </summary>
        /// <param name="methodMappingWriter">The <see cref="MethodMappingWriter"/> that knows how to write a value
        /// of type <c>ref</c>.</param>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        public void EmitStoreByRefArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
        {
            for ( int i = 0; i < this.parameterCount; i++ )
            {
                ITypeSignature type = methodMappingWriter.MethodMapping.MethodSignature.GetParameterType( i + this.ignoredFirstParameters );

                if ( type.BelongsToClassification( TypeClassifications.ManagedPointer ) )
                {
                    int index = i;
                    methodMappingWriter.EmitStoreByRefArgument( i + this.ignoredFirstParameters, iw => this.EmitLoadArgument( index, iw ), instructionWriter );
                }
            }
        }


        /// <summary>
        /// Returns an <see cref="ArgumentsWriter"/> for the specified <see cref="MethodMapping"/>.
        /// </summary>
        /// <param name="methodMapping">A <see cref="MethodMapping"/>.</param>
        /// <returns>An <see cref="ArgumentsWriter"/>.</returns>
        internal static ArgumentsWriter CreateForMapping( MethodMapping methodMapping )
        {
            return new EmptyArgumentsWriter( methodMapping, methodMapping.Module );
        }

        /// <summary>
        /// Returns an <see cref="ArgumentsWriter"/> for the specified <see cref="MethodMapping"/>.
        /// </summary>
        /// <param name="methodMapping">A <see cref="MethodMapping"/>.</param>
        /// <param name="methodSignature">A <see cref="IMethodSignature"/>.</param>
        /// <returns>An <see cref="ArgumentsWriter"/>.</returns>
        public static ArgumentsWriter GetArgumentsWriter( MethodMapping methodMapping, IMethodSignature methodSignature )
        {
            return GetArgumentsWriter( methodMapping, methodSignature, 0, 0 );
        }

        /// <summary>
        /// Returns an <see cref="ArgumentsWriter"/> for the specified <see cref="IMethodSignature"/>.
        /// </summary>
        /// <param name="methodSignature">A <see cref="IMethodSignature"/>.</param>
        /// <returns>An <see cref="ArgumentsWriter"/>.</returns>
        public static ArgumentsWriter GetArgumentsWriter( IMethodSignature methodSignature )
        {
            return GetArgumentsWriter( methodSignature, 0, 0 );
        }

        /// <summary>
        /// Returns an <see cref="ArgumentsWriter"/> for the specified <see cref="IMethodSignature"/>.
        /// </summary>
        /// <param name="methodSignature">A <see cref="IMethodSignature"/>.</param>
        /// <param name="ignoredFirstParameters">Number of parameters in the <paramref name="methodSignature"/>, starting at index 0, that should not be added to the
        /// <c>Arguments</c> object.</param>
        /// <param name="ignoredLastParameters">Number of parameters in the <paramref name="methodSignature"/>, up to the last one, that should not be added to the
        /// <c>Arguments</c> object.</param>
        /// <returns>An <see cref="ArgumentsWriter"/>.</returns>
        public static ArgumentsWriter GetArgumentsWriter( IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters )
        {
            return GetArgumentsWriter( LocalVariableStorageProvider.GetInstance(), methodSignature, ignoredFirstParameters, ignoredLastParameters );
        }

        /// <summary>
        /// Gets an <see cref="ArgumentsWriter"/> for a specified <see cref="MethodMapping"/>. 
        /// </summary>
        /// <param name="methodMapping"></param>
        /// <param name="ignoredFirstParameters">Number of parameters in the <paramref name="methodMapping"/>, starting at index 0, that should not be added to the
        /// <c>Arguments</c> object.</param>
        /// <param name="ignoredLastParameters">Number of parameters in the <paramref name="methodMapping"/>, up to the last one, that should not be added to the
        /// <c>Arguments</c> object.</param>
        /// <returns>An <see cref="ArgumentsWriter"/>.</returns>
        public static ArgumentsWriter GetArgumentsWriter( MethodMapping methodMapping, int ignoredFirstParameters = 0, int ignoredLastParameters = 0 )
        {
            return GetArgumentsWriter( methodMapping, methodMapping.MethodSignature, ignoredFirstParameters, ignoredLastParameters );
        }

        /// <summary>
        /// Gets an <see cref="ArgumentsWriter"/> for a specified method signature.
        /// </summary>
        /// <param name="localStorageProvider">The project used to reserve storage for the local variable.</param>
        /// <param name="methodSignature">The method for which a <see cref="ArgumentsWriter"/> needs to be obtained.</param>
        /// <param name="ignoredFirstParameters">Number of parameters in the <paramref name="methodSignature"/>, starting at index 0, that should not be added to the
        /// <c>Arguments</c> object.</param>
        /// <param name="ignoredLastParameters">Number of parameters in the <paramref name="methodSignature"/>, up to the last one, that should not be added to the
        /// <c>Arguments</c> object.</param>
        /// <returns>An <see cref="ArgumentsWriter"/>.</returns>
        public static ArgumentsWriter GetArgumentsWriter( ILocalStorageProvider localStorageProvider, IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters )
        {
            int parameterCount = methodSignature.ParameterCount - ignoredFirstParameters - ignoredLastParameters;

            if ( parameterCount == 0 )
            {
                return new EmptyArgumentsWriter( localStorageProvider, methodSignature.Module );
            }
            else if ( parameterCount <= 8 )
            {
                return GenericArgumentsWriter.Create( localStorageProvider, methodSignature, ignoredFirstParameters, ignoredLastParameters );
            }
            else
            {
                return new ArrayArgumentsWriter( localStorageProvider, methodSignature, ignoredFirstParameters, ignoredLastParameters );
            }

        }

        /// <summary>
        /// Clones the current <see cref="ArgumentsWriter"/>.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// The new instance is not initialized.
        /// </remarks>
        public ArgumentsWriter Clone()
        {
            ArgumentsWriter clone = (ArgumentsWriter) this.MemberwiseClone();
            return clone;
        }

        /// <summary>
        /// Clones the current <see cref="ArgumentsWriter"/>.
        /// </summary>
        /// <param name="reset">If <b>true</b>, the new instance is reset.</param>
        /// <returns></returns>
        public ArgumentsWriter Clone( bool reset )
        {
            ArgumentsWriter clone = this.Clone();
            if ( reset ) clone.Reset();
            return clone;
        }

        /// <summary>
        /// Gets a value indicating whether the method <see cref="SetLoadArgumentsAction"/> or <see cref="SetLoadArgumentsFromVariable(LocalVariableSymbol)"/>
        /// was previously invoked on this instance.
        /// </summary>
        public bool HasLoadArgumentsAction { get { return this.loadArgumentsKind != LoadArgumentsMode.None; } }

        /// <summary>
        /// Configures the current <see cref="ArgumentsWriter"/> so that the <c>arguments</c> object
        /// are accessed with a given variable.
        /// </summary>
        /// <param name="variable">The variable to use as references to method <c>arguments</c> (such as <c>eventArgs</c>).</param>
        [Obsolete]
        public void SetLoadArgumentsFromVariable( LocalVariableSymbol variable )
        {
            this.SetLoadArgumentsFromVariable( LocalVariableStorage.CreateStorage( variable ) );
        }

        /// <summary>
        /// Configures the current <see cref="ArgumentsWriter"/> so that the <c>arguments</c> object
        /// are accessed as a variable using a given <see cref="ILocalStorage"/>.
        /// </summary>
        /// <param name="variable">The local storage that will be used to store the <see cref="Arguments"/> object.</param>
        public void SetLoadArgumentsFromVariable( ILocalStorage variable )
        {
            this.CacheStorage = variable;
            this.loadArgumentsAction = null;
            this.loadArgumentsKind = LoadArgumentsMode.Cache;
        }

        /// <summary>
        /// Configures the current <see cref="ArgumentsWriter"/> so that the <c>arguments</c> object
        /// are accessed from a given delegate.
        /// </summary>
        /// <param name="loadArgumentsAction">The delegate to be invoked when <c>arguments</c> need to 
        /// be accessed.</param>
        /// <param name="sourceType">Type of the object returned by the <paramref name="loadArgumentsAction"/>.</param>
        /// <remarks>
        /// <para>If the object returned by <c>loadArgumentsAction</c> is of the exact <c>arguments</c> type, then
        /// we will use it directly. If it is anything else, then we store it in a variable and we cast it.</para>
        /// </remarks>
        public void SetLoadArgumentsAction( Action<InstructionWriter> loadArgumentsAction, ITypeSignature sourceType )
        {
            this.loadArgumentsAction = loadArgumentsAction;

            if ( sourceType.IsAssignableTo( this.ArgumentsType ) )
            {
                // The object returned by the action is an instance of the expected Arguments class so we can use it directly.
                this.loadArgumentsKind = LoadArgumentsMode.Action;
            }
            else
            {
                // The object returned by the action is of some other type, so we have to cast it.
                this.loadArgumentsKind = LoadArgumentsMode.Variable;
            }
        }

        /// <summary>
        /// Forget the variable defined by <see cref="SetLoadArgumentsAction"/> or <see cref="SetLoadArgumentsFromVariable(LocalVariableSymbol)"/>.
        /// </summary>
        public virtual void Reset()
        {
            this.loadArgumentsKind = LoadArgumentsMode.None;
            this.loadArgumentsAction = null;
            this.CacheStorage = null;
        }

        /// <summary>
        /// Emits the instructions that store the <c>Arguments</c> object to the cache storage,
        /// defining that storage first if it does not exist yet.
        /// </summary>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        /// <param name="storeAction">The delegate that emits the instructions producing the value to store.</param>
        private void StoreArguments( InstructionWriter instructionWriter, Action<InstructionWriter> storeAction )
        {
            if ( this.CacheStorage == null )
            {
                InstructionBlock block = instructionWriter.CurrentInstructionSequence.ParentInstructionBlock;

                if ( this.LocalStorageProvider != null )
                {
                    this.CacheStorage = this.LocalStorageProvider.DefineLocalStorage(
                        this.ArgumentsType, block, DebuggerSpecialNames.ArgsSpecialName, true );
                }
                else
                {
                    this.CacheStorage = LocalVariableStorage.CreateStorage( block.DefineLocalVariable( this.ArgumentsType, DebuggerSpecialNames.ArgsSpecialName ) );
                }
            }

            this.CacheStorage.EmitStore( instructionWriter, storeAction );
            this.loadArgumentsAction = null;
            this.loadArgumentsKind = LoadArgumentsMode.Cache;
        }
    }
}
