/*
 * Base for transformations that copy a member of the target type into an aspect field at run time.
 * The constructor declares the MemberImport effect and a per-name import effect. It orders the
 * import by importOrder against member introductions of the same aspect instance, and it adds a
 * requirement on transformations that introduce a member of the same name. Derived instances
 * resolve the member, using GetAccessor for accessors, and then register an InitializationClient.
 * During initialization that client loads the aspect instance, calls the derived EmitLoadValue to
 * push the value, and stores it into the field; LoadDelegate is the shared step that turns a
 * method reference into a delegate, choosing redirection and virtual dispatch from the import
 * order.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal abstract class ImportMemberTransformation : StructuralTransformation
    {
        /// <summary>
        /// The field type translated into the module being woven, so later lookups such as
        /// FindMethod and GetType work against that module.
        /// </summary>
        protected readonly ITypeSignature FieldType;
        protected readonly FieldDefDeclaration AspectField;
        protected readonly ImportMemberAttribute Attribute;

        protected ImportMemberTransformation( AspectWeaver aspectWeaver, FieldDefDeclaration aspectField, ImportMemberAttribute attribute, AspectDependencyPosition importOrder )
            : base( aspectWeaver )
        {
            this.AspectField = aspectField;
            this.FieldType = aspectField.FieldType.TranslateType( aspectWeaver.Module );
            this.Attribute = attribute;

            // The generic effect and the name-specific effect let dependencies of other aspects
            // detect member imports, either in general or of this particular name.
            this.Effects.Add( "MemberImport" );
            this.Effects.Add( StandardEffects.GetMemberImportEffect( attribute.MemberName ) );

            // Places this transformation before or after (per importOrder) the member
            // introductions of the same aspect instance; the And condition keeps other aspect
            // instances out of this ordering.
            this.Dependencies.Add( new AspectDependency(
                    AspectDependencyAction.Order,
                    importOrder,
                    new AndDependencyCondition( 
                        new SameAspectInstanceDependencyCondition(),
                        new AspectEffectDependencyCondition( "MemberIntroduction" )
                    )
                ) );

            // The condition is met by the same aspect instance or by any transformation that does
            // not introduce a member named MemberName; it fails only for another aspect instance
            // that introduces a member of the imported name.
            this.Dependencies.Add(new AspectDependency(
                AspectDependencyAction.Require,
                new OrDependencyCondition(
                    new SameAspectInstanceDependencyCondition(),
                    new NotDependencyCondition( new AspectEffectDependencyCondition(
                        StandardEffects.GetMemberIntroductionEffect( attribute.MemberName ) ) )
                    )
                ) );
        }

        public abstract override AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance);

        protected abstract class ImportMemberTransformationInstance : StructuralTransformationInstance
        {
            protected ImportMemberTransformationInstance( ImportMemberTransformation parent,
              AspectWeaverInstance aspectWeaverInstance )
                : base( parent, aspectWeaverInstance )
            {
            }

            /// <summary>
            /// Returns null when the method group has no accessor with that semantic, so callers
            /// must handle a null reference.
            /// </summary>
            protected static GenericMethodReference GetAccessor( MethodGroupDeclaration methodGroup, GenericMap genericMap,
                                                        MethodSemantics semantic, TypeDefDeclaration targetType )
            {
                MethodDefDeclaration accessor = methodGroup.GetAccessor( semantic );
                if ( accessor != null )
                {
                    // Only an accessor that can still be overridden (virtual, not sealed, declared
                    // in an unsealed type) needs the override search; any other accessor is bound
                    // directly with the caller's generic map.
                    if ( accessor.IsVirtual && !accessor.IsSealed && !accessor.DeclaringType.IsSealed )
                    {
                        GenericMethodReference overridingAccessor = accessor.FindOverride( targetType );

                        // If the override search found a different method, its own map is composed
                        // with the caller's map; if it returned the accessor itself, that
                        // reference is returned unchanged.
                        if ( overridingAccessor.Method != accessor )
                            return new GenericMethodReference( overridingAccessor.Method,
                                                   overridingAccessor.GenericMap.Apply( genericMap ) );
                        else
                            return overridingAccessor;
                    }
                    else
                    {
                        return new GenericMethodReference( accessor, genericMap );
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Type-initialization client that assigns the imported value to the aspect field; derived
        /// classes supply only the display name and EmitLoadValue.
        /// </summary>
        protected abstract class InitializationClient : ITypeInitializationClient
        {
            private readonly GenericFieldReference aspectField;
            private readonly AspectWeaverInstance aspectWeaverInstance;
            private readonly ImportMemberOrder order;
            private readonly AspectDependency[] dependencies;

            /// <summary>
            /// Shared by every client: it provides the AspectSystemInitialization role, orders
            /// itself before the AspectInstantiation role of the same aspect instance, and requires
            /// the same dependency object type.
            /// </summary>
            private static readonly AspectDependency[] staticDependencies = 
                new[]
                {
                    new ProvideAspectRoleDependency( "AspectSystemInitialization" ),
                    new AspectDependency(
                        AspectDependencyAction.Order,
                        AspectDependencyPosition.Before,
                        new AndDependencyCondition(
                             new SameAspectInstanceDependencyCondition(),
                             new AspectRoleDependencyCondition("AspectInstantiation")) ),
                             new AspectDependency(
                        AspectDependencyAction.Require,
                        new SameDependencyObjectTypeCondition())
                };

            protected InitializationClient( GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance,
                ImportMemberOrder order )
            {
                this.aspectField = aspectField;
                this.order = order;
                this.aspectWeaverInstance = aspectWeaverInstance;

                // The static dependencies come first, followed by the aspect instance's own; for
                // example, 3 static plus 2 instance dependencies give an array of 5, with the
                // instance ones at indexes 3 and 4.
                this.dependencies = new AspectDependency[staticDependencies.Length +
                                                    aspectWeaverInstance.Dependencies.Count];
                staticDependencies.CopyTo(dependencies, 0);
                aspectWeaverInstance.Dependencies.CopyTo(dependencies, staticDependencies.Length);
            }

            public abstract string GetDisplayName();

            public bool HasEffect(string effect)
            {
                return false;
            }

            protected abstract void EmitLoadValue( InstructionWriter writer );

            /// <summary>
            /// Pushes a new delegateType instance bound to methodRef by pushing the delegate target
            /// and then the function pointer, which matches the delegate's (object, native int)
            /// constructor looked up below.
            /// </summary>
            protected void LoadDelegate( InstructionWriter writer, GenericMethodReference methodRef, IType delegateType )
            {
                // When importing before introductions, a redirection method returned by
                // IntroduceMemberHelper replaces the member but keeps the member's generic map; if
                // none is returned, the member itself is bound.
                if ( order == ImportMemberOrder.BeforeIntroductions )
                {
                    // When import before, we should use the redirection whenever possible.
                    MethodDefDeclaration redirection = IntroduceMemberHelper.GetRedirection(
                        methodRef.Method, aspectWeaverInstance );

                    if ( redirection != null )
                    {
                        methodRef = new GenericMethodReference( redirection, methodRef.GenericMap );
                    }
                }

                // The method is instantiated in the canonical generic instance of the target
                // element's parent type, so a generic target binds to its own type parameters.
                TypeDefDeclaration targetType = (TypeDefDeclaration) aspectWeaverInstance.TargetElement.ParentType;
                IMethod method =
                    methodRef.GetInstance(
                        GenericHelper.GetCanonicalGenericInstance( (IGenericTypeDefinition) targetType ) );

                // A static method gets a null delegate target; an instance method gets argument 0,
                // so this relies on running in an instance context.
                if ( method.IsStatic )
                {
                    writer.EmitInstruction( OpCodeNumber.Ldnull );
                }
                else
                {
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
                }

                // Virtual dispatch is used only for an overridable method imported after
                // introductions; dup keeps one copy of the target for the delegate constructor
                // while ldvirtftn consumes the other copy to find the override.
                if ( method.IsVirtual && !method.IsSealed && !method.DeclaringType.IsSealed && order == ImportMemberOrder.AfterIntroductions )
                {
                    writer.EmitInstruction( OpCodeNumber.Dup );
                    
                    writer.EmitInstructionMethod( OpCodeNumber.Ldvirtftn, method );
                }
                else
                {
                    // In every other case ldftn binds the exact resolved method without a virtual
                    // lookup.
                    writer.EmitInstructionMethod( OpCodeNumber.Ldftn, method );
                }
                // Now we need to invoke the constructor of the delegate.
                writer.EmitInstructionMethod(
                    OpCodeNumber.Newobj,
                    delegateType.Methods.GetMethod(
                        ".ctor",
                        new MethodSignature(
                            delegateType.Module,
                            CallingConvention.HasThis,
                            delegateType.Module.Cache.GetIntrinsic( IntrinsicType.Void ),
                            new ITypeSignature[]
                            {
                                delegateType.Module.Cache.GetIntrinsic( IntrinsicType.Object ),
                                delegateType.Module.Cache.GetIntrinsic( IntrinsicType.IntPtr )
                            }, 0
                        ),
                        BindingOptions.Default ) );
            }

            /// <summary>
            /// A new instruction sequence is placed at the After position of the block, so the
            /// assignment is emitted as its own sequence there rather than inside existing ones.
            /// </summary>
            public void Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope )
            {
                // We must emit the code after the aspect instance creation.

                InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After, null );
                writer.AttachInstructionSequence( sequence );

                // Stack order: the aspect instance, which is the stfld target, then the value
                // pushed by EmitLoadValue; stfld then stores into the field closed over the aspect
                // type.
                aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, null );

                this.EmitLoadValue( writer );

                writer.EmitInstructionField(
                    OpCodeNumber.Stfld,
                    aspectField.GetInstance( aspectWeaverInstance.AspectType ) );

                // Detaching ensures that later writes through this writer do not land in this
                // sequence.
                writer.DetachInstructionSequence();
            }

            public IEnumerable<AspectDependency> Dependencies
            {
                get { return this.dependencies; }
            }

            /// <summary>
            /// Reported as not commutative, so the initialization manager is told that the
            /// placement of this client relative to others matters.
            /// </summary>
            public bool IsCommutative
            {
                get { return false; }
            }

            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }

            public AspectWeaverInstance AspectWeaverInstance
            {
                get { return this.aspectWeaverInstance; }
            }

            public AspectWeaver AspectWeaver
            {
                get { return aspectWeaverInstance.AspectWeaver; }
            }

            /// <summary>
            /// Priority and AspectWeaver are taken from the owning aspect weaver instance rather
            /// than stored separately.
            /// </summary>
            public int Priority
            {
                get { return aspectWeaverInstance.Priority; }
            }
        }
    }
}
