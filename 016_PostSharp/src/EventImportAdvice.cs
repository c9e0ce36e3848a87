/*
 * Generates instance-initialization code that builds an object over an event of the target type
 * and imports it into an aspect field. The object is made from two EventAccessor delegates, bound
 * to the event's add and remove accessors. EventImportAdvice gets its shared EventAccessorTypes
 * from the module cache and creates an EventImportTransformation for each aspect weaver instance.
 * Implement finds the event by name, checks its type against the field's first generic argument,
 * nulls out accessors that are not visible, and resolves the closed delegate type and the field
 * type's constructor. It then registers an EventImportInitializer, whose emitted IL pushes the two
 * delegates (or null) and calls that constructor.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

internal class EventImportAdvice : MemberImportTransformation
{
    /// <summary>
    /// Fetched through the module cache with a factory rather than built directly, so the
    /// EventAccessor&lt;&gt; lookup and constructor signature can be shared by advices of the same
    /// module.
    /// </summary>
    private readonly EventAccessorTypes accessorTypes;

    public EventImportAdvice( AspectWeaver aspectWeaver, GenericFieldReference aspectField, IImportMemberAdviseProperties properties )
        : base( aspectWeaver, aspectField, properties )
    {
        this.accessorTypes = aspectWeaver.Module.Cache.GetItem( () => new EventAccessorTypes( aspectWeaver.Module ) );
    }

    public override AspectWeaverTransformationInstance CreateTransformation( AspectWeaverInstance aspectWeaverInstance )
    {
        // A new transformation is created per aspect weaver instance; the resolved field and
        // advice properties stay on this parent and are reached through the parent field.
        return new EventImportTransformation( this, aspectWeaverInstance );
    }

    public override string GetDisplayName( MethodSemantics semantic )
    {
        return string.Format( "Imports event '{0}' into aspect field '{1}'", this.AdviseProperties.MemberName, this.AspectField.Field.Name );
    }

    private class EventImportTransformation : MemberImportInstance
    {
        private readonly EventImportAdvice parent;

        public EventImportTransformation( EventImportAdvice parent, AspectWeaverInstance aspectWeaverInstance )
            : base( parent, aspectWeaverInstance )
        {
            this.parent = parent;
        }

        public override void Implement( TransformationContext context )
        {
            // The cast assumes the advice targets a type definition; any other target element
            // throws an InvalidCastException here.
            TypeDefDeclaration targetType = (TypeDefDeclaration) context.TargetElement;

            // Strips the field type to its naked form and maps its generic arguments through the
            // field's own generic context combined with the aspect field's generic map. A field
            // declared in terms of the aspect's type parameters then carries concrete arguments.
            // The cast requires a generic instance, because GenericArguments[0] is used below as
            // the expected event type.
            GenericTypeInstanceTypeSignature fieldType = (GenericTypeInstanceTypeSignature)
                this.parent.FieldTypeSignature.GetNakedType( TypeNakingOptions.None ).MapGenericArguments(
                    ((IGeneric) this.parent.FieldTypeSignature).GetGenericContext( GenericContextOptions.None ).Apply( this.parent.AspectField.GenericMap ) );

            // The event is matched by name only; its type is checked separately below.
            GenericEventReference eventReference = targetType.FindEvent( this.parent.AdviseProperties.MemberName );

            // A missing event is an error (LA0082) only for a required import; an optional one
            // returns silently, so no initializer is registered.
            if ( eventReference == null )
            {
                if ( this.parent.AdviseProperties.IsRequired )
                {
                    SdkMessages.Messages.Write( targetType, SeverityType.Error, "LA0082",
                                                new object[] { this.parent.AspectField.Field, targetType, this.parent.AdviseProperties.MemberName } );
                }

                return;
            }

            // A type mismatch is reported as an error when required and as a warning otherwise,
            // but processing does not return, so the initializer is still registered.
            if ( !((IEquatable<ITypeSignature>) eventReference.GetEventType( targetType )).Equals( fieldType.GenericArguments[0] ) )
            {
                SdkMessages.Messages.Write( targetType,
                                            this.parent.AdviseProperties.IsRequired ? SeverityType.Error : SeverityType.Warning,
                                            "LA0083",
                                            new object[] { this.parent.AspectField.Field, eventReference } );
            }

            GenericMethodReference addMethod = FindAccessor( eventReference, MethodSemantics.AddOn, targetType );
            // An accessor not visible from the target type is replaced by null, which makes the
            // emitter push null in its place.
            if ( !VisibilityHelper.IsVisible( addMethod.Method, targetType ) )
            {
                addMethod = null;
            }

            GenericMethodReference removeMethod = FindAccessor( eventReference, MethodSemantics.RemoveOn, targetType );
            if ( !VisibilityHelper.IsVisible( removeMethod.Method, targetType ) )
            {
                removeMethod = null;
            }

            // Example: for a field type X<int>, the map binds the single parameter to int. The
            // delegate type is then EventAccessor<int>, and the constructor is looked up on X<int>
            // with the open (EventAccessor<T0>, EventAccessor<T0>) signature.
            GenericMap genericMap = fieldType.GetGenericContext( GenericContextOptions.None );
            IType delegateType = targetType.Module.GetType( this.parent.accessorTypes.accessorDefinition.GetGenericInstance( genericMap ) );
            IMethod constructor = targetType.Module.GetType( fieldType ).Methods.GetMethod( ".ctor", this.parent.accessorTypes.constructorSignature, BindingOptions.Default );

            // Instance scope makes the emitted code part of each target object's initialization,
            // sequenced by the advice's Order.
            this.Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                targetType,
                new EventImportInitializer( this.parent.AspectField, this.AspectWeaverInstance, addMethod, removeMethod, delegateType,
                                            constructor, this.parent.AdviseProperties.MemberName, this.parent.AdviseProperties.Order ),
                TypeInitializationClientScopes.Instance );
        }
    }

    private class EventImportInitializer : MemberImportEmitter
    {
        private readonly string eventName;
        private readonly GenericMethodReference addMethod;
        private readonly GenericMethodReference removeMethod;
        private readonly IType delegateType;
        private readonly IMethod accessorConstructor;

        public EventImportInitializer( GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance, GenericMethodReference addMethod,
                                       GenericMethodReference removeMethod, IType delegateType, IMethod propertyConstructor, string eventName,
                                       ImportMemberOrder order )
            : base( aspectField, aspectWeaverInstance, order, null )
        {
            this.addMethod = addMethod;
            this.removeMethod = removeMethod;
            this.delegateType = delegateType;
            this.eventName = eventName;
            this.accessorConstructor = propertyConstructor;
        }

        public override string GetDisplayName()
        {
            return "Imports event " + this.eventName;
        }

        /// <summary>
        /// Pushes the add delegate and then the remove delegate, matching the constructor's
        /// parameter order; newobj consumes both.
        /// </summary>
        protected override void EmitImportBody( InstructionWriter writer )
        {
            if ( this.addMethod != null )
            {
                this.EmitMethodPointer( writer, this.addMethod, this.delegateType );
            }
            else
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
            }

            if ( this.removeMethod != null )
            {
                this.EmitMethodPointer( writer, this.removeMethod, this.delegateType );
            }
            else
            {
                writer.EmitInstruction( OpCodeNumber.Ldnull );
            }

            writer.EmitInstructionMethod( OpCodeNumber.Newobj, this.accessorConstructor );
        }
    }

    private class EventAccessorTypes
    {
        public readonly IMethodSignature constructorSignature;
        public readonly IGenericTypeDefinition accessorDefinition;

        public EventAccessorTypes( ModuleDeclaration module )
        {
            // A map over one open type parameter, so the instances below stay expressed in that
            // parameter and can match the constructor of any closed field type.
            GenericMap genericMap = new GenericMap( module, module.Cache.GetGenericParameterArray( 1, GenericParameterKind.Type ), (IList<ITypeSignature>) null );
            this.accessorDefinition = (IGenericTypeDefinition) module.FindType( typeof(EventAccessor<>) );

            ITypeSignature[] parameterTypes = new ITypeSignature[2];
            parameterTypes[0] = this.accessorDefinition.GetGenericInstance( genericMap );
            parameterTypes[1] = this.accessorDefinition.GetGenericInstance( genericMap );

            // An instance (HasThis), void-returning signature with two parameters and no generic
            // parameters.
            this.constructorSignature = new MethodSignature( module, CallingConvention.HasThis, module.Cache.GetIntrinsic( IntrinsicType.Void ),
                                                             parameterTypes, 0 );
        }
    }
}
