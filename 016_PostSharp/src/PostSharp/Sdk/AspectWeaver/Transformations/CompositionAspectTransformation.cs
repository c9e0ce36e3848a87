/*
 * Weaves a composition aspect into a target type by adding a private field typed as the first
 * non-ignored introduced interface. The base interface-introduction transformation then runs, and
 * an instance-constructor initializer is registered to fill that field. The initializer calls the
 * aspect's CreateImplementationObject with an AdviceArgs that carries the target instance and its
 * instance credentials, then casts and stores the result. It is ordered after aspects in the
 * instantiation, infrastructure and instance-credentials roles. Method handles are resolved once
 * per module through the module cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using System.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// One transformation object per aspect weaver; each aspect application gets its own
    /// CompositionAspectTransformationInstance through CreateInstance.
    /// </summary>
    internal sealed class CompositionAspectTransformation : IntroduceInterfaceTransformation
    {
        #region Fields
        /// <summary>
        /// Per-module method handles, fetched from the module cache so every transformation in the
        /// same module reuses one Assets object.
        /// </summary>
        readonly Assets assets;
        /// <summary>
        /// Ordering rules shared by every InitializationClient this transformation creates; each
        /// client appends them after its own weaver-instance dependencies.
        /// </summary>
        readonly AspectDependencyCollection initializationDependencies = new AspectDependencyCollection();
        #endregion

        #region Constructors
        public CompositionAspectTransformation( AspectWeaver aspectWeaver)
            : base( aspectWeaver )
        {
            ModuleDeclaration module = this.AspectInfrastructureTask.Project.Module;
            this.assets = module.Cache.GetItem( () => new Assets( module ) );

                    // Initialization inherits the weaver's type-level dependencies, then must come
                    // after any aspect in the three listed roles, since the emitted code reads the
                    // aspect instance and the instance credentials.
                    initializationDependencies.Add(this.AspectWeaver.TypeLevelDependencies);
                    initializationDependencies.Add(
                        new AspectDependency(
                            AspectDependencyAction.Order,
                            AspectDependencyPosition.After,
                            new OrDependencyCondition(
                                new AspectRoleDependencyCondition("AspectInstantiation"),
                                new AspectRoleDependencyCondition("AspectInfrastructure"),
                                new AspectRoleDependencyCondition("InstanceCredentials")
                            )
                        )
                    );

        }

        #endregion

        /// <summary>
        /// nonSerializedImplementation decides whether the generated implementation field is marked
        /// NotSerialized.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance, IntroduceInterfaceSpecification[] introducedInterfaces, IField implementationFieldRef, bool nonSerializedImplementation)
        {
            return new CompositionAspectTransformationInstance( this, aspectWeaverInstance, introducedInterfaces, implementationFieldRef, nonSerializedImplementation );
        }

        #region Nested type: CompositionAspectTransformationInstance

        /// <summary>
        /// Carries one aspect application: it adds the implementation field to a target type and
        /// hooks its initialization into the instance constructors.
        /// </summary>
        private class CompositionAspectTransformationInstance : IntroduceInterfaceTransformationInstance
        {
            private readonly CompositionAspectTransformation parent;
            private readonly bool nonSerializedImplementation;

            internal CompositionAspectTransformationInstance( CompositionAspectTransformation parent,
                                                             AspectWeaverInstance aspectWeaverInstance,
                                                             IntroduceInterfaceSpecification[] introducedInterfaces,
                                                             IField implementationFieldRef, bool nonSerializedImplementation )
                : base( parent, aspectWeaverInstance, introducedInterfaces, implementationFieldRef )
            {
                this.parent = parent;
                this.nonSerializedImplementation = nonSerializedImplementation;
            }

            public override void Implement( TransformationContext context )
            {
                TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;

                IntroduceInterfaceSpecification interfaceSpecification = null;

                // Only the first interface that is not ignored determines the field type; later
                // specifications do not affect the field.
                foreach ( IntroduceInterfaceSpecification introducedInterface in IntroducedInterfaces )
                {
                    if ( ! introducedInterface.IsIgnored )
                    {
                        interfaceSpecification = introducedInterface;
                        break;
                    }
                }

                // When every specification is ignored, no field, member or initializer is woven.
                if ( interfaceSpecification == null )
                    return;

                // Add the implementation field.
                FieldDefDeclaration field = new FieldDefDeclaration();
                // The field is named from the interface's reflection name, turned into a debugger
                // special name; with a null interface type the name stays unset.
                if ( interfaceSpecification.InterfaceType != null )
                {
                    StringBuilder buffer = new StringBuilder();
                    interfaceSpecification.InterfaceType.WriteReflectionName( buffer, ReflectionNameOptions.None );
                    field.Name = DebuggerSpecialNames.GetDeclarationSpecialName( buffer.ToString(), null , DebuggerSpecialDeclarationKind.Other );
                }

                field.FieldType = interfaceSpecification.InterfaceType;
                field.Attributes = FieldAttributes.Private;
                // A NotSerialized field is excluded from serialization, so its object is not
                // written with the target instance.
                if ( nonSerializedImplementation )
                    field.Attributes |= FieldAttributes.NotSerialized;

                targetType.Fields.Add( field );

                parent.AspectInfrastructureTask.WeavingHelper.AddCompilerGeneratedAttribute( field.CustomAttributes );

                // Assigned before base.Implement runs; Emit later reads this reference for both
                // the cast type and the store target.
                this.ImplementationFieldRef = (IField)field.GetCanonicalGenericInstance();

                // Add init code.
                base.Implement( context );

                // Register init client to the instance constructors.
                parent.AspectInfrastructureTask.TypeInitializationManager.RegisterClient( targetType, new InitializationClient( targetType, this ),
                                                                                          TypeInitializationClientScopes.Instance );
            }

            /// <summary>
            /// Runs inside each instance constructor of the target type and stores the freshly
            /// created implementation object in the field.
            /// </summary>
            private class InitializationClient : ITypeInitializationClient, IAspectDependencyObject
            {
                private readonly AspectDependency[] dependencies;

                private readonly CompositionAspectTransformationInstance parent;
                private readonly TypeDefDeclaration targetType;

                public InitializationClient( TypeDefDeclaration targetType, CompositionAspectTransformationInstance parent )
                {
                    this.targetType = targetType;
                    this.parent = parent;
                    // Array length is the sum of both collections. For example, with 2
                    // weaver-instance dependencies and 2 shared ones, the array has 4 entries: the
                    // weaver's at indexes 0–1 and the shared ones at 2–3.
                    this.dependencies = new AspectDependency[this.parent.AspectWeaverInstance.Dependencies.Count +
                                                             parent.parent.initializationDependencies.Count];
                    this.parent.AspectWeaverInstance.Dependencies.CopyTo( this.dependencies, 0 );
                    this.parent.parent.initializationDependencies.CopyTo( this.dependencies,
                                                                          this.parent.AspectWeaverInstance.Dependencies.Count );
                }

                bool IAspectDependencyObject.HasEffect( string effect )
                {
                    // Declares no effects, so no effect-based dependency condition matches this
                    // client.
                    return false;
                }

                IEnumerable<AspectDependency> IAspectDependencyObject.Dependencies
                {
                    get { return this.dependencies; }
                }

                string IAspectDependencyObject.GetDisplayName()
                {
                    return this.parent.AspectWeaverInstance.AspectWeaver.AspectType.Name + ": interface composition initialization";
                }

                /// <summary>
                /// Reported as commutative, so its relative order with other commutative clients is
                /// left unconstrained.
                /// </summary>
                bool IAspectDependencyObject.IsCommutative
                {
                    get { return true; }
                }

                #region ITypeInitializationClient members

                /// <summary>
                /// Appends a new instruction sequence at the end of the block, so this
                /// initialization follows code already in it.
                /// </summary>
                public void Emit( InstructionWriter writer, InstructionBlock block,
                                  TypeInitializationClientScopes scope )
                {

                    InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After, null );
                    writer.AttachInstructionSequence( sequence );

                    // A hidden sequence point keeps the debugger from stepping into the generated
                    // initialization.
                    writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                    // Stack trace: this (target of the final stfld), then the aspect instance,
                    // then this is passed to a new AdviceArgs. A dup keeps the args while the
                    // credentials from GetInstanceCredentials(this) are set on the copy.
                    // CreateImplementationObject(aspect, args) then leaves the implementation
                    // object, which is cast to the field type and stored into this.
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    this.parent.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, null );
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    writer.EmitInstructionMethod( OpCodeNumber.Newobj, parent.parent.assets.AspectEventArgsConstructor );
                    writer.EmitInstruction( OpCodeNumber.Dup );
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, parent.parent.AspectWeaver.AspectWeaverTask.InstanceCredentialsManager.GetGetInstanceCredentialsMethod( targetType ) );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, parent.parent.assets.AspectEventArgsSetInstanceCredentialsMethod );
                    writer.EmitInstructionMethod( OpCodeNumber.Callvirt, parent.parent.assets.ComposionAspectCreateImplementationObjectMethod );
                    writer.EmitInstructionType( OpCodeNumber.Castclass, parent.ImplementationFieldRef.FieldType );

                    writer.EmitInstructionField( OpCodeNumber.Stfld, parent.ImplementationFieldRef );

                    writer.DetachInstructionSequence();
                }

                #endregion


                /// <summary>
                /// Reported as compatible with beforefieldinit, so registering this client does not
                /// require that flag to be removed.
                /// </summary>
                public bool IsBeforeFieldInitSupported
                {
                    get
                    {
                        return true;
                    }
                }
            }
        }

        #endregion


        #region Nested type: Assets

        /// <summary>
        /// Method handles used by the emitted initializer, each looked up by name on the runtime
        /// types and cached per module.
        /// </summary>
        private class Assets
        {
            public readonly IMethod ComposionAspectCreateImplementationObjectMethod;
            public readonly IMethod AspectEventArgsConstructor;
            public readonly IMethod AspectEventArgsSetInstanceCredentialsMethod;

            public Assets( ModuleDeclaration module )
            {
                // Interface method invoked with callvirt on the aspect instance to produce the
                // implementation object.
                this.ComposionAspectCreateImplementationObjectMethod =
                    module.Cache.GetItem(
                        () => module.FindMethod( module.FindType( typeof( ICompositionAspect ) ), "CreateImplementationObject" ) );
                // Constructor taking one argument, matching the single target instance pushed
                // before the newobj.
                this.AspectEventArgsConstructor =
                    module.Cache.GetItem( () => module.FindMethod( module.FindType( typeof( AdviceArgs ) ), ".ctor", 1 ) );
                // Property setter called on the duplicated AdviceArgs, which consumes that copy
                // and leaves the original for CreateImplementationObject.
                this.AspectEventArgsSetInstanceCredentialsMethod = module.Cache.GetItem( () => module.FindMethod( module.FindType( typeof( AdviceArgs ) ), "set_InstanceCredentials" ) );


            }
        }

        #endregion
    }
}
