/*
 * Builds, for one kickoff method, a nested public sealed class that serves as its async state
 * machine. GenerateStateMachine first calls CreateStateMachineType, which adds the class with
 * state, builder and instance fields, a constructor, and explicit IAsyncStateMachine methods. It
 * then lets subclasses append fields, marks the kickoff method with AsyncStateMachineAttribute
 * pointing at the new class, and links the kickoff body to MoveNext. Generic parameters of the
 * declaring type and of the kickoff method are flattened into type parameters of the new class,
 * and two GenericMap objects translate between the two contexts. MoveNext is left with an empty
 * body for later steps to fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Async
{
    /// <summary>
    /// Subclasses may override GetKickoffReturnType and GetAdditionalStateMachineFields; TResult
    /// needs a parameterless constructor because GenerateStateMachine creates it with new.
    /// </summary>
    internal abstract class BaseAsyncStateMachineGenerator<TResult>
        where TResult : GeneratedStateMachine, new()
    {
        /// <summary>
        /// Framework types and methods, shared by every generator on the same module through the
        /// module cache.
        /// </summary>
        private readonly Assets assets;
        protected readonly ModuleDeclaration module;
        protected readonly MethodDefDeclaration kickoffMethodDef;

        public BaseAsyncStateMachineGenerator( MethodDefDeclaration kickoffMethodDef )
        {
            this.module = kickoffMethodDef.Module;
            this.kickoffMethodDef = kickoffMethodDef;
            // The lambda supplies a new Assets for this module when the cache is asked for one.
            this.assets = this.module.Cache.GetItem<Assets>( () => new Assets( this.module ) );
        }

        public virtual TResult GenerateStateMachine()
        {
            TResult result = new TResult();
            TypeDefDeclaration stateMachineType;
            GenericMap kickoffToMoveNextGenericMap;
            FieldDefDeclaration stateField;
            FieldDefDeclaration asyncMethodBuilderField;
            FieldDefDeclaration instanceField;
            MethodDefDeclaration moveNextMethod;
            MethodDefDeclaration constructor;
            GenericMap moveNextToKickoffGenericMap;
            // The writer is only needed while CreateStateMachineType emits the constructor and
            // SetStateMachine bodies, so it is disposed right after.
            using ( InstructionWriter instructionWriter = InstructionWriter.GetInstance() )
            {
                this.CreateStateMachineType(
                    instructionWriter,
                    out stateMachineType,
                    out kickoffToMoveNextGenericMap,
                    out moveNextToKickoffGenericMap,
                    out stateField,
                    out asyncMethodBuilderField,
                    out instanceField,
                    out moveNextMethod,
                    out constructor );
            }

            // Add additional fields to the state machine type.
            foreach ( FieldDefDeclaration field in this.GetAdditionalStateMachineFields( result ) )
            {
                // Extra fields come after state, builder and instance; subclasses receive the
                // result object so they can record what they add.
                stateMachineType.Fields.Add( field );
            }

            // Add the [AsyncStateMachineAttribute] attribute to the kickoff method.
            CustomAttributeDeclaration asyncStateMachineAttribute = new CustomAttributeDeclaration( this.assets.AsyncStateMachineAttributeConstructor );
            // Fills constructor argument 0 with a System.Type value that refers to the new state
            // machine type.
            asyncStateMachineAttribute.ConstructorArguments.Add(new MemberValuePair(MemberKind.Parameter, 0, "stateMachineType", new SerializedValue(SerializationType.GetSerializationType(this.assets.TypeType), stateMachineType)));
            kickoffMethodDef.CustomAttributes.Add(asyncStateMachineAttribute);

            // Finds the MoveNext method created in CreateStateMachineType by its name.
            kickoffMethodDef.MethodBody.StateMachineMoveNextMethod = stateMachineType.Methods.GetOneByName( "MoveNext" );

            ITypeSignature kickoffReturnType = this.GetKickoffReturnType();
            // A plain Task gives a void result; otherwise the return type is cast to IGeneric and
            // its first type argument is the result, e.g. Task<int> gives int.
            bool isAsyncTask = kickoffReturnType.Equals( this.assets.TaskType );
            // The result type is read in the kickoff method's generic context, without applying
            // kickoffToMoveNextGenericMap.
            ITypeSignature asyncResultType = isAsyncTask
                ? this.module.Cache.GetIntrinsic( IntrinsicType.Void )
                : ((IGeneric) kickoffReturnType).GetGenericContext( GenericContextOptions.None ).GetGenericParameter( GenericParameterKind.Type, 0 );

            // The kickoff-to-MoveNext map becomes PublicToMoveNextGenericMap of the info object.
            result.StateMachineInfo = new GeneratedStateMachineInfo(
                stateMachineType,
                this.kickoffMethodDef,
                moveNextMethod,
                kickoffToMoveNextGenericMap,
                asyncResultType,
                stateField,
                instanceField,
                asyncMethodBuilderField );
            result.MoveNextToKickoffGenericMap = moveNextToKickoffGenericMap;
            result.StateMachineConstructor = constructor;
            return result;
        }

        /// <summary>
        /// Called by both GenerateStateMachine and CreateStateMachineType, so an override must
        /// return the same type each time; only Task or a generic type whose first argument is the
        /// result is handled.
        /// </summary>
        protected virtual ITypeSignature GetKickoffReturnType()
        {
            return this.kickoffMethodDef.ReturnParameter.ParameterType;
        }

        /// <summary>
        /// Adds no fields by default.
        /// </summary>
        protected virtual IEnumerable<FieldDefDeclaration> GetAdditionalStateMachineFields( TResult result )
        {
            yield break;
        }

        /// <summary>
        /// Emits the state machine class and returns its parts through out parameters; the writer
        /// must not be attached to another sequence when this is called.
        /// </summary>
        private void CreateStateMachineType( InstructionWriter instructionWriter, out TypeDefDeclaration stateMachineTypeDef, out GenericMap kickoffToMoveNextGenericMap, out GenericMap moveNextToKickoffGenericMap, out FieldDefDeclaration stateField, out FieldDefDeclaration methodBuilderField, out FieldDefDeclaration instanceFieldDef, out MethodDefDeclaration moveNextMethod, out MethodDefDeclaration stateMachineTypeConstructor )
        {
            ITypeSignature kickoffReturnType = this.GetKickoffReturnType();
            bool isAsyncTask = kickoffReturnType.Equals( this.assets.TaskType );
            TypeDefDeclaration declaringType = this.kickoffMethodDef.DeclaringType;

            // The name is derived from the kickoff method name, and GetUniqueName below keeps it
            // distinct from existing nested types of the declaring type.
            string typeName = DebuggerSpecialNames.GetDeclarationSpecialName( "{0}", this.kickoffMethodDef.Name, DebuggerSpecialDeclarationKind.StateMachineType );

            // Create the state machine type.
            stateMachineTypeDef = new TypeDefDeclaration
            {
                Name = declaringType.Types.GetUniqueName( typeName, 1 ),
                Attributes = TypeAttributes.Sealed | TypeAttributes.Public | TypeAttributes.NestedPublic |
                             TypeAttributes.BeforeFieldInit
            };

            // The new type is nested in the kickoff method's declaring type before its generic
            // parameters are added.
            declaringType.Types.Add( stateMachineTypeDef );
            CompilerGeneratedAttributeHelper.AddAttributes( stateMachineTypeDef );

            GenericParameterDeclarationCollection kickoffTypeGenericParameters = this.kickoffMethodDef.DeclaringType.GenericParameters;
            GenericParameterDeclarationCollection kickoffGenericParameters = this.kickoffMethodDef.GenericParameters;

            // Worked example: for Outer<A>.Foo<B>, the state machine gets type parameters !0 for A
            // and !1 for B; kickoffToMoveNext maps type !0 to !0 and method !!0 to !1, while
            // moveNextToKickoff maps !0 to !0 and !1 to !!0.
            ITypeSignature[] kickoffTypeGenericArguments = new ITypeSignature[kickoffTypeGenericParameters.Count];
            ITypeSignature[] kickoffMethodGenericArguments = new ITypeSignature[kickoffGenericParameters.Count];
            ITypeSignature[] moveNextMethodGenericArguments = new ITypeSignature[kickoffTypeGenericParameters.Count + kickoffGenericParameters.Count];

            for ( int i = 0; i < kickoffTypeGenericParameters.Count; i++ )
            {
                kickoffTypeGenericArguments[i] = this.module.Cache.GetGenericParameter( i, GenericParameterKind.Type );
                moveNextMethodGenericArguments[i] = kickoffTypeGenericArguments[i];
            }

            // Method parameters are numbered after all type parameters of the declaring type,
            // which is why the index is offset by their count.
            for ( int i = 0; i < kickoffGenericParameters.Count; i++ )
            {
                kickoffMethodGenericArguments[i] = this.module.Cache.GetGenericParameter( i + kickoffTypeGenericParameters.Count, GenericParameterKind.Type );
                moveNextMethodGenericArguments[i + kickoffTypeGenericParameters.Count] = this.module.Cache.GetGenericParameter( i, GenericParameterKind.Method );
            }

            kickoffToMoveNextGenericMap = new GenericMap( this.module, kickoffTypeGenericArguments, kickoffMethodGenericArguments );
            // No method arguments are given because MoveNext itself has no method generic
            // parameters.
            moveNextToKickoffGenericMap = new GenericMap( this.module, moveNextMethodGenericArguments, null );

            foreach ( GenericParameterDeclaration kickoffTypeGenericParameter in kickoffTypeGenericParameters )
            {
                GenericParameterDeclaration stateMachineGenericParameter = kickoffTypeGenericParameter.Clone( this.module );
                // Variance is only allowed on interface and delegate type parameters, and the
                // state machine is a class, so both flags are cleared.
                stateMachineGenericParameter.Attributes &= ~(GenericParameterAttributes.Covariant | GenericParameterAttributes.Contravariant);

                stateMachineTypeDef.GenericParameters.Add( stateMachineGenericParameter );
                // Constraints are cloned through the map so they refer to the state machine's own
                // type parameters.
                stateMachineGenericParameter.Constraints.AddRangeCloned( kickoffTypeGenericParameter.Constraints, kickoffToMoveNextGenericMap );
            }

            foreach ( GenericParameterDeclaration kickoffGenericParameter in kickoffGenericParameters )
            {
                GenericParameterDeclaration stateMachineGenericParameter = kickoffGenericParameter.Clone( this.module );
                // A method parameter becomes a type parameter whose ordinal follows those already
                // added, e.g. B in Outer<A>.Foo<B> gets ordinal 1.
                stateMachineGenericParameter.Ordinal = stateMachineTypeDef.GenericParameters.Count;
                stateMachineGenericParameter.Kind = GenericParameterKind.Type;

                stateMachineTypeDef.GenericParameters.Add( stateMachineGenericParameter );
                stateMachineGenericParameter.Constraints.AddRangeCloned( kickoffGenericParameter.Constraints, kickoffToMoveNextGenericMap );
            }

            // Public int field holding the current state of the machine.
            stateField = new FieldDefDeclaration
            {
                Name = "<>1__state",
                FieldType = this.module.Cache.GetIntrinsic( IntrinsicType.Int32 ),
                Attributes = FieldAttributes.Public
            };

            stateMachineTypeDef.Fields.Add( stateField );

            ITypeSignature asyncTaskMethodBuilderType;
            // A plain Task uses the non-generic AsyncTaskMethodBuilder.
            if ( isAsyncTask )
            {
                asyncTaskMethodBuilderType = this.assets.AsyncTaskMethodBuilderType;
            }
            else
            {
                // Otherwise the return type's type arguments are mapped into the state machine
                // context, e.g. Task<B> on Outer<A>.Foo<B> gives AsyncTaskMethodBuilder<!1>.
                asyncTaskMethodBuilderType = this.assets.AsyncTaskMethodBuilderGenericType.GetGenericInstance( ((IGeneric) kickoffReturnType).GetGenericContext( GenericContextOptions.None ).Apply( kickoffToMoveNextGenericMap ) );
            }

            methodBuilderField = new FieldDefDeclaration
            {
                Name = "<>t__builder",
                FieldType = asyncTaskMethodBuilderType,
                Attributes = FieldAttributes.Public
            };

            stateMachineTypeDef.Fields.Add( methodBuilderField );

            // Public field of type object, exposed through the info object as InstanceField.
            instanceFieldDef = new FieldDefDeclaration
            {
                Name = "instance",
                FieldType = this.module.Cache.GetIntrinsic( IntrinsicType.Object ),
                Attributes = FieldAttributes.Public
            };

            stateMachineTypeDef.Fields.Add( instanceFieldDef );

            // Public parameterless instance constructor.
            stateMachineTypeConstructor = new MethodDefDeclaration
                                          {
                                              Name = ".ctor",
                                              Attributes =
                                                  MethodAttributes.Public | MethodAttributes.HideBySig |
                                                  MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                                              CallingConvention = CallingConvention.HasThis
                                          };

            stateMachineTypeDef.Methods.Add( stateMachineTypeConstructor );
            stateMachineTypeConstructor.ReturnParameter =
                ParameterDeclaration.CreateReturnParameter( this.module.Cache.GetIntrinsic( IntrinsicType.Void ) );
            stateMachineTypeConstructor.MethodBody.RootInstructionBlock =
                stateMachineTypeConstructor.MethodBody.CreateInstructionBlock();

            InstructionSequence instructionSequence =
                stateMachineTypeConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence();

            instructionWriter.AttachInstructionSequence( instructionSequence );
            // A hidden sequence point keeps the debugger from stepping into the generated
            // constructor.
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

            // The constructor only calls the base object constructor on this and returns.
            instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
            instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, this.assets.ObjectConstructor );
            instructionWriter.EmitInstruction( OpCodeNumber.Ret );

            // Detaching lets the same writer be attached to the SetStateMachine body below.
            instructionWriter.DetachInstructionSequence();

            // The interface is translated into this module before being listed as implemented.
            stateMachineTypeDef.InterfaceImplementations.Add( this.assets.AsyncStateMachineInterface.Translate( this.module ) );

            // MoveNext gets an empty root block with no instructions; its body is written by later
            // steps.
            moveNextMethod = this.AddStateMachineMethodImpl( stateMachineTypeDef, this.assets.AsyncStateMachineMoveNext );
            MethodDefDeclaration setStateMachineMethod = this.AddStateMachineMethodImpl( stateMachineTypeDef, this.assets.AsyncStateMachineSetStateMachine );

            InstructionSequence setStateMachineMethodInstructionSequence =
                setStateMachineMethod.MethodBody.RootInstructionBlock.AddInstructionSequence();

            instructionWriter.AttachInstructionSequence( setStateMachineMethodInstructionSequence );
            // SetStateMachine ignores its argument and just returns.
            instructionWriter.EmitInstruction( OpCodeNumber.Ret );
            instructionWriter.DetachInstructionSequence();
        }

        /// <summary>
        /// Creates a private, final, virtual, new-slot method named like the interface method,
        /// copies its parameters with types translated into this module, and returns it with an
        /// empty root block.
        /// </summary>
        private MethodDefDeclaration AddStateMachineMethodImpl( TypeDefDeclaration stateMachineTypeDef, MethodDefDeclaration method )
        {
            MethodDefDeclaration newMethod = new MethodDefDeclaration
            {
                Name = method.Name,
                Attributes =
                    MethodAttributes.Private | MethodAttributes.Virtual | MethodAttributes.HideBySig |
                    MethodAttributes.Final | MethodAttributes.NewSlot,
                CallingConvention = CallingConvention.HasThis
            };

            stateMachineTypeDef.Methods.Add( newMethod );
            // Because the method is private, this explicit interface implementation entry is what
            // binds it to the interface method.
            newMethod.InterfaceImplementations.Add( method.Translate( stateMachineTypeDef.Module ) );

            for ( int i = 0; i < method.Parameters.Count; i++ )
            {
                ParameterDeclaration originalMethodParameter = method.Parameters[i];
                ITypeSignature parameterType = originalMethodParameter.ParameterType.TranslateType( stateMachineTypeDef.Module );
                ParameterDeclaration newMethodParameter = new ParameterDeclaration( originalMethodParameter.Ordinal, originalMethodParameter.Name, parameterType );
                newMethod.Parameters.Add( newMethodParameter );
            }

            // The root block has no sequences yet; callers add them.
            newMethod.MethodBody.RootInstructionBlock = newMethod.MethodBody.CreateInstructionBlock();

            return newMethod;
        }

        /// <summary>
        /// IStateMachineInfo for a class-based async state machine; members that only apply to
        /// other kinds of state machine throw or do nothing.
        /// </summary>
        private sealed class GeneratedStateMachineInfo : IStateMachineInfo
        {
            public GeneratedStateMachineInfo( TypeDefDeclaration stateMachineType, MethodDefDeclaration publicMethod, MethodDefDeclaration moveNextMethod, GenericMap publicToMoveNextGenericMap, ITypeSignature asyncResultType, FieldDefDeclaration stateField, FieldDefDeclaration instanceField, FieldDefDeclaration asyncMethodBuilderField )
            {
                this.PublicMethod = publicMethod;
                this.MoveNextMethod = moveNextMethod;
                this.StateMachineType = stateMachineType;
                this.AsyncResultType = asyncResultType;
                this.PublicToMoveNextGenericMap = publicToMoveNextGenericMap;
                // The state field is stored as its canonical generic instance, while the instance
                // and builder fields are kept as definitions.
                this.StateField = stateField.GetCanonicalGenericInstance();
                this.InstanceField = instanceField;
                this.AsyncMethodBuilderField = asyncMethodBuilderField;
            }

            public StateMachineKind Kind
            {
                get { return StateMachineKind.Async; }
            }

            public MethodDefDeclaration PublicMethod { get; }

            public MethodDefDeclaration MoveNextMethod { get; }

            public TypeDefDeclaration StateMachineType { get; }

            public bool StateMachineTypeIsValueType
            {
                // The generated state machine is a class, not a struct.
                get { return false; }
            }

            public ITypeSignature AsyncResultType { get; }

            public GenericMap PublicToMoveNextGenericMap { get; }

            public IField StateField { get; }

            public FieldDefDeclaration InstanceField { get; }

            public FieldDefDeclaration AsyncMethodBuilderField { get; }

            public IField CurrentValueField
            {
                // Async state machines have no current value field, so reading this throws.
                get { throw new NotSupportedException( "Not used by async state machines." ); }
            }

            public IField IsDisposingField
            {
                // Async state machines have no disposing flag, so reading this throws.
                get { throw new NotSupportedException( "Not used by async state machines." ); }
            }

            public bool IsDisposableStateMachine => false;

            /// <summary>
            /// Handlers are discarded; nothing is registered.
            /// </summary>
            public void AddStateResetHandler( Action<InstructionWriter, object> handler, object context )
            {
            }
        }

        /// <summary>
        /// Looks up, in the given module, the framework types and methods the generator needs:
        /// Task, IAsyncStateMachine with its two methods, both AsyncTaskMethodBuilder forms, the
        /// AsyncStateMachineAttribute constructor, object's constructor and System.Type.
        /// </summary>
        private sealed class Assets
        {
            public readonly ITypeSignature TaskType;
            public readonly TypeDefDeclaration AsyncStateMachineInterface;
            public readonly MethodDefDeclaration AsyncStateMachineMoveNext;
            public readonly MethodDefDeclaration AsyncStateMachineSetStateMachine;
            public readonly ITypeSignature AsyncTaskMethodBuilderType;
            public readonly IGenericTypeDefinition AsyncTaskMethodBuilderGenericType;
            public readonly IMethod AsyncStateMachineAttributeConstructor;
            public readonly IMethod ObjectConstructor;
            public readonly ITypeSignature TypeType;

            public Assets( ModuleDeclaration module )
            {
                this.TaskType = module.Cache.GetType( typeof( System.Threading.Tasks.Task ) );
                this.AsyncStateMachineInterface = module.Cache.GetType( typeof( System.Runtime.CompilerServices.IAsyncStateMachine ) ).GetTypeDefinition( BindingOptions.Default );
                this.AsyncStateMachineMoveNext = module.FindMethod( this.AsyncStateMachineInterface, "MoveNext" ).GetMethodDefinition();
                this.AsyncStateMachineSetStateMachine = module.FindMethod( this.AsyncStateMachineInterface, "SetStateMachine" ).GetMethodDefinition();
                this.AsyncTaskMethodBuilderType = module.Cache.GetType( typeof( System.Runtime.CompilerServices.AsyncTaskMethodBuilder ) );
                this.AsyncTaskMethodBuilderGenericType = (IGenericTypeDefinition) module.Cache.GetType( typeof( System.Runtime.CompilerServices.AsyncTaskMethodBuilder<> ) );
                this.AsyncStateMachineAttributeConstructor = module.FindMethod( (INamedType) module.Cache.GetType( typeof( System.Runtime.CompilerServices.AsyncStateMachineAttribute ) ), ".ctor" );
                // Resolves object's parameterless constructor, which the state machine constructor
                // calls.
                this.ObjectConstructor = module.FindMethod( typeof( object ).GetConstructor( Type.EmptyTypes ), BindingOptions.Default );
                this.TypeType = module.Cache.GetType( typeof( Type ) );
            }
        }
    }
}
