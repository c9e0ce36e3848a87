/*
 * Describes a compiler-generated state machine behind a public method and weaves code so the state
 * machine carries `this`, the arguments and extra fields. The constructor records the MoveNext
 * method, whether the type is a struct or IDisposable, the async result type and a generic map
 * from the public method to the state machine. FixUp makes the public method store values into
 * state machine fields right after the instance is set up. When a prototype cloning method exists,
 * it also makes that method copy them, and then it wraps Dispose in a guarded try/finally.
 * IntroduceField adds further fields the same way and needs the state machine local that FixUp
 * creates when missing. EmitStateReset writes registered handlers into a sequence that only FixUp
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    public abstract partial class StateMachineInfo : IStateMachineInfo
    {
        /// <summary>
        /// Sequence inside the finally block of the rewritten Dispose method, created by
        /// FixUpDisposeMethod and filled by EmitStateReset; it stays null until FixUp has processed
        /// a disposable state machine.
        /// </summary>
        private InstructionSequence disposeStateResetSequence;
        /// <summary>
        /// Fields added through IntroduceField, keyed by the caller's key. Created on first use, so
        /// readers must treat null as empty; a key is stored at most once because IntroduceField
        /// returns false for a known key.
        /// </summary>
        private IDictionary<string, FieldDefDeclaration> introducedFields;

        public abstract IField StateField { get; }

        public abstract FieldDefDeclaration AsyncMethodBuilderField { get; }

        public abstract IField CurrentValueField { get; }

        // Specifies if the instance that is currently weaved implements the 
        // prototype clone method
        internal abstract bool ImplementsPrototype { get; }

        /// <summary>
        /// Name of the field that holds the public method's `this`; InstanceField looks it up by
        /// this name and FixUp creates a public field with it when the lookup fails.
        /// </summary>
        internal abstract string InstanceFieldName { get; }

        /// <summary>
        /// Name of the field storing a given argument; when ImplementsPrototype is true this is the
        /// private working copy that the cloning method fills from the prototype field.
        /// </summary>
        internal abstract string GetParameterFieldName( ParameterDeclaration parameter );

        /// <summary>
        /// Name of the public field that receives the argument in the public method when
        /// ImplementsPrototype is true; the cloning method copies it into the field named by
        /// GetParameterFieldName.
        /// </summary>
        internal abstract string GetPrototypeParameterFieldName( ParameterDeclaration parameter );

        // Specifies the unique method that clones an instance of the state machine 
        // in the prototype pattern
        internal abstract MethodDefDeclaration GetPrototypeCloningMethod();

        /// <summary>
        /// With a null state machine type the constructor stops after the first three assignments,
        /// leaving MoveNextMethod, both flags, AsyncResultType and PublicToMoveNextGenericMap at
        /// their defaults.
        /// </summary>
        internal StateMachineInfo( StateMachineKind kind, MethodDefDeclaration publicMethod,
             TypeDefDeclaration stateMachineTypeDef )
        {

            Kind = kind;
            PublicMethod = publicMethod;
            StateMachineType = stateMachineTypeDef;

            if ( stateMachineTypeDef != null )
            {
                var module = stateMachineTypeDef.Module;

                // The assets are built once per module and shared through the module cache, so the
                // IDisposable lookup is not repeated for each state machine.
                Assets assets = module.Cache.GetItem( () => new Assets( module ) );

                MoveNextMethod = stateMachineTypeDef.Methods.GetOneByName( "MoveNext" );
                StateMachineTypeIsValueType = stateMachineTypeDef.IsValueType();
                // Checks the interfaces gathered recursively rather than only the directly
                // declared ones; FixUp uses this flag to decide whether Dispose is rewritten.
                IsDisposableStateMachine = stateMachineTypeDef.GetInterfacesRecursive().Contains(assets.IDisposableType);


                // For async methods the result type comes from the public method's return type:
                // void stays void, a generic return such as Task<int> gives its first type
                // argument int, and a non-generic return such as Task gives void.
                if ( kind == StateMachineKind.Async )
                {
                    ITypeSignature returnType = publicMethod.ReturnParameter.ParameterType;
                    if ( !returnType.IsIntrinsic( IntrinsicType.Void ) )
                    {
                        if ( returnType.IsGenericInstance )
                        {
                            returnType = returnType.GetGenericContext( GenericContextOptions.None )
                                .GetGenericParameter( GenericParameterKind.Type, 0 );
                        }
                        else
                        {
                            returnType = module.Cache.GetIntrinsic( IntrinsicType.Void );
                        }

                    }

                    this.AsyncResultType = returnType;
                }

                // Create generic parameter mapping between public method and move next method.
                if ( publicMethod.IsGenericDefinition || publicMethod.DeclaringType.IsGenericDefinition )
                {
                    // The state machine type's generic parameters are read as the declaring type's
                    // parameters first and then the method's, so for Outer<T>.M<U> state machine
                    // parameter 0 stands for T and parameter 1 for U.
                    var declaringTypeParameters = new ITypeSignature[publicMethod.DeclaringType.GenericParameters.Count];

                    for (int i = 0; i < declaringTypeParameters.Length; i++)
                    {
                        declaringTypeParameters[i] = stateMachineTypeDef.GenericParameters[i];
                    }

                    var methodParameters = new ITypeSignature[publicMethod.GenericParameters.Count];

                    for (int i = 0; i < methodParameters.Length; i++)
                    {
                        // Method parameters are offset by the declaring type's count; with one
                        // type parameter and two method parameters, method parameter 1 maps to
                        // state machine parameter 2.
                        methodParameters[i] = stateMachineTypeDef.GenericParameters[i + declaringTypeParameters.Length];
                    }

                    // The map sends type parameter i to declaringTypeParameters[i] and method
                    // parameter j to methodParameters[j], both being generic parameters of the
                    // state machine type.
                    PublicToMoveNextGenericMap = new GenericMap( stateMachineTypeDef.Module, declaringTypeParameters,
                        methodParameters );
                }
                else
                {
                    // A non-generic method in a non-generic type needs no substitution.
                    PublicToMoveNextGenericMap = GenericMap.Empty;
                }
                

            }
        }

        /// <summary>
        /// Per-module lookup of IDisposable and its Dispose method, built lazily through the module
        /// cache by the constructor and FixUpDisposeMethod.
        /// </summary>
        private class Assets
        {
            public readonly ITypeSignature IDisposableType;
            public readonly MethodDefDeclaration DisposeMethod;
            

            public Assets(ModuleDeclaration module)
            {
                this.IDisposableType = module.FindType(typeof(IDisposable));
                // Dispose is found by name and by an instance signature returning void with no
                // parameters, so other overloads are not matched.
                this.DisposeMethod =
                    this.IDisposableType.GetTypeDefinition().FindMethod( "Dispose",
                        new MethodSignature( module, CallingConvention.HasThis,
                            module.Cache.GetIntrinsic( IntrinsicType.Void ), null, 0 ) ).Method;
            }
        }

        public StateMachineKind Kind { get; private set; }

        public MethodDefDeclaration PublicMethod { get; private set; }

        public MethodDefDeclaration MoveNextMethod { get; private set; }

        public TypeDefDeclaration StateMachineType { get; private set; }

        public bool StateMachineTypeIsValueType { get; private set; }

        /// <summary>
        /// The constructor sets it only for async state machines; it stays null for other kinds and
        /// when no state machine type was given.
        /// </summary>
        public ITypeSignature AsyncResultType { get; protected set; }

        /// <summary>
        /// Null when the constructor got no state machine type; GenericMap.Empty when neither the
        /// method nor its type is generic.
        /// </summary>
        public GenericMap PublicToMoveNextGenericMap { get; private set; }

        /// <summary>
        /// Looks the field up by name on every access and returns null when the type has no field
        /// with InstanceFieldName, which FixUp treats as the signal to add one.
        /// </summary>
        public virtual FieldDefDeclaration InstanceField
        {
            get { return this.StateMachineType.Fields.GetByName( this.InstanceFieldName ); }
        }

        /// <summary>
        /// Returns null when the state machine has no field for the parameter; FixUp adds the field
        /// in that case and leaves existing fields untouched.
        /// </summary>
        public virtual FieldDefDeclaration GetParameterField( ParameterDeclaration parameter )
        {
            return this.StateMachineType.Fields.GetByName( this.GetParameterFieldName( parameter ) );
        }


        /// <summary>
        /// The base class has no promise field and throws NotSupportedException; kinds that have
        /// one override this.
        /// </summary>
        internal virtual FieldDefDeclaration PromiseField
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Set by FixUpDisposeMethod to the canonical generic instance of the added isDisposing
        /// field, which holds 0 normally, 1 while the original Dispose body runs and 2 while the
        /// Dispose wrapper drives MoveNext.
        /// </summary>
        public IField IsDisposingField { get; set; }

        public bool IsDisposableStateMachine { get; private set; }
        /// <summary>
        /// Handlers with their context objects, in registration order; null until the first
        /// AddStateResetHandler call, and EmitStateReset emits nothing while it is null.
        /// </summary>
        public IReadOnlyList<ValueTuple<Action<InstructionWriter, object>, object>> AdditionalStateResetHandlers { get; private set; }

        /// <summary>
        /// Registers code for the Dispose finally block; nothing is emitted until EmitStateReset
        /// runs. The list is created on the first call and cast back to List on later calls to
        /// append.
        /// </summary>
        public void AddStateResetHandler( Action<InstructionWriter, object> handler, object context )
        {

            if ( AdditionalStateResetHandlers == null )
            {
                AdditionalStateResetHandlers =
                    new List<ValueTuple<Action<InstructionWriter, object>, object>>() {(handler, context)};
            }
            else
            {
                ((List<ValueTuple<Action<InstructionWriter, object>, object>>)AdditionalStateResetHandlers).Add( 
                    new ValueTuple<Action<InstructionWriter, object>, object>(handler, context));
            }
        }



        /// <summary>
        /// Adds a field to the state machine type and makes the public method store a value in it
        /// once the instance exists. Returns false without changes when the key was used before.
        /// The store loads the state machine local (its address for a struct), then whatever
        /// loadFieldValueAction pushes, then stfld, so the action must push exactly one value of
        /// the field's type.
        /// </summary>
        internal bool IntroduceField( string fieldKey, FieldDefDeclaration newStateMachineField,
                                      Action<InstructionWriter> loadFieldValueAction )
        {
            if ( this.introducedFields != null && this.introducedFields.ContainsKey( fieldKey ) )
                return false;


            // The field is added before any code is emitted, while the key is recorded only after
            // the store has been written.
            this.StateMachineType.Fields.Add( newStateMachineField );


            using ( InstructionReader reader = new InstructionReader( this.PublicMethod.MethodBody, true ) )
            {
                using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                {
                    // Passing null asks for a fresh insertion point: the start of the method for a
                    // struct state machine, or just after the instruction following newobj for a
                    // class.
                    var setFieldSequence = this.GetNextSetFieldSequence( null, reader,
                        this.PublicMethod.MethodBody.RootInstructionBlock );
                    // GetNextSetFieldSequence may leave the reader inside a sequence, so it is
                    // moved back to the root block before the local's symbol is resolved.
                    reader.JumpToInstructionBlock( this.PublicMethod.MethodBody.RootInstructionBlock );

                    // The local must already exist; FixUp introduces it when the method keeps the
                    // state machine in no local.
                    LocalVariableDeclaration stateMachineVariable = this.FindStateMachineVariable();
                    LocalVariableSymbol stateMachineVariableSymbol =
                        reader.GetLocalVariableSymbol( stateMachineVariable.Ordinal, true );


                    writer.AttachInstructionSequence( setFieldSequence );

                    writer.EmitInstructionLocalVariable(
                        this.StateMachineTypeIsValueType ? OpCodeNumber.Ldloca : OpCodeNumber.Ldloc,
                        stateMachineVariableSymbol );

                    loadFieldValueAction(writer);

                    // The field reference is instantiated with the local's generic context so the
                    // stfld targets the same closed type as the local.
                    writer.EmitInstructionField( OpCodeNumber.Stfld,
                        GenericHelper.GetFieldGenericInstance( newStateMachineField,
                            stateMachineVariable.Type.GetGenericContext( GenericContextOptions.None ) ) );
                    writer.DetachInstructionSequence();
                }
            }

            if ( this.introducedFields == null )
            {
                this.introducedFields = new Dictionary<string, FieldDefDeclaration>();
            }

            this.introducedFields.Add( fieldKey, newStateMachineField );

            return true;
        }

        /// <summary>
        /// Returns the field registered under the key, or null when the key is unknown or no field
        /// has been introduced yet.
        /// </summary>
        internal FieldDefDeclaration GetIntroducedField( string id )
        {
            if ( this.introducedFields == null )
            {
                return null;
            }
            else
            {
                FieldDefDeclaration returnValue;
                this.introducedFields.TryGetValue( id, out returnValue );
                return returnValue;
            }
        }


        /// <summary>
        /// Makes the public method copy `this` and every argument without an existing field into
        /// new state machine fields once the instance exists, then rewrites Dispose for disposable
        /// state machines. Each store goes into its own inserted sequence, chained after the
        /// previous one through setFieldSequence, so the stores keep the order `this`, then
        /// parameters in declaration order.
        /// </summary>
        internal void FixUp( IProject project )
        {
            var stateMachineTypeDef = this.StateMachineType;
            MethodDefDeclaration publicMethod = this.PublicMethod;
            LocalVariableDeclaration stateMachineVariable = this.FindStateMachineVariable();

            // When the method keeps the state machine in no local, one is introduced so the
            // inserted stores have a local to load.
            if ( stateMachineVariable == null )
            {
                stateMachineVariable = this.IntroduceStateMachineVariable();
            }

            // The stored maximum stack size is set to -1 instead of keeping its old value, since
            // the inserted loads change the stack depth.
            publicMethod.MethodBody.MaxStack = -1;

            using ( InstructionReader reader = new InstructionReader( publicMethod.MethodBody, true ) )
            {
                using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                {
                    InstructionBlock rootInstructionBlock = publicMethod.MethodBody.RootInstructionBlock;
                    // Insertion points in the public method and in the cloning method, all filled
                    // lazily. setFieldSequence and setClonedFieldSequence chain later inserts
                    // after earlier ones, and firstSetClonedFieldSequence with
                    // cloningReturnSequence drive the branch rewrite after the loop.
                    InstructionSequence setFieldSequence = null;
                    InstructionSequence setClonedFieldSequence = null;
                    InstructionSequence firstSetClonedFieldSequence = null;
                    InstructionSequence cloningReturnSequence = null;
                    LocalVariableSymbol clonedStateMachineVariableSymbol = null;

                    if ( !publicMethod.IsStatic )
                    {
                        // Static methods have no `this`, so the field is considered only for
                        // instance methods and added only when none exists yet.
                        IField thisField = this.InstanceField;

                        if ( thisField == null )
                        {
                            // The field holds the declaring type; a generic declaring type is
                            // replaced by its canonical instance, e.g. Outer<T> rather than the
                            // open definition.
                            ITypeSignature fieldType = stateMachineTypeDef.DeclaringType;
                            if ( fieldType.IsGenericDefinition )
                            {
                                fieldType =
                                    GenericHelper.GetCanonicalGenericInstance(
                                        (IGenericTypeDefinition)fieldType );
                            }
                            thisField = new FieldDefDeclaration()
                            {
                                Name = this.InstanceFieldName,
                                Attributes = FieldAttributes.Public,
                                FieldType = fieldType
                            };

                            stateMachineTypeDef.Fields.Add( (FieldDefDeclaration)thisField );

                            setFieldSequence = GetNextSetFieldSequence( setFieldSequence, reader, rootInstructionBlock );
                            reader.JumpToInstructionBlock( rootInstructionBlock );

                            LocalVariableSymbol lds = reader.GetLocalVariableSymbol( stateMachineVariable.Ordinal, true );

                            IField targetThisField = thisField;
                            if ( stateMachineVariable.Type.IsGenericInstance )
                            {
                                targetThisField = GenericHelper.GetFieldGenericInstance(
                                    targetThisField,
                                    stateMachineVariable.Type.GetGenericContext( GenericContextOptions.None ) );
                            }

                            // Argument index 0 is `this` in an instance method, so the field
                            // receives the calling instance.
                            this.InitializeStateMachineField( setFieldSequence, writer, targetThisField, 0, lds );

                            // Clones made by the prototype cloning method must also carry `this`,
                            // so the value is copied from the prototype into each new instance.
                            if ( this.ImplementsPrototype )
                            {
                                this.InitializeThisFieldOnCloning( thisField, writer );
                            }

                        }

                    }

                    foreach ( var parameter in publicMethod.Parameters )
                    {
                        var argumentField = this.GetParameterField( parameter );

                        // Parameters that already have a field are left alone.
                        if ( argumentField == null )
                        {
                            var parameterType = parameter.ParameterType;

                            // A parameter typed by a generic parameter of the public method is
                            // retyped as the matching generic parameter of the state machine type.
                            // The position where the same signature object appears in the local's
                            // generic arguments gives the index; e.g. with a local of type SM<T,
                            // U> and a parameter of type U the field type becomes state machine
                            // type parameter 1. Without a match the type is kept.
                            if ( parameterType.TypeSignatureElementKind == TypeSignatureElementKind.GenericParameterReference )
                            {

                                // The cast requires the local's type to be a generic instance of
                                // the state machine type.
                                var stateMachineTypeCanonicalInstance = (GenericTypeInstanceTypeSignature)stateMachineVariable.Type.GetNakedType(TypeNakingOptions.Default);
                                var stateMachineTypeCanonicalInstanceGenericArguments = stateMachineTypeCanonicalInstance.GenericArguments;

                                for (int i = 0; i < stateMachineTypeCanonicalInstanceGenericArguments.Count; i++)
                                {
                                    if (ReferenceEquals(stateMachineTypeCanonicalInstanceGenericArguments[i], parameterType))
                                    {
                                        parameterType = GenericParameterTypeSignature.GetInstance(stateMachineTypeCanonicalInstance.Module, i, GenericParameterKind.Type);
                                        break;
                                    }
                                }
                            }

                            IField argumentPrototypeField;

                            // With a prototype, the public method fills a public prototype field
                            // and the cloning method copies it into the private working field, so
                            // each clone starts from the arguments of the original call.
                            if ( this.ImplementsPrototype )
                            {
                                argumentField = new FieldDefDeclaration()
                                {
                                    Name = this.GetParameterFieldName( parameter ),
                                    Attributes = FieldAttributes.Private,
                                    FieldType = parameterType
                                };

                                stateMachineTypeDef.Fields.Add( argumentField );

                                argumentPrototypeField = new FieldDefDeclaration()
                                {
                                    Name = this.GetPrototypeParameterFieldName( parameter ),
                                    Attributes = FieldAttributes.Public,
                                    FieldType = parameterType
                                };

                                stateMachineTypeDef.Fields.Add( (FieldDefDeclaration)argumentPrototypeField );

                                // The first call also locates the clone local and the return
                                // sequence in the cloning method; later calls chain after the
                                // previous copy.
                                setClonedFieldSequence = this.GetNextSetClonedFieldSequence(
                                    setClonedFieldSequence, ref clonedStateMachineVariableSymbol, ref cloningReturnSequence );

                                if ( firstSetClonedFieldSequence == null )
                                    firstSetClonedFieldSequence = setClonedFieldSequence;


                                var clonedTargetField = argumentPrototypeField;
                                IField targetArgumentField = argumentField;

                                // Both fields are instantiated with the clone local's generic
                                // context so they match its closed type.
                                if ( clonedStateMachineVariableSymbol.LocalVariable.Type.IsGenericInstance )
                                {
                                    var genericMap =
                                        clonedStateMachineVariableSymbol.LocalVariable.Type.GetGenericContext(
                                            GenericContextOptions.None );

                                    clonedTargetField = GenericHelper.GetFieldGenericInstance( clonedTargetField,
                                        genericMap );
                                    targetArgumentField = GenericHelper.GetFieldGenericInstance( targetArgumentField,
                                        genericMap );
                                }

                                writer.AttachInstructionSequence( setClonedFieldSequence );

                                // Emits clone.working = this.prototype: the clone local is the
                                // target, and argument 0 of the cloning method is the prototype
                                // being copied.
                                writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, clonedStateMachineVariableSymbol );
                                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                                writer.EmitInstructionField( OpCodeNumber.Ldfld, clonedTargetField );
                                writer.EmitInstructionField( OpCodeNumber.Stfld, targetArgumentField );

                                writer.DetachInstructionSequence();
                            }
                            else
                            {
                                // Without a prototype a single public field serves as both the
                                // stored and the working field.
                                argumentField = new FieldDefDeclaration()
                                {
                                    Name = this.GetParameterFieldName( parameter ),
                                    Attributes = FieldAttributes.Public,
                                    FieldType = parameterType
                                };

                                stateMachineTypeDef.Fields.Add( argumentField );
                                argumentPrototypeField = (IField)argumentField;
                            }


                            // Every store after the first is appended after the previous one, so
                            // the order of the stores is kept.
                            setFieldSequence = GetNextSetFieldSequence( setFieldSequence, reader, rootInstructionBlock );
                            reader.JumpToInstructionBlock( rootInstructionBlock );

                            LocalVariableSymbol lds = reader.GetLocalVariableSymbol( stateMachineVariable.Ordinal, true );

                            // Argument indexes shift by one in instance methods because argument 0
                            // is `this`; parameter ordinal 2 becomes ldarg 3. The short matches
                            // the operand width of the emitted ldarg.
                            short index = (short)(publicMethod.IsStatic ? parameter.Ordinal : parameter.Ordinal + 1);

                            var targetArgumentPrototypeField = argumentPrototypeField;
                            if ( stateMachineVariable.Type.IsGenericInstance )
                            {
                                targetArgumentPrototypeField = GenericHelper.GetFieldGenericInstance(
                                    targetArgumentPrototypeField,
                                    stateMachineVariable.Type.GetGenericContext( GenericContextOptions.None ) );

                                
                            }

                            this.InitializeStateMachineField( setFieldSequence, writer, targetArgumentPrototypeField, index, lds );

                        }
                    }

                    // Branches in the cloning method that target its return sequence are
                    // redirected to the first inserted copy, so paths that jump straight to the
                    // return still run the copies.
                    if ( cloningReturnSequence != null && firstSetClonedFieldSequence != null )
                    {
                        var prototypeCloningMethod = this.GetPrototypeCloningMethod();


                        using ( InstructionReader cloneMethodReader = new InstructionReader( prototypeCloningMethod.MethodBody, true ) )
                        {

                            new WeavingHelper( prototypeCloningMethod.Module ).RewriteBranchingInstructions( cloneMethodReader, writer,
                                prototypeCloningMethod.MethodBody.RootInstructionBlock, null, null, false,
                                sequence => ReferenceEquals( sequence, cloningReturnSequence )
                                    ? firstSetClonedFieldSequence
                                    : sequence);

                            
                        }
                    }
                }
            }

            // Only state machines implementing IDisposable get the Dispose wrapper and the
            // isDisposing field.
            if ( this.IsDisposableStateMachine )
            {
                this.FixUpDisposeMethod( project );
            }


        }

        /// <summary>
        /// Fills setFieldSequence with a store of argument methodArgumentIndex into targetField of
        /// the state machine local. A struct local is loaded by address so the store changes the
        /// local itself, while a class local is loaded by value; then come ldarg and stfld.
        /// </summary>
        void InitializeStateMachineField( InstructionSequence  setFieldSequence, InstructionWriter instructionWriter, IField targetField, short methodArgumentIndex, LocalVariableSymbol stateMachineVariableSymbol )
        {
            instructionWriter.AttachInstructionSequence( setFieldSequence );

            instructionWriter.EmitInstructionLocalVariable( this.StateMachineTypeIsValueType ? OpCodeNumber.Ldloca : OpCodeNumber.Ldloc,
                stateMachineVariableSymbol );

            instructionWriter.EmitInstructionInt16( OpCodeNumber.Ldarg, methodArgumentIndex );

            instructionWriter.EmitInstructionField( OpCodeNumber.Stfld,
                targetField );

            instructionWriter.DetachInstructionSequence();


        }

        /// <summary>
        /// Inserts into the prototype cloning method a copy of thisField from the prototype
        /// (argument 0) into the new instance. The instruction after the state machine newobj is
        /// read as a local-variable instruction whose local becomes the copy target, so the method
        /// requires newobj to be followed by a store to a local.
        /// </summary>
        void InitializeThisFieldOnCloning( IField thisField, InstructionWriter instructionWriter )
        {
            var prototypeCloningMethod = this.GetPrototypeCloningMethod();

            using ( InstructionReader cloneMethodReader = new InstructionReader( prototypeCloningMethod.MethodBody, true ) )
            {

                this.ReadUntilStateMachineInstantiation( cloneMethodReader, prototypeCloningMethod.MethodBody.RootInstructionBlock );

                // The newobj may end its sequence, in which case reading continues in the next
                // sibling sequence.
                if ( cloneMethodReader.IsAtEnfOfSequence )
                {
                    var nextSequence = cloneMethodReader.CurrentInstructionSequence.NextSiblingSequence;
                    cloneMethodReader.LeaveInstructionSequence();
                    cloneMethodReader.EnterInstructionSequence( nextSequence );
                }

                cloneMethodReader.ReadInstruction();
                // Uncompressing turns short forms such as stloc.0 into the long form with an
                // explicit operand, so the local's ordinal is read the same way for every form.
                var newObjCurrentInstruction = cloneMethodReader.CurrentInstruction.GetUncompressedInstructionInt32();

                var newObjLocalVariableSymbol = cloneMethodReader.GetLocalVariableSymbol( newObjCurrentInstruction.Operand, true );


                // Splitting after the reader puts the new sequence directly after the store, ahead
                // of the rest of the cloning method.
                cloneMethodReader.CurrentInstructionSequence.SplitAfterReaderPosition( cloneMethodReader );
                var newInstructionSequence =
                    cloneMethodReader.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence(
                        null, NodePosition.After, cloneMethodReader.CurrentInstructionSequence );


                var targetField = thisField;
                if ( newObjLocalVariableSymbol.LocalVariable.Type.IsGenericInstance )
                {
                    targetField = GenericHelper.GetFieldGenericInstance( targetField,
                        newObjLocalVariableSymbol.LocalVariable.Type.GetGenericContext( GenericContextOptions.None ) );
                }

                instructionWriter.AttachInstructionSequence( newInstructionSequence );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, newObjLocalVariableSymbol );
                instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
                instructionWriter.EmitInstructionField( OpCodeNumber.Ldfld, targetField );
                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, targetField );
                instructionWriter.DetachInstructionSequence();
            }
        }

        /// <summary>
        /// Returns the first local, by ordinal, whose type is the state machine type or a generic
        /// instance of it, or null when there is none; ordinals for which GetLocalVariable returns
        /// null are skipped.
        /// </summary>
        LocalVariableDeclaration FindStateMachineVariable()
        {
            MethodBodyDeclaration methodBody = this.PublicMethod.MethodBody;

            LocalVariableDeclaration foundStateMachineVariable = null;
            for ( int i = 0; i < methodBody.LocalVariableMaxOrdinal; i++ )
            {
                LocalVariableDeclaration variable = methodBody.GetLocalVariable( i, false );

                if ( variable != null )
                {
                    var variableTypeSignature = variable.Type;
                    if ( variableTypeSignature.IsGenericInstance )
                    {
                        variableTypeSignature = variableTypeSignature.GetTypeDefinition( BindingOptions.Default );
                    }
                    if ( variableTypeSignature.MatchesReference( StateMachineType ) )
                    {
                        foundStateMachineVariable = variable;
                        break;
                    }
                }
            }

            return foundStateMachineVariable;

        }

        /// <summary>
        /// Adds a local of the type constructed by the state machine newobj and inserts stloc then
        /// ldloc right after it, so the instance lands in the local while the stack stays as the
        /// original code expects. The newobj's declaring type is used, so in generic code the local
        /// has the same closed type as the created instance.
        /// </summary>
        LocalVariableDeclaration IntroduceStateMachineVariable()
        {
            using ( InstructionReader reader = new InstructionReader( this.PublicMethod.MethodBody, true ) )
            {
                using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                {
                    InstructionBlock rootInstructionBlock = this.PublicMethod.MethodBody.RootInstructionBlock;

                    this.ReadUntilStateMachineInstantiation( reader, rootInstructionBlock );

                    IType stateMachineType = ((IMember)reader.CurrentInstruction.MethodOperand).DeclaringType;


                    this.PublicMethod.MethodBody.InitLocalVariables = true;
                    var newStateMachineVariable = this.PublicMethod.MethodBody.CreateLocalVariable( stateMachineType );
                    LocalVariableSymbol newStateMachineVariableSymbol =
                        reader.GetLocalVariableSymbol( newStateMachineVariable.Ordinal, true );

                    // The split leaves newobj ending the current sequence and moves the following
                    // instructions into afterNewInstructionSequence; the store and reload go
                    // between the two.
                    var afterNewInstructionSequence = reader.CurrentInstructionSequence.SplitAfterReaderPosition( reader );
                    var initialStoreInstructionSequence = rootInstructionBlock.AddInstructionSequence( null, NodePosition.Before, afterNewInstructionSequence );



                    writer.AttachInstructionSequence( initialStoreInstructionSequence );

                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, newStateMachineVariableSymbol );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, newStateMachineVariableSymbol );
                    writer.DetachInstructionSequence();

                    return newStateMachineVariable;
                }
            }
        }


        // Leaves the reader on the 'newobj' instruction that instantiates the state machine.
        void ReadUntilStateMachineInstantiation( InstructionReader instructionReader, InstructionBlock instructionBlock )
        {
            // The search starts at the first sequence of the block and follows NextDeepSequence,
            // so nested blocks are searched in order. A newobj matches when its declaring type,
            // stripped and reduced to its generic definition, is the state machine type.
            // AssertionFailedException is thrown when no sequence remains.
            InstructionSequence firstInstructionSequence = instructionBlock.FindFirstInstructionSequence();

            instructionReader.JumpToInstructionBlock( firstInstructionSequence.ParentInstructionBlock );
            instructionReader.EnterInstructionSequence( firstInstructionSequence );

            while ( true )
            {
                if ( instructionReader.ReadInstruction() )
                {
                    if ( instructionReader.CurrentInstruction.OpCodeNumber == OpCodeNumber.Newobj )
                    {
                        ITypeSignature instructionType =
                            ((ITypeSignature)((IMember)instructionReader.CurrentInstruction.MethodOperand).DeclaringType).GetNakedType(
                                TypeNakingOptions.Default );
                        if ( instructionType.IsGenericInstance )
                        {
                            instructionType = ((GenericTypeInstanceTypeSignature)instructionType).GenericDefinition;
                        }
                        if ( instructionType.MatchesReference( this.StateMachineType ) )
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Search in following sequences
                    var followingInstructionSequence = instructionReader.CurrentInstructionSequence.NextDeepSequence;

                    instructionReader.LeaveInstructionSequence();

                    if ( followingInstructionSequence != null )
                    {
                        instructionReader.JumpToInstructionBlock( followingInstructionSequence.ParentInstructionBlock );
                        instructionReader.EnterInstructionSequence( followingInstructionSequence );
                    }
                    else
                    {
                        throw new AssertionFailedException(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Could not find a state machine instantiation statement in the state machine method '{0}'.",
                                this.PublicMethod ) );
                    }
                }

            }
        }

        /// <summary>
        /// Returns an empty sequence where the next field store goes. A struct local exists from
        /// the start, so its stores can run before anything else; a class instance exists only
        /// after newobj, so its stores must come later.
        /// </summary>
        InstructionSequence GetNextSetFieldSequence( InstructionSequence lastInsertedSequence,
                                                     InstructionReader instructionReader,
                                                     InstructionBlock instructionBlock )
        {
            if ( lastInsertedSequence != null )
            {
                // If there was a previous sequence inserted, simply follow it.
                return instructionBlock.AddInstructionSequence( null, NodePosition.After, lastInsertedSequence );
            }
            else if ( this.StateMachineTypeIsValueType )
            {
                // If there is no previous inserted sequence the inserted sequence must be the first
                // in the method
                InstructionSequence firstInstructionSequence = instructionBlock.FindFirstInstructionSequence();

                return
                    firstInstructionSequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.Before,
                                                                                            firstInstructionSequence );
            }
            else
            {
                // If it's the first inserted sequence we need to go after the 'newobj' instruction.
                this.ReadUntilStateMachineInstantiation( instructionReader, instructionBlock );

                // If newobj closed its sequence, reading moves to the sibling sequence so the next
                // instruction can be read.
                if ( instructionReader.IsAtEnfOfSequence )
                {
                    var newReaderSequence = instructionReader.CurrentInstructionSequence.NextSiblingSequence;
                    instructionReader.LeaveInstructionSequence();
                    instructionReader.EnterInstructionSequence( newReaderSequence );
                }
                // Reads one more instruction so the insertion goes after it; with a local
                // introduced by IntroduceStateMachineVariable this is the stloc, giving newobj,
                // stloc, stores, ldloc.
                instructionReader.ReadInstruction();


                InstructionSequence newInstructionSequence;

                // Split the sequence after the 'newobj' instruction, or 'dup' if there is one.

                if ( instructionReader.IsAtEnfOfSequence )
                {
                    // When that instruction ends its sequence no split is needed and the new
                    // sequence goes after the whole sequence.
                    newInstructionSequence =
                        instructionReader.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence(
                            null, NodePosition.After, instructionReader.CurrentInstructionSequence );
                }
                else
                {
                    // Split on the next instruction
                    // attach before the new sequence.
                    var createdSequence = instructionReader.CurrentInstructionSequence.SplitAfterReaderPosition( instructionReader );


                    newInstructionSequence =
                        createdSequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.Before,
                                                                                       createdSequence );

                }



                return newInstructionSequence;
            }


        }

        /// <summary>
        /// Returns the insertion point for the next copy in the cloning method. On the first call
        /// it scans the last sequence of the root block for the local loaded just before ret,
        /// reports it through clonedStateMachineVariableSymbol, splits there and inserts the new
        /// sequence before the reader's sequence. Later calls chain after the previous sequence.
        /// </summary>
        InstructionSequence GetNextSetClonedFieldSequence( InstructionSequence lastInsertedSequence,
            ref LocalVariableSymbol clonedStateMachineVariableSymbol, ref InstructionSequence returnSequence )
        {
            if ( lastInsertedSequence != null )
            {
                return
                    lastInsertedSequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.After,
                        lastInsertedSequence );
            }
            else
            {
                var cloningMethod = this.GetPrototypeCloningMethod();

                using ( var cloneReader = new InstructionReader( cloningMethod.MethodBody, true ) )
                {
                    InstructionReaderBookmark afterLdLocBookmark = null;
                    InstructionSequence returnInstructionSequence =
                        cloningMethod.MethodBody.RootInstructionBlock.LastInstructionSequence;

                    cloneReader.JumpToInstructionBlock( returnInstructionSequence.ParentInstructionBlock );
                    cloneReader.EnterInstructionSequence( returnInstructionSequence );

                    while ( cloneReader.ReadInstruction() )
                    {
                        var opCodeNumber = cloneReader.CurrentInstruction.OpCodeNumber;
                        // Nops are ignored, and any other instruction between the ldloc and ret
                        // clears the bookmark, so only an ldloc directly feeding ret counts; e.g.
                        // ldloc.1, nop, ret yields local 1.
                        if ( opCodeNumber != OpCodeNumber.Nop )
                        {
                            var uncompressedCurrentInstruction =
                                cloneReader.CurrentInstruction.GetUncompressedInstructionInt32();
                            if ( uncompressedCurrentInstruction.OpCodeNumber == OpCodeNumber.Ldloc )
                            {
                                afterLdLocBookmark = cloneReader.CreateBookmark();
                                clonedStateMachineVariableSymbol = cloneReader.GetLocalVariableSymbol( uncompressedCurrentInstruction.Operand, true );
                            }
                            else if ( opCodeNumber == OpCodeNumber.Ret)
                            {
                                break;
                            }
                            else
                            {
                                afterLdLocBookmark = null;
                            }
                        }

                    }


                    // The cloning method is expected to end by loading a local and returning it.
                    cloneReader.GoToBookmark( afterLdLocBookmark );

                    InstructionSequence onReturnInstructionSequence;
                    InstructionSequence afterReturnInstructionSequence;
                    returnInstructionSequence.SplitAroundReaderPosition( cloneReader, out onReturnInstructionSequence,
                        out afterReturnInstructionSequence );

                    // The reader's sequence is recorded as the return sequence only when the split
                    // produced no separate sequence for the current position; FixUp redirects
                    // branches aimed at it.
                    if ( onReturnInstructionSequence == null )
                    {
                        returnSequence = cloneReader.CurrentInstructionSequence;
                    }

                    return cloneReader.CurrentInstructionSequence.ParentInstructionBlock.AddInstructionSequence(null, NodePosition.Before, cloneReader.CurrentInstructionSequence);
                }
            }
        }


        /// <summary>
        /// Moves the body of the state machine's Dispose override into a new private method and
        /// turns Dispose into a wrapper. The wrapper returns when isDisposing is nonzero, sets it
        /// to 1 and calls the moved body in a try. The finally optionally sets 2 and runs MoveNext,
        /// resets to 0, runs the state reset sequence, and then the wrapper returns. Does nothing
        /// when the type has no Dispose override.
        /// </summary>
        private void FixUpDisposeMethod( IProject project )
        {
            TypeDefDeclaration stateMachineTypeDef = this.StateMachineType;
            ModuleDeclaration module = stateMachineTypeDef.Module;

            Assets assets = module.Cache.GetItem( () => new Assets( module ) );

            var disposeOverride = assets.DisposeMethod.FindOverride(stateMachineTypeDef);

            if (disposeOverride == null)
            {
                return;
            }

            MethodDefDeclaration existingDispose = disposeOverride.Method;


            // When Dispose already calls MoveNext itself, the wrapper does not call it again.
            bool hasDirectCallToMoveNext = false;

            // Check whether the Dispose method calls MoveNext directly.
            foreach ( MethodUsageInfo methodUsageInfo in
                project.GetService<IIndexMethodUsageService>( true ).GetUsesWithInfo( existingDispose ) )
            {
                // Only call or callvirt uses count; other kinds of use of MoveNext do not.
                if ( methodUsageInfo.UsedDeclaration == this.MoveNextMethod )
                {
                    if ( (methodUsageInfo.Instructions & IndexUsagesInstructions.Call) != 0 ||
                          (methodUsageInfo.Instructions & IndexUsagesInstructions.Callvirt) != 0 )
                    {
                        hasDirectCallToMoveNext = true;
                        break;
                    }
                }
            }


            // An Int32 field so it can hold the three states 0, 1 and 2; its name is made unique
            // among the type's fields.
            FieldDefDeclaration isDisposingField = new FieldDefDeclaration()
            {
                Name = stateMachineTypeDef.Fields.GetUniqueName(
                    DebuggerSpecialNames.GetDeclarationSpecialName( "isDisposing",
                        null,
                        DebuggerSpecialDeclarationKind.Other ) ),
                Attributes = FieldAttributes.Private,
                FieldType = module.Cache.GetIntrinsic( IntrinsicType.Int32 )
            };

            stateMachineTypeDef.Fields.Add( isDisposingField );
            // The emitted code accesses the field through its canonical generic instance, so the
            // reference fits a generic state machine type.
            IField isDisposingFieldCanonical = GenericHelper.GetCanonicalGenericInstance( isDisposingField );
            this.IsDisposingField = isDisposingFieldCanonical;

            // Private instance method returning void with no parameters, which receives the
            // original Dispose body.
            MethodDefDeclaration renamedDispose = new MethodDefDeclaration()
            {
                Name = stateMachineTypeDef.Methods.GetUniqueName( 
                    DebuggerSpecialNames.GetDeclarationSpecialName( "OriginalMethod", 
                    "Dispose", 
                    DebuggerSpecialDeclarationKind.Other) + 
                    "{0}" ),
                CallingConvention = CallingConvention.HasThis,
                Attributes = MethodAttributes.HideBySig | MethodAttributes.Private
            };

            stateMachineTypeDef.Methods.Add( renamedDispose );
            renamedDispose.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic( IntrinsicType.Void ) );

            // The body is detached from Dispose before being attached to the new method, and
            // Dispose then gets an empty body to build the wrapper in.
            MethodBodyDeclaration existingDisposeMethodBody = existingDispose.MethodBody;
            existingDispose.MethodBody = null;
            renamedDispose.MethodBody = existingDisposeMethodBody;

            existingDispose.MethodBody = new MethodBodyDeclaration();

            InstructionBlock rootBlock = existingDispose.MethodBody.CreateInstructionBlock();
            existingDispose.MethodBody.RootInstructionBlock = rootBlock;

            // Root block children in order: the guard, the try block, the finally handler, and the
            // fall-through block holding the final ret that leave targets.
            InstructionBlock checkIfIsDisposingOrIsDisposedBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );
            InstructionBlock tryBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );
            InstructionBlock handlerBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );

            InstructionBlock handlerFallthroughBlock = rootBlock.AddChildBlock( null, NodePosition.After, null );
            InstructionSequence handlerFallthroughSequence = handlerFallthroughBlock.AddInstructionSequence( null, NodePosition.After, null );

            tryBlock.AddExceptionHandlerFinally( handlerBlock, NodePosition.After, null );

            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                InstructionSequence checkIfIsDisposingSequence =
                    checkIfIsDisposingOrIsDisposedBlock.AddInstructionSequence( null, NodePosition.After, null );
                InstructionSequence checkIfIsDisposedSequence =
                    checkIfIsDisposingOrIsDisposedBlock.AddInstructionSequence( null, NodePosition.After, null );

                // Guard: a nonzero flag means Dispose is already running on this instance, so a
                // re-entrant call returns at once.
                writer.AttachInstructionSequence( checkIfIsDisposingSequence );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionField( OpCodeNumber.Ldfld, isDisposingFieldCanonical );
                writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, checkIfIsDisposedSequence );
                writer.EmitInstruction( OpCodeNumber.Ret );
                writer.DetachInstructionSequence();

                // Flag 1 marks that the original Dispose body is running.
                writer.AttachInstructionSequence( checkIfIsDisposedSequence );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstruction( OpCodeNumber.Ldc_I4_1 );
                writer.EmitInstructionField( OpCodeNumber.Stfld, isDisposingFieldCanonical );

                writer.DetachInstructionSequence();


                // leave exits the protected region to the final ret, running the finally block on
                // the way.
                InstructionSequence tryWriter = tryBlock.AddInstructionSequence( null, NodePosition.After, null );
                writer.AttachInstructionSequence( tryWriter );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionMethod( OpCodeNumber.Call, GenericHelper.GetCanonicalGenericInstance( renamedDispose ) );
                writer.EmitBranchingInstruction( OpCodeNumber.Leave, handlerFallthroughSequence  );

                writer.DetachInstructionSequence();

                // The finally holds three sequences in order: the flag changes with MoveNext, the
                // state reset sequence that EmitStateReset fills, and endfinally.
                InstructionSequence finallySequence = handlerBlock.AddInstructionSequence( null, NodePosition.After, null );
                this.disposeStateResetSequence = handlerBlock.AddInstructionSequence( null, NodePosition.After, null );

                InstructionSequence finallyUnsetIsDispoingSequence =
                    handlerBlock.AddInstructionSequence( null, NodePosition.After, null );

                writer.AttachInstructionSequence( finallySequence );

                // Flag 2 marks that MoveNext is being driven by Dispose; a non-void MoveNext
                // result, such as an iterator's bool, is popped so the stack is empty at
                // endfinally.
                if ( !hasDirectCallToMoveNext )
                {
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    writer.EmitInstruction( OpCodeNumber.Ldc_I4_2 );
                    writer.EmitInstructionField( OpCodeNumber.Stfld, isDisposingFieldCanonical );
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    writer.EmitInstructionMethod( OpCodeNumber.Callvirt, GenericHelper.GetCanonicalGenericInstance( this.MoveNextMethod ) );

                    if ( !this.MoveNextMethod.ReturnParameter.ParameterType.IsIntrinsic( IntrinsicType.Void ) )
                        writer.EmitInstruction( OpCodeNumber.Pop );
                }

                // The flag returns to 0 whether the original body returned or threw.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                writer.EmitInstructionField( OpCodeNumber.Stfld, isDisposingFieldCanonical );

                writer.DetachInstructionSequence();

                writer.AttachInstructionSequence( finallyUnsetIsDispoingSequence );
                writer.EmitInstruction( OpCodeNumber.Endfinally );
                writer.DetachInstructionSequence();

                writer.AttachInstructionSequence( handlerFallthroughSequence );
                writer.EmitInstruction( OpCodeNumber.Ret );
                writer.DetachInstructionSequence();
            }


            // Calls to Dispose made from MoveNext are redirected to the moved body, so they skip
            // the wrapper's guard and its extra MoveNext call.
            using ( InstructionReader renamedDisposeReader = new InstructionReader( this.MoveNextMethod.MethodBody, true ) )
            {
                using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                {
                    this.RewriteMethodCalls( renamedDisposeReader, writer, this.MoveNextMethod.MethodBody.RootInstructionBlock,
                        existingDispose, GenericHelper.GetCanonicalGenericInstance(renamedDispose) );
                }
            }

        }

        /// <summary>
        /// Emits every registered handler, in registration order, into the Dispose finally block
        /// after the flag reset. The target sequence is created by FixUpDisposeMethod; with no
        /// handlers nothing is emitted.
        /// </summary>
        public void EmitStateReset()
        {
            if ( this.AdditionalStateResetHandlers != null )
            {
                using ( var writer = InstructionWriter.GetInstance())
                {
                    writer.AttachInstructionSequence(this.disposeStateResetSequence);

                    foreach ( var action in AdditionalStateResetHandlers )
                    {
                        var actionDelegate = action.Item1;
                        var context = action.Item2;

                        // Each handler writes its instructions through the shared writer and gets
                        // back the context it was registered with.
                        actionDelegate(writer, context);
                    }

                    writer.DetachInstructionSequence();
                }
            }

        }

        /// <summary>
        /// Walks the block tree depth first, children before the block's own sequences, and
        /// re-emits each sequence. A call-type instruction whose target's definition is fromMethod
        /// is re-emitted with toMethod and the same opcode, so call stays call; every other
        /// instruction is copied with its prefixes.
        /// </summary>
        private void RewriteMethodCalls( InstructionReader reader, InstructionWriter writer,
            InstructionBlock block, MethodDefDeclaration fromMethod, IMethod toMethod )
        {
            if ( block.HasChildrenBlocks )
            {
                for ( InstructionBlock childBlock = block.FirstChildBlock; childBlock != null; childBlock = childBlock.NextSiblingBlock )
                {
                    this.RewriteMethodCalls( reader, writer, childBlock, fromMethod, toMethod );
                }
            }

            // The block's own sequences are read only after its children are done, and the reader
            // leaves the block at the end.
            reader.JumpToInstructionBlock( block );

            if ( block.HasInstructionSequences )
            {
                for ( InstructionSequence instructionSequence = block.FirstInstructionSequence; instructionSequence != null; instructionSequence = instructionSequence.NextSiblingSequence )
                {
                    bool rewrittenSequence = false;
                    writer.AttachInstructionSequence( instructionSequence );
                    reader.EnterInstructionSequence( instructionSequence );

                    while ( reader.ReadInstruction() )
                    {
                        if ( reader.CurrentInstruction.OpCodeInfo.FlowControl == FlowControl.Call &&
                          reader.CurrentInstruction.MethodOperand.GetMethodDefinition() == fromMethod )
                        {
                            rewrittenSequence = true;
                            writer.EmitInstructionMethod( reader.CurrentInstruction.OpCodeNumber, toMethod );

                        }
                        else
                        {
                            reader.CurrentInstruction.Write( writer, InstructionPrefixes.All );
                        }
                    }

                    reader.LeaveInstructionSequence();

                    // The flag records whether any call in the sequence was replaced.
                    writer.DetachInstructionSequence( rewrittenSequence );
                }

            }

            reader.LeaveInstructionBlock();

        }

    }


}
