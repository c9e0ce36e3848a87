/*
 * Builds a compiler-generated abstract sealed (static) container type in the module, with a static
 * constructor that initializes the static fields added through CreateField. The constructor body
 * keeps a final sequence holding only ret, and each field's initialization is inserted just before
 * it, so fields are initialized in the order they were created. In module-initializer mode the
 * type also gets an empty static Initialize method and is registered with the type initialization
 * manager. That manager later calls Emit, which places a call to Initialize in module-scope
 * initialization code. Because BeforeFieldInit is then left off, that call makes the runtime run
 * the static constructor.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    // Allows multiple implementations to live in the same container class (to conserve metadata in debug symbols).
    public class StaticFieldTypeBuilder : ITypeInitializationClient, IAspectDependencyObject
    {
        /// <summary>
        /// One writer is shared by every emission in this builder, so each use must detach it
        /// before the next attach.
        /// </summary>
        private readonly InstructionWriter writer = InstructionWriter.GetInstance();

        private readonly ModuleDeclaration module;
        private readonly TypeDefDeclaration implementationType;
        /// <summary>
        /// Root block of the static constructor; new field initializers are added to it.
        /// </summary>
        private InstructionBlock constructorBlock;
        /// <summary>
        /// Sequence holding only the trailing ret; it stays last because every later sequence is
        /// inserted before it.
        /// </summary>
        private InstructionSequence returnSequence;
        private readonly bool isModuleInitializer;
        private readonly TypeInitializationManager typeInitializationManager;
        /// <summary>
        /// Set only in module-initializer mode; otherwise null, and the builder is not registered,
        /// so Emit is not reached through the manager.
        /// </summary>
        private MethodDefDeclaration initMethod;

        public StaticFieldTypeBuilder( ModuleDeclaration module, string name, bool isModuleInitializer = false, TypeInitializationManager typeInitializationManager = null )
        {
            this.module = module;
            this.isModuleInitializer = isModuleInitializer;
            this.typeInitializationManager = typeInitializationManager;
            // Runs last because it reads module, isModuleInitializer and
            // typeInitializationManager; typeInitializationManager must be non-null when
            // isModuleInitializer is true, since registration calls it.
            this.implementationType = this.CreateContainingType( name );
        }

        private TypeDefDeclaration CreateContainingType( string name )
        {
            string typeName = ImplementationNameGenerator.GetImplementationTypeName( this.module, name );

            TypeDefDeclaration type = new TypeDefDeclaration {
                Name = typeName,
                Attributes = System.Reflection.TypeAttributes.Abstract | System.Reflection.TypeAttributes.Sealed,
                BaseType = this.module.Cache.GetType( typeof( object ) ),
            };

            this.module.Types.Add( type );

            // Add a [CompilerGenerated] attribute at this type.
            CompilerGeneratedAttributeHelper.AddCompilerGeneratedAttribute( type );

            MethodDefDeclaration staticConstructor = new MethodDefDeclaration
                                                     {
                                                         Name = ".cctor",
                                                         Attributes = System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.Private
                                                                      | System.Reflection.MethodAttributes.RTSpecialName | System.Reflection.MethodAttributes.SpecialName
                                                                      | System.Reflection.MethodAttributes.Static,
                                                     };
            type.Methods.Add( staticConstructor );

            // Ordinal -1 marks the return parameter; the static constructor returns void.
            staticConstructor.ReturnParameter = new ParameterDeclaration { Ordinal = -1, ParameterType = this.module.Cache.GetIntrinsic( IntrinsicType.Void ) };
            this.constructorBlock = staticConstructor.MethodBody.RootInstructionBlock = staticConstructor.MethodBody.CreateInstructionBlock();

            // With an empty block, appending after null puts the ret sequence at the end, giving a
            // valid body even if no field is ever added.
            returnSequence =
                this.constructorBlock.AddInstructionSequence( null, NodePosition.After, null );
            this.writer.AttachInstructionSequence( this.returnSequence );
            this.writer.EmitInstruction( OpCodeNumber.Ret );
            this.writer.DetachInstructionSequence();

            if ( this.isModuleInitializer )
            {
                // Empty body apart from ret: calling it only serves to trigger the type's static
                // constructor.
                this.initMethod = new MethodDefDeclaration
                {
                    Name = "Initialize",
                    Attributes = System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.HideBySig |
                                 System.Reflection.MethodAttributes.Private | System.Reflection.MethodAttributes.Static
                };
                type.Methods.Add( this.initMethod );

                this.initMethod.ReturnParameter = new ParameterDeclaration { Ordinal = -1, ParameterType = module.Cache.GetIntrinsic( IntrinsicType.Void ) };

                this.initMethod.MethodBody.RootInstructionBlock = this.initMethod.MethodBody.CreateInstructionBlock();

                InstructionSequence firstSequence = this.initMethod.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);

                this.writer.AttachInstructionSequence( firstSequence );
                this.writer.EmitInstruction( OpCodeNumber.Ret );
                this.writer.DetachInstructionSequence();

                // Module scope means the call to Initialize is emitted by Emit into module-level
                // initialization code.
                this.typeInitializationManager.RegisterClient( this, TypeInitializationClientScopes.Module );
            }
            else
            {
                // Without module-initializer mode, the runtime may run the static constructor at
                // any time before the first static field access.
                type.Attributes |= System.Reflection.TypeAttributes.BeforeFieldInit;
            }

            return type;
        }

        /// <summary>
        /// Adds a static init-only field and returns it, appending its initialization to the static
        /// constructor.
        /// </summary>
        public FieldDefDeclaration CreateField( ITypeSignature fieldType, string name, Action<InstructionWriter> initializeFieldAction, Action<InstructionWriter, FieldDefDeclaration> postInitializeAction = null )
        {
            FieldDefDeclaration field = new FieldDefDeclaration()
                                            {
                                                Name = name,
                                                Attributes = System.Reflection.FieldAttributes.FamANDAssem | System.Reflection.FieldAttributes.Family |
                                                             System.Reflection.FieldAttributes.InitOnly | System.Reflection.FieldAttributes.Static,
                                                FieldType = fieldType
                                            };
            this.implementationType.Fields.Add( field );

            // initializeFieldAction must leave exactly one value of the field's type on the stack,
            // which stsfld then consumes; when the action is null, no store is emitted and the
            // field keeps its default value.
            if (initializeFieldAction != null)
            {
                // Inserting before returnSequence keeps the ret last and preserves creation order:
                // after CreateField(A) and then CreateField(B), the body is [init A; stsfld A]
                // [init B; stsfld B] ret.
                InstructionSequence sequence = this.constructorBlock.AddInstructionSequence( null, NodePosition.Before, this.returnSequence );
                this.writer.AttachInstructionSequence( sequence );
                initializeFieldAction( this.writer );
                this.writer.EmitInstructionField( OpCodeNumber.Stsfld, field );
                this.writer.DetachInstructionSequence();
            }

            // Runs after this field's store, and also when no initializer was given; it receives
            // the field so it can load or use it.
            if (postInitializeAction != null)
            {
                InstructionSequence sequence = this.constructorBlock.AddInstructionSequence(null, NodePosition.Before, this.returnSequence);
                this.writer.AttachInstructionSequence(sequence);
                postInitializeAction( this.writer, field );
                this.writer.DetachInstructionSequence();
            }

            return field;
        }

        /// <summary>
        /// Uses the writer and block supplied by the manager rather than the shared writer, and
        /// appends a call to Initialize at the end of that block.
        /// </summary>
        void ITypeInitializationClient.Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope )
        {
            InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After, null );
            writer.AttachInstructionSequence( sequence );
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.initMethod );
            writer.DetachInstructionSequence();
        }

        /// <summary>
        /// Reports no effects, an empty dependency list and commutativity; only the display name
        /// carries information.
        /// </summary>
        bool IAspectDependencyObject.HasEffect( string effect ) => false;

        string IAspectDependencyObject.GetDisplayName() => "Initialize logging categories";

        /// <summary>
        /// False, so the manager is told this client cannot rely on BeforeFieldInit semantics,
        /// matching the flag left off in module-initializer mode.
        /// </summary>
        bool ITypeInitializationClient.IsBeforeFieldInitSupported => false;

        IList<AspectDependency> IAspectDependencyObject.Dependencies => Array.Empty<AspectDependency>();

        bool IAspectDependencyObject.IsCommutative => true;
    }
}
