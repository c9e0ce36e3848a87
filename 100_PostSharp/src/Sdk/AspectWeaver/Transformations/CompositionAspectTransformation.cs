/*
 * Adds a composition aspect to a type. The first non-ignored introduced interface gets a private,
 * compiler-generated field of that interface type on the target type. The base
 * interface-introduction logic is then pointed at that field, and an instance-scope initialization
 * client is registered. That client emits IL that asks the aspect's runtime instance to create the
 * implementation object and stores it, cast to the interface, in the new field. Method references
 * used by that IL are resolved once per module and cached.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace PostSharp.Sdk.AspectWeaver.Transformations;

// Introduce add-hoc interface

internal sealed class CompositionAspectTransformation : IntroduceInterfaceTransformation
{
    /// <summary>
    /// Shared across transformations of the same module through the module cache, so the method
    /// lookups run once per module.
    /// </summary>
    private readonly Assets assets;

    /// <summary>
    /// Ordering rules added to every initialization client this transformation registers, after
    /// each aspect instance's own dependencies.
    /// </summary>
    private readonly AspectDependencyCollection initializationDependencies = new AspectDependencyCollection();

    public CompositionAspectTransformation( AspectWeaver aspectWeaver ) : base( aspectWeaver )
    {
        this.assets = AspectInfrastructureTask.Project.Module.Cache.GetItem( delegate { return new Assets( AspectInfrastructureTask.Project.Module ); } );

        this.initializationDependencies.Add( this.AspectWeaver.TypeLevelDependencies );
        // Orders this initialization after code from aspects with the AspectInstantiation or
        // AspectInfrastructure role. The emitted IL reads the aspect runtime instance field.
        this.initializationDependencies.Add(
            new AspectDependency(
                AspectDependencyAction.Order,
                AspectDependencyPosition.After,
                new OrDependencyCondition( new AspectRoleDependencyCondition( "AspectInstantiation" ), new AspectRoleDependencyCondition( "AspectInfrastructure" ) ) ) );
    }

    /// <summary>
    /// Each call makes a separate instance bound to one aspect weaver instance and its interface
    /// list.
    /// </summary>
    public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, IntroduceInterfaceSpecification[] introducedInterfaces, IField implementationFieldRef, bool nonSerializedImplementation, SymJoinPointAttributes symJoinPointAttributes )
    {
        return new CompositionAspectTransformationInstance( this, aspectWeaverInstance, introducedInterfaces, implementationFieldRef, nonSerializedImplementation, symJoinPointAttributes );
    }

    private class CompositionAspectTransformationInstance : IntroduceInterfaceTransformationInstance
    {
        private readonly CompositionAspectTransformation parent;
        private readonly bool nonSerializedImplementation;

        public CompositionAspectTransformationInstance( CompositionAspectTransformation parent, AspectWeaverInstance aspectWeaverInstance, IntroduceInterfaceSpecification[] introducedInterfaces, IField implementationFieldRef, bool nonSerializedImplementation, SymJoinPointAttributes symJoinPointAttributes )
            : base( parent, aspectWeaverInstance, introducedInterfaces, implementationFieldRef, symJoinPointAttributes )
        {
            this.parent = parent;
            this.nonSerializedImplementation = nonSerializedImplementation;
        }


        /// <summary>
        /// Takes the target element as a type definition; any other element kind fails the cast.
        /// </summary>
        public override void Implement( TransformationContext context )
        {
            var targetType = (TypeDefDeclaration) context.TargetElement;
            IntroduceInterfaceSpecification introducedInterface = null;

            // Only the first non-ignored interface is used; any later ones get no field here.
            foreach ( var intf in this.IntroducedInterfaces )
            {
                if ( !intf.IsIgnored )
                {
                    introducedInterface = intf;
                    break;
                }
            }

            // An empty list, or one where every interface is ignored, adds no field and registers
            // no initialization.
            if (introducedInterface == null)
            {
                return;
            }

            // Introduce ad-hoc field.
            var implField = new FieldDefDeclaration();
            // The field name comes from the interface's reflection name; with a null interface
            // type the name stays unset.
            if ( introducedInterface.InterfaceType != null )
            {
                var stringBuilder = new StringBuilder();
                introducedInterface.InterfaceType.WriteReflectionName( stringBuilder, ReflectionNameOptions.None );
                implField.Name = DebuggerSpecialNames.GetDeclarationSpecialName( stringBuilder.ToString(), null, DebuggerSpecialDeclarationKind.Other );
            }
            implField.FieldType = introducedInterface.InterfaceType;
            implField.Attributes = FieldAttributes.Private;
            // Marks the field NotSerialized, so serialization of the target skips the
            // implementation object.
            if ( this.nonSerializedImplementation )
            {
                implField.Attributes |= FieldAttributes.NotSerialized;
            }


            targetType.Fields.Add( implField );
            CompilerGeneratedAttributeHelper.AddAttributes( implField );

            // Replaces the field reference given to the constructor. It is set before
            // base.Implement so the base logic works with the new field.
            this.ImplementationFieldRef = implField.GetCanonicalGenericInstance();


            base.Implement( context );

            // Registered after the field exists; the client's IL stores into
            // ImplementationFieldRef when instances are initialized.
            this.parent.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                targetType, new InitializationClient( targetType, this ), TypeInitializationClientScopes.Instance );
        }

        /// <summary>
        /// Emits the per-instance code that fills the implementation field and reports the
        /// dependencies and priority used to order it among other initializers.
        /// </summary>
        private class InitializationClient : ITypeInitializationClient, IPriorityAwareDependencyObject
        {
            private readonly AspectDependency[] dependencies;
            private readonly CompositionAspectTransformationInstance parent;
            private readonly TypeDefDeclaration targetType;

            public InitializationClient( TypeDefDeclaration targetType, CompositionAspectTransformationInstance parent )
            {
                this.targetType = targetType;
                this.parent = parent;
                // Sized exactly: the aspect instance's dependencies fill the front and the
                // transformation's shared initialization dependencies follow.
                this.dependencies = new AspectDependency[parent.AspectWeaverInstance.Dependencies.Count + parent.parent.initializationDependencies.Count];

                parent.AspectWeaverInstance.Dependencies.CopyTo(this.dependencies, 0);
                parent.parent.initializationDependencies.CopyTo(this.dependencies, parent.AspectWeaverInstance.Dependencies.Count);
            }

            /// <summary>
            /// Claims no effects, so effect-based dependency conditions from other aspects never
            /// match this client.
            /// </summary>
            bool IAspectDependencyObject.HasEffect( string effect )
            {
                return false;
            }

            IList<AspectDependency> IAspectDependencyObject.Dependencies
            {
                get { return dependencies; }
            }

            string IAspectDependencyObject.GetDisplayName()
            {
                return this.parent.AspectWeaverInstance.AspectWeaver.AspectType.Name + ": interface composition initialization";
            }

            /// <summary>
            /// Reports that its order relative to other commutative objects does not matter.
            /// </summary>
            bool IAspectDependencyObject.IsCommutative
            {
                get { return true; }
            }

            void ITypeInitializationClient.Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope )
            {
                // Appends a fresh sequence after the block's existing ones and marks it hidden, so
                // the debugger does not step into generated code.
                InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After, null );
                writer.AttachInstructionSequence( sequence );
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                // Emit code.

                writer.EmitInstruction( OpCodeNumber.Ldarg_0 ); // target
                // Stack trace: this (store target), aspect runtime instance, then this again,
                // which the one-argument AdviceArgs constructor wraps. CreateImplementationObject
                // is called virtually on the aspect with those args and leaves an object.
                this.parent.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, null );
                writer.EmitInstruction( OpCodeNumber.Ldarg_0 ); // eventArgs
                writer.EmitInstructionMethod( OpCodeNumber.Newobj, this.parent.parent.assets.AspectEventArgsConstructor );
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.parent.parent.assets.ComposionAspectCreateImplementationObjectMethod );  // result instance
                // Throws InvalidCastException at run time if the aspect returns an object that
                // does not implement the field's interface type.
                writer.EmitInstructionType( OpCodeNumber.Castclass, this.parent.ImplementationFieldRef.FieldType );
                writer.EmitInstructionField( OpCodeNumber.Stfld, this.parent.ImplementationFieldRef );

                // Detaches the writer from the sequence so later writers attach elsewhere.
                writer.DetachInstructionSequence();
            }


            /// <summary>
            /// Returns true unconditionally.
            /// </summary>
            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }

            /// <summary>
            /// Uses the owning aspect instance's priority when ordering among initializers.
            /// </summary>
            public int Priority
            {
                get { return this.parent.AspectWeaverInstance.Priority; }
            }

            public AspectWeaver AspectWeaver
            {
                get { return this.parent.AspectWeaver; }
            }

            public AspectWeaverInstance AspectWeaverInstance
            {
                get { return this.parent.AspectWeaverInstance; }
            }
        }
    }


    /// <summary>
    /// Holds references to library members that the emitted IL calls.
    /// </summary>
    private class Assets
    {
        public readonly IMethod AspectEventArgsConstructor;
        public readonly IMethod ComposionAspectCreateImplementationObjectMethod;

        public Assets( ModuleDeclaration module )
        {
            // Looked up by name on the composition aspect interface and cached by the module.
            this.ComposionAspectCreateImplementationObjectMethod = module.Cache.GetItem( delegate { return module.FindMethod( module.Cache.GetType( typeof(ICompositionAspect) ), "CreateImplementationObject" ); } );
            // Picks the AdviceArgs constructor with one parameter, which takes the instance.
            this.AspectEventArgsConstructor = module.Cache.GetItem( delegate { return module.FindMethod( module.Cache.GetType( typeof(AdviceArgs) ), ".ctor", 1 ); } );
        }
    }
}
