/*
 * Weaves interface composition, in which an aspect's introduced interfaces are implemented through
 * a private field holding an object the aspect creates at run time. InterfaceCompositionWeaver
 * holds shared dependencies and resolved helper methods. It creates one
 * InterfaceCompositionInstance per aspect instance through CreateWeaverTransformation. The
 * instance's Implement adds the field, hands it to the base introduction and registers an
 * InitializationClient with the type initialization manager. That client emits
 * instance-initializer IL that calls the aspect's CreateImplementationObject and stores the
 * result, cast to the field type, in the field.
 */
using PostSharp.Aspects;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;

internal sealed class InterfaceCompositionWeaver : InterfaceIntroductionTransformation
{
    /// <summary>
    /// These dependencies are common to every initialization client of this weaver; each client
    /// copies them after its own aspect instance's dependencies.
    /// </summary>
    private readonly AspectDependencyCollection dependencies = new AspectDependencyCollection();
    private readonly CompositionHelpers2 compilerServices;

    public InterfaceCompositionWeaver( AspectWeaver aspectWeaver)
        : base( aspectWeaver )
    {
        ModuleDeclaration module = AspectInfrastructureTask.Project.Module;

        // The helper methods are resolved once per module and kept in the module cache, so weavers
        // on the same module share one CompositionHelpers2.
        this.compilerServices = module.Cache.GetItem<CompositionHelpers2>( () => new CompositionHelpers2( module ) );

        this.dependencies.Add( this.AspectWeaver.TypeLevelDependencies );
        // Either role satisfies the condition; the dependency orders this weaver's work after
        // aspects that have the AspectInstantiation or AspectInfrastructure role.
        this.dependencies.Add( new AspectDependency( PostSharp.Aspects.Dependencies.AspectDependencyAction.Order, PostSharp.Aspects.Dependencies.AspectDependencyPosition.After,
            new OrDependencyCondition( new AspectRoleDependencyCondition( "AspectInstantiation" ), new AspectRoleDependencyCondition( "AspectInfrastructure" ) ) ) );
    }

    /// <summary>
    /// Holds the method references that the emitted initializer calls:
    /// ICompositionAspect.CreateImplementationObject and the AdviceArgs constructor.
    /// </summary>
    private sealed class CompositionHelpers2
    {
        public readonly IMethod CreateImplementationObjectMethod;
        public readonly IMethod AdviceArgsConstructor;

        public CompositionHelpers2( ModuleDeclaration module )
        {
            this.CreateImplementationObjectMethod =
                module.Cache.GetItem( () =>
                                      module.FindMethod( (INamedType) module.Cache.GetType( typeof (ICompositionAspect) ),
                                          "CreateImplementationObject" ) );

            // The third argument selects the constructor overload with one parameter, which
            // receives the target object in the emitted code.
            this.AdviceArgsConstructor =
                module.Cache.GetItem( () => module.FindMethod( (INamedType) module.Cache.GetType( typeof (AdviceArgs) ), ".ctor", 1 ) );
        }
    }

    public AspectWeaverTransformationInstance CreateWeaverTransformation(
        AspectWeaverInstance aspectWeaverInstance,
        InterfaceOverrideDescriptor[] introducedInterfaces,
        IField implementationFieldRef,
        bool nonSerializedImplementation, SymJoinPointAttributes symJoinPointAttributes )
    {
        return new InterfaceCompositionInstance( this, aspectWeaverInstance, introducedInterfaces,
                                                 implementationFieldRef, nonSerializedImplementation,
                                                 symJoinPointAttributes );
    }

    /// <summary>
    /// Transformation for one aspect instance; parent gives access to the weaver's shared
    /// dependencies and helper methods.
    /// </summary>
    private class InterfaceCompositionInstance : InterfaceIntroductionInstance
    {
        private readonly InterfaceCompositionWeaver parent;
        private readonly bool nonSerializedImplementation;


        public InterfaceCompositionInstance( InterfaceCompositionWeaver parent,
                                             AspectWeaverInstance aspectWeaverInstance,
                                             InterfaceOverrideDescriptor[] introducedInterfaces,
                                             IField implementationFieldRef,
                                             bool nonSerializedImplementation, SymJoinPointAttributes symJoinPointAttributes)
            : base( parent, aspectWeaverInstance, introducedInterfaces, implementationFieldRef, symJoinPointAttributes  )
        {
            this.nonSerializedImplementation = nonSerializedImplementation;
            this.parent = parent;
        }


        public override void Implement( TransformationContext transformationContext )
        {
            TypeDefDeclaration typeDef = (TypeDefDeclaration) transformationContext.TargetElement;

            // Find the first interface that does not require an override; its type is used as field type.
            InterfaceOverrideDescriptor fieldTypeInterface = null;

            // Interfaces are scanned in introduction order. The first one that needs no override
            // supplies the field type, so that interface decides the type of the stored object and
            // of the cast in the initializer.
            foreach ( InterfaceOverrideDescriptor info in this.GetIntroducedInterfaces() )
            {
                if (!info.IsOverrideRequired()) 
                {
                    fieldTypeInterface = info;
                    break;
                }
            }

            // When every introduced interface requires an override, nothing is woven: there is no
            // field, no base introduction and no initializer client.
            if ( fieldTypeInterface == null )
            {
                // No suitable interface, exit now.
                return;
            }
            
            // Introduce the implementation field.
            FieldDefDeclaration implementationField = new FieldDefDeclaration();

            // The field is named only when an interface type is available; the interface's
            // reflection name is turned into a debugger special name.
            if ( fieldTypeInterface.InterfaceType() != null )
            {
                StringBuilder stringBuilder = new StringBuilder();
                fieldTypeInterface.InterfaceType().WriteReflectionName( stringBuilder, ReflectionNameOptions.None );
                implementationField.Name =
                    DebuggerSpecialNames.GetDeclarationSpecialName( stringBuilder.ToString(), null,
                                                                    DebuggerSpecialDeclarationKind.Other );
            }

            implementationField.FieldType = fieldTypeInterface.InterfaceType();
            implementationField.Attributes = System.Reflection.FieldAttributes.Private;
            // The NotSerialized flag keeps the implementation object out of field-based
            // serialization of the target object.
            if ( this.nonSerializedImplementation )
            {
                implementationField.Attributes |= System.Reflection.FieldAttributes.NotSerialized;
            }
            typeDef.Fields.Add( implementationField );

            // CompilerGeneratedAttribute
            CompilerGeneratedAttributeHelper.AddAttributes( implementationField );

            // The field is recorded before base.Implement runs, and the initializer later reads it
            // back through GetImplementationField; the canonical generic instance is used so a
            // generic target refers to its own type parameters.
            this.SetImplementationField( implementationField.GetCanonicalGenericInstance() );

            base.Implement( transformationContext );

            // Register a client for the instance initializer.
            this.parent.AspectInfrastructureTask.TypeInitializationManager.RegisterClient( typeDef, new InitializationClient( typeDef, this ),
                                                                                           TypeInitializationClientScopes.Instance );
        }

        internal class InitializationClient : ITypeInitializationClient, IAspectDependencyObject, IAspectDependencyMarker, IPriorityAwareDependencyObject
        {
            private readonly AspectDependency[] dependencies;
            private readonly InterfaceCompositionInstance parent;
            private readonly TypeDefDeclaration targetType;

            public InitializationClient( TypeDefDeclaration targetType,
                                         InterfaceCompositionInstance parent )
            {
                
                this.targetType = targetType;
                this.parent = parent;
                // The array is sized for both lists; the aspect instance's dependencies fill the
                // front and the weaver-wide ones follow. For example, 3 and 2 give 5 entries, with
                // the weaver-wide ones at indexes 3 and 4.
                this.dependencies = new AspectDependency[parent.AspectWeaverInstance.Dependencies.Count + parent.parent.dependencies.Count];
                parent.AspectWeaverInstance.Dependencies.CopyTo( this.dependencies, 0 );
                parent.parent.dependencies.CopyTo( this.dependencies, parent.AspectWeaverInstance.Dependencies.Count );
            }

            #region IAspectDependencyObject Members

            /// <summary>
            /// Reports no effect for any strength.
            /// </summary>
            bool IAspectDependencyObject.HasEffect( string strength )
            {
                return false;
            }

            IList<AspectDependency> IAspectDependencyObject.Dependencies
            {
                get { return this.dependencies; }
            }

            string IAspectDependencyObject.GetDisplayName()
            {
                return this.parent.AspectWeaverInstance.AspectWeaver.AspectType.Name + ": interface composition initialization";
            }

            bool IAspectDependencyObject.IsCommutative
            {
                get { return true; }
            }

            #endregion

            #region ITypeInitializationClient Members

            /// <summary>
            /// Emits into a new instruction sequence added to the initializer's entry block, marked
            /// with a hidden sequence point so debuggers do not step through the generated code.
            /// </summary>
            void ITypeInitializationClient.Emit( InstructionWriter writer, InstructionBlock initializeEntryBlock, TypeInitializationClientScopes requiredScopes )
            {
                InstructionSequence sequence = initializeEntryBlock.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence( sequence );
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                // Assign the implementation object to the introduced field.
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                // On the stack, the first ldarg.0 pushes this as the stfld target, and the aspect
                // runtime instance is then loaded as the receiver of the call. The next ldarg.0
                // and newobj build AdviceArgs around this. Callvirt consumes the aspect and the
                // args and leaves the created object. Castclass checks it against the field type
                // before stfld stores it into this.
                this.parent.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, null );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                writer.EmitInstructionMethod( OpCodeNumber.Newobj, this.parent.parent.compilerServices.AdviceArgsConstructor );
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.parent.parent.compilerServices.CreateImplementationObjectMethod );
                writer.EmitInstructionType( OpCodeNumber.Castclass, this.parent.GetImplementationField().FieldType );
                writer.EmitInstructionField( OpCodeNumber.Stfld, this.parent.GetImplementationField() );

                // Detaching ends emission into this sequence.
                writer.DetachInstructionSequence();
            }

            #endregion

            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }

            /// <summary>
            /// The priority follows the aspect instance, so priority ordering treats this client
            /// like the rest of its aspect's work.
            /// </summary>
            public int Priority
            {
                get
                {
                    return this.parent.AspectWeaverInstance.Priority;
                }
            }

            /// <summary>
            /// Returns the aspect's own weaver, tying this client to that aspect for dependency
            /// resolution.
            /// </summary>
            public AspectWeaver GetWeaver()
            {
                return this.parent.AspectWeaver;
            }

            public AspectWeaverInstance GetWeaverInstance()
            {
                return this.parent.AspectWeaverInstance;
            }
        }
    }
}
