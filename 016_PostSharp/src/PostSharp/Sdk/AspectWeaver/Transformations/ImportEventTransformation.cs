/*
 * Imports an event of the target type into an aspect field whose generic type carries the event's
 * delegate type. For each aspect instance, Implement finds the event by name and checks its
 * delegate type. It then resolves the add and remove accessors that the target type can see and
 * registers an initialization client. At instance initialization, that client builds an object
 * from two accessor delegates with the field type's two-argument constructor. The per-module
 * Assets supply the generic accessor type and that constructor's signature.
 */
using System;
using System.Linq;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal class ImportEventTransformation : ImportMemberTransformation
    {
        private readonly Assets assets;
        public ImportEventTransformation( AspectWeaver aspectWeaver, FieldDefDeclaration aspectField, ImportMemberAttribute attribute, AspectDependencyPosition importOrder )
            : base( aspectWeaver, aspectField, attribute, importOrder )
        {
            // Assets come from the module cache, so the accessor type lookup and the constructor
            // signature are built through this factory and shared by the transformations of one
            // module.
            this.assets = aspectWeaver.Module.Cache.GetItem( () => new Assets( aspectWeaver.Module ) );
        }

        /// <summary>
        /// Each aspect weaver instance gets its own transformation instance, which holds a back
        /// reference to this shared transformation.
        /// </summary>
        public override AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance )
        {
            return new ImportEventTransformationInstance( this, aspectWeaverInstance );
        }

        public override string GetDisplayName( MethodSemantics semantic )
        {
            // The semantic argument is ignored; the text depends only on the imported member name
            // and the aspect field.
            return string.Format( "Import event '{0}' into aspect field '{1}'", this.Attribute.MemberName, this.AspectField.Name );
        }

        #region Nested type: ImportEventTransformationInstance

        private class ImportEventTransformationInstance : ImportMemberTransformationInstance
        {
            private readonly ImportEventTransformation parent;

            public ImportEventTransformationInstance( ImportEventTransformation parent,
                                                      AspectWeaverInstance aspectWeaverInstance )
                : base( parent, aspectWeaverInstance )
            {
                this.parent = parent;
            }

            /// <summary>
            /// A missing event or a delegate type mismatch returns early without registering
            /// anything, so the aspect field is never initialized for that target type.
            /// </summary>
            public override void Implement( Sdk.AspectInfrastructure.TransformationContext context )
            {
                // The target element must be a type definition, and the aspect field type must be
                // a generic instance once modifiers are stripped; otherwise these casts throw.
                TypeDefDeclaration targetType = (TypeDefDeclaration)context.TargetElement;
                GenericTypeInstanceTypeSignature signature =
                    (GenericTypeInstanceTypeSignature)this.parent.FieldType.GetNakedType( TypeNakingOptions.None );

                // Try to locate the event in the master type
                GenericEventReference eventRef = targetType.FindEvent( this.parent.Attribute.MemberName );

                // When the event is absent, an optional import is skipped silently and a required
                // import reports LA0082.
                if ( eventRef == null )
                {
                    if ( this.parent.Attribute.IsRequired )
                        AspectWeaverMessageSource.Instance.Write(
                            SeverityType.Error,
                            "LA0082",
                            this.parent.AspectField,
                            targetType,
                            this.parent.Attribute.MemberName
                            );

                    return;
                }

                // Verify that our delegate type matches that of the master type.
                if ( !eventRef.GetEventType( targetType ).Equals( signature.GenericArguments[0] ) )
                {
                    // A delegate type mismatch is only a warning for an optional import, and in
                    // either case the import is skipped and leaves the aspect field unset.
                    AspectWeaverMessageSource.Instance.Write(
                        this.parent.Attribute.IsRequired ? SeverityType.Error : SeverityType.Warning,
                        "LA0083" /* The delegate type of the aspect field \'7\' is not compatible with the type of the master event \'8\'. */,
                        this.parent.AspectField,
                        eventRef
                        );

                    return;
                }

                // Find the accessors
                GenericMethodReference eventAdd = GetAccessor( eventRef.Event, eventRef.GenericMap, MethodSemantics.AddOn,
                                               targetType );
                // An accessor the target type cannot see is dropped to null, and EmitLoadValue
                // then passes null for that delegate instead of binding to it.
                if ( !VisibilityHelper.IsVisible( eventAdd.Method, targetType ) ) eventAdd = null;
                GenericMethodReference eventRemove = GetAccessor( eventRef.Event, eventRef.GenericMap, MethodSemantics.RemoveOn,
                                                  targetType );
                if ( !VisibilityHelper.IsVisible( eventRemove.Method, targetType ) ) eventRemove = null;

                // The map from the field type's generic arguments turns the open accessor type
                // into its closed form, for example the accessor over the event's delegate type.
                GenericMap aspectTypeMap = signature.GetGenericContext( GenericContextOptions.None );

                IType eventRuntimeType =
                    targetType.Module.GetType(
                        this.parent.assets.EventAccessorDelegateType.GetGenericInstance( aspectTypeMap ) );

                // The client is registered at instance scope. The constructor is found on the
                // closed field type by the open signature from Assets, and the aspect field
                // reference is bound to the aspect type's own generic context.
                Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(targetType,
                          new EventInitializationClient(
                              new GenericFieldReference( parent.AspectField, this.AspectWeaverInstance.AspectType.GetGenericContext( GenericContextOptions.None ) ),
                              this.AspectWeaverInstance, eventAdd, eventRemove, eventRuntimeType,
                              targetType.Module.GetType( signature ).Methods.GetMethod( ".ctor", this.parent.assets.EventConstructorSignature, BindingOptions.Default ),
                              this.parent.Attribute.MemberName, this.parent.Attribute.Order ),
                          TypeInitializationClientScopes.Instance );
            }
        }
        #endregion

        /// <summary>
        /// Holds everything needed to emit the value for one imported event: the bound accessors,
        /// the accessor delegate type and the field type's constructor.
        /// </summary>
        private class EventInitializationClient : InitializationClient
        {
            private readonly string eventName;
            private readonly GenericMethodReference addMethod;
            private readonly GenericMethodReference removeMethod;
            private readonly IType delegateType;
            private readonly IMethod eventConstructor;

            public EventInitializationClient( GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance,
                GenericMethodReference addMethod, GenericMethodReference removeMethod, IType delegateType,
                IMethod propertyConstructor, string eventName, ImportMemberOrder order )
                : base( aspectField, aspectWeaverInstance, order )
            {
                this.addMethod = addMethod;
                this.removeMethod = removeMethod;
                this.delegateType = delegateType;
                this.eventName = eventName;
                this.eventConstructor = propertyConstructor;
            }

            public override string GetDisplayName()
            {
                return "Import event " + this.eventName;
            }

            /// <summary>
            /// Leaves one new object on the stack. The add delegate is pushed before the remove
            /// delegate, matching the constructor's parameter order, so swapping these blocks would
            /// bind add and remove the wrong way round.
            /// </summary>
            protected override void EmitLoadValue( InstructionWriter writer )
            {
                // Emit "add" delegate (null if add is missing)
                if ( this.addMethod != null )
                    this.LoadDelegate( writer, this.addMethod, this.delegateType );
                else
                    writer.EmitInstruction( OpCodeNumber.Ldnull );

                // Emit "remove" delegate (null if remove is missing)
                if ( this.removeMethod != null )
                    this.LoadDelegate( writer, this.removeMethod, this.delegateType );
                else
                    writer.EmitInstruction( OpCodeNumber.Ldnull );

                // Invoke the EventAccessor constructor.
                writer.EmitInstructionMethod( OpCodeNumber.Newobj, this.eventConstructor );
            }
        }

        /// <summary>
        /// Module-level helpers resolved once per module cache entry.
        /// </summary>
        private class Assets
        {
            public readonly IMethodSignature EventConstructorSignature;
            public readonly IGenericTypeDefinition EventAccessorDelegateType;

            public Assets( ModuleDeclaration module )
            {
                // The map has one type generic parameter, so the signature below names the generic
                // type's own parameter rather than a concrete delegate type. This lets the same
                // signature match the constructor on any closed field type.
                GenericMap map = new GenericMap( module.Cache.GetGenericParameterArray( 1, GenericParameterKind.Type ), null );

                this.EventAccessorDelegateType = (IGenericTypeDefinition)module.FindType( typeof( EventAccessor<> ) );

                // Describes an instance constructor that returns void and takes two accessor
                // parameters, one for add and one for remove, with no method generic parameters.
                this.EventConstructorSignature = new MethodSignature(
                    module,
                    CallingConvention.HasThis,
                    module.Cache.GetIntrinsic( IntrinsicType.Void ),
                    new[]
                    {
                        this.EventAccessorDelegateType.GetGenericInstance( map ),
                        this.EventAccessorDelegateType.GetGenericInstance( map )
                    }, 0 );
            }
        }
    }
}
